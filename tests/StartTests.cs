/*
 * Starts the example host as a separate dotnet process and reads what it prints, then checks the
 * settings file it leaves behind. Edit changes one key in that file between two starts, so the
 * second start reads the new value. Any test that edits must call Start once first, because only a
 * start creates the file.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// Each start is a new process of the example host, in a folder of its own, so its settings file is new.
public class StartTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temporary folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    private string Cfg { get { return Path.Combine(_dir, "BepInEx", "config", "com.example.dodgecancel.cfg"); } }

    private string Start(string args)
    {
        // The working directory is the temporary folder, so the relative BepInEx/config path that
        // the plugin writes to lands inside it.
        var info = new ProcessStartInfo("dotnet", typeof(Host).Assembly.Location + " " + args)
        {
            WorkingDirectory = _dir,
            RedirectStandardOutput = true
        };
        using Process p = Process.Start(info);
        // Output is read to the end before waiting, so the child process cannot block on a full
        // output pipe.
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    private void Edit(string key, string value)
    {
        // Matches only the "key = value" line that Bind writes. The "# Default value" and "##"
        // lines start with '#', so they are left as they are.
        File.WriteAllLines(Cfg, File.ReadAllLines(Cfg).Select(l => l.StartsWith(key + " =") ? key + " = " + value : l));
    }

    [Fact]
    public void LoadWritesTheEightSettingsAndSaysSo()
    {
        Assert.StartsWith("[Info] Dodge Cancel: Dodge Cancel 0.3.3 loaded.", Start("-"));
        string cfg = File.ReadAllText(Cfg);
        // Checks that the three sections appear in order, each with its keys in order and with
        // their default values.
        Assert.Matches(new Regex(@"^\[General\](\n.*)*DodgeCancelsAttack = True(\n.*)*BlockCancelsAttack = True"
            + @"(\n.*)*BlockInTheAir = True(\n.*)*UnstickAttacks = True(\n.*)*UnstickAfterSeconds = 0\.5\n"
            + @"(\n.*)*\[Advanced\](\n.*)*SkipSpeed = 25(\n.*)*MaxSkipSeconds = 0\.75\n"
            + @"(\n.*)*\[Debug\](\n.*)*LogFirstEvents = 5\n"), cfg);
        Assert.Contains("## Give up skipping after this long.\n# Default value: 0.75\n", cfg);
    }

    [Fact]
    public void HeadlessLoadPatchesAndLogsNothing()
    {
        string output = Start("-nographics - attack dodge");
        Assert.DoesNotContain("[Info]", output);
        Assert.DoesNotContain("speed=25", output);
    }

    [Fact]
    public void AnEditedSettingIsInForceAtTheNextStart()
    {
        Start("-");
        Edit("SkipSpeed", "10");
        // The trailing space keeps a value such as speed=100 from matching.
        Assert.Contains("speed=10 ", Start("- attack dodge"));
    }

    [Theory]
    [InlineData("1", 1)]
    [InlineData("0", 0)]
    public void OnlyTheFirstEventsAreLogged(string limit, int logged)
    {
        Start("-");
        Edit("LogFirstEvents", limit);
        // Two attack and block pairs make two cancels, so a limit of 1 logs one of them and a
        // limit of 0 logs none.
        Assert.Equal(logged, Regex.Matches(Start("- attack block - attack block"), "cancelled").Count);
    }
}
