/*
 * Drives the Dodge Cancel plugin inside this test process and checks both its console log and the
 * players' state. One plugin, loaded once, is shared by every test, and each test builds a new
 * Host around it. The constructor puts the settings back to a known state and sends the console
 * into a buffer. Each test then plays space-separated tokens through Run, or a single token
 * through Frame, and reads the result. Tests run one at a time because the console writer and the
 * settings values are shared by the whole process.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using DodgeCancel;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The jobs in this process, through the plugin as the example host loads it: Harmony patches once.
public class JobTests
{
    /// <summary>
    /// Static, so Host.Load runs once for the test class, while xUnit builds a new JobTests, with
    /// its own buffer and Host, for every test.
    /// </summary>
    private static readonly BaseUnityPlugin Plugin = Host.Load(true);
    private readonly StringWriter _log = new StringWriter();
    private readonly Host _host;
    private readonly Player _me;

    public JobTests()
    {
        // The plugin's log goes to Console, so this is how each test sees only its own lines; the
        // redirect applies to the whole process, which is why parallel runs are off.
        Console.SetOut(_log);
        _host = new Host(Plugin);
        _me = _host.Me;
        // The settings values outlive a test, so a test that turns an option off would leak into
        // later tests without this reset. The int.MaxValue limit keeps the log limit from hiding
        // the "cancelled" lines that assertions count.
        DodgeCancelPlugin.DodgeOn.Value = DodgeCancelPlugin.BlockOn.Value = true;
        DodgeCancelPlugin.AirBlock.Value = DodgeCancelPlugin.Unstick.Value = true;
        DodgeCancelPlugin.LogFirst.Value = int.MaxValue;
    }

    /// <summary>
    /// Escaping makes brackets and dots in text match literally, so Count("Block: cancelled")
    /// counts only that exact phrase.
    /// </summary>
    private int Count(string text) { return Regex.Matches(_log.ToString(), Regex.Escape(text)).Count; }

    [Fact]
    public void DodgeCancelsTheLocalPlayersAttackAndRolls()
    {
        _host.Run("- attack attack");
        Attack swing = _me.m_currentAttack;
        // Makes seven names, swing0 to swing5 plus swing, and sets them all before the dodge, so
        // the check below shows that the cancel cleared every one of them.
        string[] triggers = Enumerable.Range(0, 6).Select(i => "swing" + i).Append("swing").ToArray();
        foreach (string t in triggers) _me.m_zanim.SetTrigger(t);
        _host.Frame("dodge");
        Assert.Contains("[Info] Dodge Cancel: Dodge: cancelled swing.", _log.ToString());
        Assert.Null(_me.m_currentAttack);
        Assert.Same(swing, _me.m_previousAttack);
        Assert.Null(_me.m_queuedAttack);
        Assert.DoesNotContain(triggers, _me.m_animator.GetBool);
        // 25 is the SkipSpeed default written to the settings file, so the cancelled swing is
        // being skipped at full speed.
        Assert.Equal(25f, _me.m_animator.speed);
        // The other player keeps its attack at normal speed, so only the local player is affected.
        Assert.NotNull(_host.Other.m_currentAttack);
        Assert.Equal(1f, _host.Other.m_animator.speed);
        _host.Frame("-");
        Assert.True(_me.InDodge());
    }

    [Theory]
    [InlineData("not attacking")]
    [InlineData("in the air")]
    [InlineData("too tired")]
    [InlineData("option off")]
    public void DodgeLeavesTheAttack(string why)
    {
        if (why == "too tired") _me.m_stamina = 5f;
        if (why == "option off") DodgeCancelPlugin.DodgeOn.Value = false;
        // "not attacking" only idles, "in the air" attacks after a jump, and the other two cases
        // do a plain attack, with low stamina or the option off set up above.
        _host.Run(why == "not attacking" ? "-" : why == "in the air" ? "- jump attack" : "- attack");
        _host.Frame("dodge");
        // "cancelled" matches both Dodge and Block lines, so this proves that no cancel of either
        // kind happened.
        Assert.Equal(0, Count("cancelled"));
    }

    [Fact]
    public void BlockCancelsAnAttackAndRaisesTheGuard()
    {
        _host.Run("- attack block");
        Assert.Contains("[Info] Dodge Cancel: Block: cancelled swing.", _log.ToString());
        _host.Frame("hold");
        Assert.True(_me.IsBlocking());
    }

    [Theory]
    [InlineData("key held")]
    [InlineData("while skipping")]
    [InlineData("option off")]
    public void BlockLeavesTheAttack(string why)
    {
        if (why == "option off") DodgeCancelPlugin.BlockOn.Value = false;
        // "while skipping" relies on the looped attack and the dodge, so it starts no attack of
        // its own. The other cases hold the key and then start an attack directly.
        _host.Run(why == "while skipping" ? "- loop dodge" : "- hold");
        if (why != "while skipping") _me.StartAttack(new Attack());
        // Only "key held" keeps sending hold, so the block key is never newly pressed; the other
        // cases press block.
        _host.Frame(why == "key held" ? "hold" : "block");
        Assert.Equal(0, Count("Block: cancelled"));
    }

    [Fact]
    public void SkipRunsFastWithoutEventsUntilMaxSkipSeconds()
    {
        // Unstick is turned off so no stuck check moves the animator, and the frames below show
        // the skip alone.
        DodgeCancelPlugin.Unstick.Value = false;
        _host.Run("- loop dodge");
        float pos = _me.m_position, clip = _me.m_animator.GetCurrentAnimatorStateInfo(0).normalizedTime;
        // Firing Speed and FreezeFrame during the skip must not change the speed, which stays at
        // 25.
        var events = new CharacterAnimEvent(_me);
        events.Speed(2f);
        events.FreezeFrame(1f);
        Assert.Equal(25f, _me.m_animator.speed);
        // Over five more frames the player does not move, but the clip still advances.
        _host.Run("- - - - -");
        Assert.Equal(25f, _me.m_animator.speed);
        Assert.Equal(pos, _me.m_position);
        Assert.True(_me.m_animator.GetCurrentAnimatorStateInfo(0).normalizedTime > clip);
        // After this frame the skip has stopped: the speed is back to 1 while the attack still
        // runs, and with Unstick off no warning appears.
        _host.Frame("-");
        Assert.Equal(1f, _me.m_animator.speed);
        Assert.True(_me.InAttack());
        Assert.Equal(0, Count("Stuck"));
    }

    [Fact]
    public void SkipEndsWithTheAnimationAndAttacksWaitATenthMore()
    {
        // Once the animation ends, the attack is over, but a new one is refused for one more frame
        // and accepted after it.
        _host.Run("- attack dodge -");
        Assert.False(_me.InAttack());
        Assert.False(_me.StartAttack(new Attack()));
        _host.Frame("-");
        Assert.True(_me.StartAttack(new Attack()));
    }

    [Fact]
    public void UnstickPutsEveryLayerBackAfterTheDelay()
    {
        // No warning appears during these frames. The next frame triggers the unstick at the 0.5 s
        // UnstickAfterSeconds default.
        _host.Run("- loop dodge - - -");
        Assert.Equal(0, Count("Stuck"));
        _host.Frame("-");
        Assert.Contains("[Warning] Dodge Cancel: Stuck in an attack animation after a cancel (spin): "
            + "put back to the last normal pose after 0.50 s.", _log.ToString());
        Assert.True(_me.m_animator.GetBool("attack_abort"));
        // Both layers 0 and 1 must be back on the idle state.
        Assert.All(new[] { 0, 1 }, l => Assert.Equal(Character.Idle, _me.m_animator.GetCurrentAnimatorStateInfo(l).fullPathHash));
        Assert.Equal(1f, _me.m_animator.speed);
    }

    [Fact]
    public void UnstickTriesOncePerDelayAndGivesUpAfterThree()
    {
        _host.Run("- loop dodge");
        // After each frame both layers are sent back to spin, so every unstick attempt fails. The
        // log then shows three tries, each with its growing delay of 0.50, 1.00 and 1.50 s, and no
        // fourth.
        for (int i = 0; i < 40; i++)
        {
            _host.Frame("-");
            // the animation keeps going back to the attack
            for (int l = 0; l < 2; l++) _me.m_animator.CrossFadeInFixedTime(Animator.StringToHash("spin"), 0f, l);
        }
        Assert.Equal(3, Count("Stuck"));
        Assert.All(new[] { "0.50", "1.00", "1.50" }, s => Assert.Contains("pose after " + s + " s.", _log.ToString()));
    }

    [Fact]
    public void AirBlockIsForcedOnAndNotedOncePerJump()
    {
        // Blocking is held over two frames in the air, but the note is logged only once for the
        // jump.
        _host.Run("- jump hold hold");
        Assert.False(_me.IsOnGround());
        Assert.True(_me.IsBlocking());
        Assert.Equal(1, Count("Air block forced on (the game said no; minor action=False)."));
    }

    [Theory]
    [InlineData("nothing to block with", "- jump hold", false)]
    [InlineData("option off", "- jump hold", false)]
    [InlineData("the game said yes", "- hold", true)]
    public void AirBlockLeavesTheGamesAnswer(string why, string tokens, bool blocking)
    {
        // With no shield the game's no stands, and in the "the game said yes" case the player is
        // on the ground, so nothing is forced.
        if (why == "nothing to block with") _me.m_shield = null;
        if (why == "option off") DodgeCancelPlugin.AirBlock.Value = false;
        _host.Run(tokens);
        Assert.Equal(blocking, _me.IsBlocking());
    }
}
