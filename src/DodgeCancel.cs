using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DodgeCancel
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class DodgeCancelPlugin : BaseUnityPlugin
    {
        public const string GUID = "com.example.dodgecancel";
        public const string NAME = "Dodge Cancel";
        public const string VERSION = "0.3.3";

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> DodgeOn, BlockOn, AirBlock;
        internal static ConfigEntry<float> FastSpeed, MaxSeconds;
        internal static ConfigEntry<int> LogFirst;
        internal static readonly AccessTools.FieldRef<Humanoid, Attack> CurAttack =
            AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
        internal static readonly AccessTools.FieldRef<Humanoid, Attack> PrevAttack =
            AccessTools.FieldRefAccess<Humanoid, Attack>("m_previousAttack");
        internal static readonly AccessTools.FieldRef<Character, Animator> Anim =
            AccessTools.FieldRefAccess<Character, Animator>("m_animator");

        // set while we are cutting a real attack short
        internal static float SkipUntil = -1f;
        // no attack may start before this
        internal static float NoAttackUntil = -1f;
        // set only when this mod cancels something
        internal static float LastCancel = -100f;
        internal static ConfigEntry<bool> Unstick;
        internal static ConfigEntry<float> UnstickAfter;
        internal static readonly AccessTools.FieldRef<Character, ZSyncAnimation> ZAnim =
            AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
        private static int _tries;
        private static float _stuckSince = -1f;
        private static int[] _calmPoses = new int[0];
        internal static readonly AccessTools.FieldRef<Character, bool> Blocking =
            AccessTools.FieldRefAccess<Character, bool>("m_blocking");
        internal static readonly MethodInfo ClearQueue =
            AccessTools.Method(typeof(Humanoid), "ClearActionQueue");
        internal static readonly MethodInfo Blocker =
            AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");
        private static int _logged;
        /// <summary>
        /// False while SkipUntil is -1 and after it has passed.
        /// </summary>
        internal static bool Skipping { get { return Time.time < SkipUntil; } }

        void Awake()
        {
            Log = Logger;
            DodgeOn = Config.Bind("General", "DodgeCancelsAttack", true,
                "Pressing dodge during an attack cuts the attack short and rolls.");
            BlockOn = Config.Bind("General", "BlockCancelsAttack", true,
                "Pressing block during an attack cuts the attack short and raises your guard.");
            AirBlock = Config.Bind("General", "BlockInTheAir", true,
                "Let you block while jumping or falling (forces it on if another mod stops it).");
            FastSpeed = Config.Bind("Advanced", "SkipSpeed", 25f,
                "How fast the rest of a cancelled attack animation is skipped.");
            MaxSeconds = Config.Bind("Advanced", "MaxSkipSeconds", 0.75f,
                "Give up skipping after this long.");
            Unstick = Config.Bind("General", "UnstickAttacks", true,
                "If you are still frozen in an attack animation about a second after a cancel, "
                + "put the animation back to normal.");
            UnstickAfter = Config.Bind("General", "UnstickAfterSeconds", 0.5f,
                "How long after a cancel you can still be in the attack animation before it is put back to normal. "
                + "At skip speed any real attack is long over by then.");
            LogFirst = Config.Bind("Debug", "LogFirstEvents", 5,
                "Write the first this-many cancels and air-block fixes to the log each game start (0 = never).");
            // With no graphics device, as on a headless server, nothing is patched.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            new Harmony(GUID).PatchAll(Assembly.GetExecutingAssembly());
            Logger.LogInfo("Dodge Cancel " + VERSION + " loaded.");
        }

        internal static void Note(string s)
        {
            // The counter is static, so the limit covers the whole process; 0 logs nothing.
            if (_logged >= LogFirst.Value) return;
            _logged++;
            Log.LogInfo(s);
        }

        internal static bool IsMe(Character c)
        {
            // All patches act only on the local player.
            return c != null && c == Player.m_localPlayer;
        }

        // cut the current attack short
        internal static void Cancel(Player p, string why)
        {
            Attack a = CurAttack(p);
            string anim = a != null && a.m_attackAnimation != null ? a.m_attackAnimation : "attack";
            // Each cancel restarts the stuck timer and the attempt count.
            LastCancel = Time.time;
            _stuckSince = -1f;
            _tries = 0;
            if (a != null)
            {
                try { a.Stop(); } catch { }
                // Current is emptied and previous is kept, so the watcher can name the attack and
                // requires no current attack before acting.
                PrevAttack(p) = a;
                CurAttack(p) = null;
            }
            try
            {
                if (ClearQueue != null) ClearQueue.Invoke(p, null);
            }
            catch { }
            // The minimum of 0.1 s keeps a zero or negative setting from ending the skip at once.
            SkipUntil = Time.time + Mathf.Max(0.1f, MaxSeconds.Value);
            // StartAttack is refused for as long as the skip lasts.
            NoAttackUntil = SkipUntil;
            Animator an = Anim(p);
            if (an != null && a != null && !string.IsNullOrEmpty(a.m_attackAnimation))
            {
                try
                {
                    an.ResetTrigger(a.m_attackAnimation);
                    // Clears the trigger under the attack name and its numbered forms 0 to 5, so a
                    // queued follow-up swing is not fired.
                    for (int i = 0; i < 6; i++) an.ResetTrigger(a.m_attackAnimation + i);
                }
                catch { }
            }
            // A value below 1 never slows the animation down.
            if (an != null) an.speed = Mathf.Max(1f, FastSpeed.Value);
            Note(why + ": cancelled " + anim + (a != null && a.m_loopingAttack ? " (looping)" : "") + ".");
        }

        // If we are still in an attack animation a while after a cancel, tell
        // the synced animation the attack was aborted and blend every layer
        // back to the last pose drawn while no attack was going on.
        private static void Watch()
        {
            Player me = Player.m_localPlayer;
            Animator a = me != null ? Anim(me) : null;
            if (a == null || !Unstick.Value) { return; }
            try
            {
                // remember the last pose we genuinely drew while no attack was
                // going on, one entry per layer
                if (_calmPoses.Length != a.layerCount) _calmPoses = new int[a.layerCount];
                bool frozen = me.InAttack();
                if (!frozen)
                {
                    // Poses are recorded only outside transitions, so a half-blended state is
                    // never stored as the pose to return to.
                    for (int l = 0; l < a.layerCount; l++)
                        if (!a.IsInTransition(l))
                            _calmPoses[l] = a.GetCurrentAnimatorStateInfo(l).fullPathHash;
                }
                // Only cancels made in the last 30 s are watched.
                bool wasCancelled = Time.time - LastCancel <= 30f;
                // Settings outside 0.2 to 3 s are held to that range.
                float after = Mathf.Clamp(UnstickAfter.Value, 0.2f, 3f);
                // With a cancel at t=10 and the default of 0.5 s, the unstick check is armed from
                // 10.5 to 40.
                bool overdue = wasCancelled && Time.time - LastCancel >= after;
                if (!overdue || !frozen || CurAttack(me) != null || me.InDodge() || me.IsDead())
                {
                    _stuckSince = -1f;
                    return;
                }
                // Further attempts are spaced at least one delay apart, not made every frame.
                if (_stuckSince >= 0f && Time.time - _stuckSince < after) return;
                _stuckSince = Time.time;
                _tries++;
                // Skipping ends, normal speed returns, and attacks stay refused for another 0.1 s
                // so a queued swing does not restart the pose.
                SkipUntil = -1f;
                NoAttackUntil = Time.time + 0.1f;
                a.speed = 1f;
                ZAnim(me)?.SetTrigger("attack_abort");
                for (int l = 0; l < a.layerCount; l++)
                {
                    int hash = _calmPoses[l];
                    if (hash == 0) continue;
                    a.CrossFadeInFixedTime(hash, 0.1f, l);
                }
                Log.LogWarning("Stuck in an attack animation after a cancel (" + (PrevAttack(me)?.m_attackAnimation ?? "?")
                    + "): put back to the last normal pose after " + (Time.time - LastCancel).ToString("0.00") + " s.");
                // if it keeps happening, hands off
                if (_tries >= 3) { LastCancel = -100f; }
            }
            catch (Exception e)
            {
                Log.LogWarning("Unstick check failed: " + e.Message);
                // Any failure turns the watcher off until the next cancel.
                LastCancel = -100f;
            }
        }

        void Update()
        {
            Watch();
            // The watcher runs every frame, even when nothing is being skipped.
            if (SkipUntil < 0f) return;
            Player p = Player.m_localPlayer;
            if (p == null) { SkipUntil = -1f; return; }
            // Skipping stops as soon as the attack is over or time runs out, whichever comes
            // first.
            if (!p.InAttack() || !Skipping)
            {
                SkipUntil = -1f;
                // This brief window keeps a buffered attack from starting the frame after the skip
                // ends.
                NoAttackUntil = Time.time + 0.1f;
                Animator a = Anim(p);
                // Only speeds raised above normal are put back, so values at or below 1 are left
                // alone.
                if (a != null && a.speed > 1.01f) a.speed = 1f;
            }
        }
    }

    // start the dodge without waiting for the attack animation
    [HarmonyPatch(typeof(Player), "Dodge")]
    public static class Dodge_Patch
    {
        static readonly MethodInfo DodgeStamina = AccessTools.Method(typeof(Player), "GetDodgeStaminaUse");

        public static void Postfix(Player __instance)
        {
            try
            {
                if (!DodgeCancelPlugin.DodgeOn.Value || !DodgeCancelPlugin.IsMe(__instance)) return;
                // not attacking: nothing to cancel
                if (!__instance.InAttack()) return;
                // Cancels only when a roll can go ahead: on the ground, not encumbered, with
                // enough stamina.
                if (__instance.InDodge() || __instance.IsDead() || __instance.IsEncumbered()
                    || !__instance.IsOnGround()) return;
                // If the cost method cannot be found, the cost is taken as 0.
                float cost = DodgeStamina != null ? (float)DodgeStamina.Invoke(__instance, null) : 0f;
                if (!__instance.HaveStamina(cost)) return;
                DodgeCancelPlugin.Cancel(__instance, "Dodge");
            }
            catch (Exception e) { DodgeCancelPlugin.Log.LogWarning("Dodge cancel failed: " + e.Message); }
        }
    }

    // block without waiting for the attack animation
    [HarmonyPatch(typeof(Player), "SetControls")]
    public static class Controls_Patch
    {
        // keep our own latch so a held block key acts on the press only
        static bool _held;

        public static void Prefix(Player __instance, bool block, bool blockHold)
        {
            try
            {
                if (!DodgeCancelPlugin.IsMe(__instance)) return;
                // A press counts when block is reported this frame, or when the held flag goes
                // from up to down.
                bool pressed = block || (blockHold && !_held);
                // The latch is updated before the feature checks, so turning the option on while
                // the key is held does not count as a new press.
                _held = blockHold;
                if (!pressed) return;
                // While skipping is under way, another press does not cancel again.
                if (!DodgeCancelPlugin.BlockOn.Value || DodgeCancelPlugin.Skipping) return;
                // guard can be raised from the middle of an attack
                if (!__instance.InAttack() || __instance.InDodge()
                    || __instance.IsDead()) return;
                DodgeCancelPlugin.Cancel(__instance, "Block");
            }
            catch (Exception e) { DodgeCancelPlugin.Log.LogWarning("Block cancel failed: " + e.Message); }
        }
    }

    // an attack that was cancelled a moment ago is not starting again
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    public static class StartAttack_Patch
    {
        [HarmonyPriority(Priority.First)]
        public static bool Prefix(Humanoid __instance, ref bool __result)
        {
            if (!DodgeCancelPlugin.IsMe(__instance)) return true;
            // Outside the window, the game's own StartAttack decides.
            if (Time.time >= DodgeCancelPlugin.NoAttackUntil) return true;
            // Reports that no attack was started.
            __result = false;
            return false;
        }
    }

    // speed the rest of an attack animation up instead of deleting it, so the
    // swing, the damage sound and anything drawn from the animation all happen
    // exactly as before, just quickly
    [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
    public static class AnimSpeed_Patch
    {
        static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> Owner =
            AccessTools.FieldRefAccess<CharacterAnimEvent, Character>("m_character");
        static readonly AccessTools.FieldRef<CharacterAnimEvent, Animator> EventAnim =
            AccessTools.FieldRefAccess<CharacterAnimEvent, Animator>("m_animator");

        /// <summary>
        /// Runs last so the skip speed is applied after anything else sets the speed this tick.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        public static void Postfix(CharacterAnimEvent __instance)
        {
            if (!DodgeCancelPlugin.Skipping) return;
            if (!DodgeCancelPlugin.IsMe(Owner(__instance))) return;
            Animator a = EventAnim(__instance);
            if (a != null) a.speed = Mathf.Max(1f, DodgeCancelPlugin.FastSpeed.Value);
        }
    }

    // while skipping, do not let the dying attack animation move the character,
    // change its speed or freeze frames: it would look like a small lunge instead
    [HarmonyPatch]
    public static class AnimEvents_Patch
    {
        static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> Owner =
            AccessTools.FieldRefAccess<CharacterAnimEvent, Character>("m_character");

        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(CharacterAnimEvent), "OnAnimatorMove");
            yield return AccessTools.Method(typeof(CharacterAnimEvent), "Speed");
            yield return AccessTools.Method(typeof(CharacterAnimEvent), "FreezeFrame");
        }

        [HarmonyPriority(Priority.First)]
        public static bool Prefix(CharacterAnimEvent __instance)
        {
            // Events are suppressed only for the local player, and only while skipping.
            return !DodgeCancelPlugin.Skipping || !DodgeCancelPlugin.IsMe(Owner(__instance));
        }
    }

    // let the guard be raised in the air: when the game says the local player
    // is not blocking while airborne, say yes if the block key is down and
    // there is something to block with
    [HarmonyPatch(typeof(Humanoid), "IsBlocking")]
    public static class AirBlock_Patch
    {
        // announce the fix for a new jump, not for every frame of the block
        static bool _toldThisJump;

        [HarmonyPriority(Priority.Last)]
        public static void Postfix(Humanoid __instance, ref bool __result)
        {
            try
            {
                // Only turns a no into a yes; it never turns a block off.
                if (__result || !DodgeCancelPlugin.AirBlock.Value) return;
                if (!DodgeCancelPlugin.IsMe(__instance)) return;
                // Landing re-arms the once-per-jump log note.
                if (__instance.IsOnGround()) { _toldThisJump = false; return; }
                // the guard key is down (m_blocking is what the input layer
                // sets), there is a shield to raise, and nothing else holds
                // the character up
                if (!DodgeCancelPlugin.Blocking(__instance) || __instance.InAttack()
                    || __instance.InDodge() || __instance.IsStaggering() || __instance.IsDead()
                    || __instance.InPlaceMode() || __instance.IsEncumbered()) { return; }
                // The block is never forced when there is no blocker item or the method cannot be
                // found.
                if (DodgeCancelPlugin.Blocker == null || DodgeCancelPlugin.Blocker.Invoke(__instance, null) == null) return;
                __result = true;
                if (!_toldThisJump)
                {
                    _toldThisJump = true;
                    DodgeCancelPlugin.Note("Air block forced on (the game said no; minor action="
                        + __instance.InMinorAction() + ").");
                }
            }
            catch { }
        }
    }
}
