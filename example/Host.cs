// Example host: loads the plugin as the mod loader does and plays the game's frames, eight a second, one input
// token a frame: attack, loop, dodge, block, hold, jump or - (nothing). -nographics starts it headless.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using DodgeCancel;
using UnityEngine;
using UnityEngine.Rendering;

public class Host
{
    public const float Step = 0.125f;
    public static readonly string[] Tokens = { "attack", "loop", "dodge", "block", "hold", "jump", "-" };
    public readonly Player Me = new Player(), Other = new Player();
    private readonly CharacterAnimEvent _myEvents, _otherEvents;
    private readonly BaseUnityPlugin _plugin;
    private readonly float _start;

    // A new scene starts a minute after the last, so nothing from an earlier one is still under way.
    public Host(BaseUnityPlugin plugin)
    {
        _plugin = plugin;
        _myEvents = new CharacterAnimEvent(Me);
        _otherEvents = new CharacterAnimEvent(Other);
        Player.m_localPlayer = Me;
        _start = Time.time += 60f;
    }

    public static BaseUnityPlugin Load(bool graphics)
    {
        SystemInfo.graphicsDeviceType = graphics ? GraphicsDeviceType.OpenGLCore : GraphicsDeviceType.Null;
        var plugin = new DodgeCancelPlugin();
        Send(plugin, "Awake");
        return plugin;
    }

    // The engine's messages to a MonoBehaviour are private methods, called by name.
    private static void Send(object behaviour, string message)
    {
        behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(behaviour, null);
    }

    public void Run(string tokens)
    {
        foreach (string token in tokens.Split(' ', StringSplitOptions.RemoveEmptyEntries)) Frame(token);
    }

    public void Frame(string token)
    {
        if (!Tokens.Contains(token)) throw new ArgumentException("unknown input: " + token);
        Time.time += Step;
        Play(Me, _myEvents, token);
        Play(Other, _otherEvents, token);
        Send(_plugin, "Update");
        Console.WriteLine(FormattableString.Invariant($"t={Time.time - _start:0.000} {Show(Me)} | other: {Show(Other)}"));
    }

    private static void Play(Player p, CharacterAnimEvent events, string token)
    {
        Attack attack = token == "attack" ? new Attack()
            : token == "loop" ? new Attack { m_attackAnimation = "spin", m_loopingAttack = true } : null;
        p.SetControls(attack, token == "block", token == "block" || token == "hold", token == "jump", token == "dodge");
        p.UpdatePlayer(Step);
        float before = Clip(p);
        events.CustomFixedUpdate(Step);
        events.OnAnimatorMove();
        // An attack clip's own events, halfway through: a hit-stop and a faster follow-through.
        if (p.InAttack() && before < 0.5f && Clip(p) >= 0.5f)
        {
            events.FreezeFrame(0.1f);
            events.Speed(2f);
        }
    }

    private static float Clip(Player p) { return p.m_animator.GetCurrentAnimatorStateInfo(0).normalizedTime; }

    private static string Show(Player p)
    {
        return FormattableString.Invariant($"attack={p.m_currentAttack?.m_attackAnimation ?? "-"} InAttack={p.InAttack()} ")
            + FormattableString.Invariant($"InDodge={p.InDodge()} IsBlocking={p.IsBlocking()} speed={p.m_animator.speed:0.##} ground={p.IsOnGround()} pos={p.m_position:0.##}");
    }

    public static int Main(string[] args)
    {
        string[] tokens = args.Where(a => a != "-nographics").ToArray();
        if (tokens.Length == 0 || tokens.Any(t => !Tokens.Contains(t)))
        {
            Console.Error.WriteLine("usage: Example [-nographics] token... (one a frame: " + string.Join(" ", Tokens) + ")");
            return 2;
        }
        var host = new Host(Load(!args.Contains("-nographics")));
        foreach (string token in tokens) host.Frame(token);
        return 0;
    }
}
