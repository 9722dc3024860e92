/*
 * Lets the local player cancel an attack into a dodge or a block. For a dodge, the UpdateDodge
 * prefix checks that a dodge is queued and affordable, stops the current attack and sets _bypass,
 * so the InAttack prefix reports false for the rest of that one UpdateDodge call; the finalizer
 * then clears it. For a block, the UpdateBlock prefix detects a fresh block press during an
 * attack, stops the attack and opens a 0.75 second window in _guardUntil. During that window the
 * animator runs at 25x, InAttack reports false, StartAttack is refused and the local player's
 * animation events are skipped. Tick, UpdateBlock and the fixed-update postfix close the window
 * once it expires or the unpatched InAttack goes false.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DodgeCancel {
  [HarmonyPatch]
  public static class Patches {
    /// <summary>
    /// Accessors for private game fields and methods, looked up by name once when the class is
    /// first used.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, float> QueuedDodge =
      AccessTools.FieldRefAccess<Player, float>("m_queuedDodgeTimer");
    private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
      AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
    private static readonly MethodInfo DodgeCost =
      AccessTools.Method(typeof(Player), "GetDodgeStaminaUse");
    private static readonly AccessTools.FieldRef<Character, bool> Blocking =
      AccessTools.FieldRefAccess<Character, bool>("m_blocking");
    private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> Zanim =
      AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
    private static readonly MethodInfo Blocker =
      AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");
    private static readonly AccessTools.FieldRef<Character, Animator> Anim =
      AccessTools.FieldRefAccess<Character, Animator>("m_animator");
    private static readonly AccessTools.FieldRef<CharacterAnimEvent, Animator> EventAnim =
      AccessTools.FieldRefAccess<CharacterAnimEvent, Animator>("m_animator");

    /// <summary>
    /// True only between a successful dodge-cancel decision and the UpdateDodge finalizer.
    /// </summary>
    private static bool _bypass;
    /// <summary>
    /// Attack whose trigger has fired for the local player; with OnlyBeforeHit set, that attack can
    /// no longer be cancelled.
    /// </summary>
    private static Attack _landed;
    /// <summary>
    /// Ensures only the first failure of either cancel is logged.
    /// </summary>
    private static bool _warned;
    /// <summary>
    /// While set, the InAttack prefix passes the call through so ReallyAttacking gets the unpatched
    /// answer.
    /// </summary>
    private static bool _raw;
    private static bool _wasBlocking;
    /// <summary>
    /// Time.time at which the block-cancel window ends; 0 means no window.
    /// </summary>
    private static float _guardUntil;

    [HarmonyPatch(typeof(Player), "UpdateDodge")]
    [HarmonyPrefix]
    public static void UpdateDodge_Prefix(Player __instance) {
      // Reset first so a true value from an earlier call cannot carry over.
      _bypass = false;
      try {
        if (!DodgeCancelPlugin.Enabled.Value) return;
        if (__instance != Player.m_localPlayer) return;
        // A positive queued-dodge timer means a dodge input is pending.
        if (QueuedDodge(__instance) <= 0f) return;
        if (!__instance.InAttack()) return;
        if (!__instance.IsOnGround()) return;
        if (__instance.IsDead() || __instance.IsEncumbered() ||
            __instance.InDodge() || __instance.IsStaggering()) return;

        Attack atk = CurrentAttack(__instance);
        if (DodgeCancelPlugin.OnlyBeforeHit.Value && atk != null && atk == _landed) return;

        float extra = Mathf.Max(0f, DodgeCancelPlugin.ExtraStamina.Value);
        // The check covers the base cost plus the extra, but only the extra is spent in this
        // method.
        float cost = (float) DodgeCost.Invoke(__instance, null) + extra;
        if (!__instance.HaveStamina(cost)) return;

        if (atk != null) {
          // Stopping the attack and clearing the field leaves no current attack on the player.
          atk.Stop();
          CurrentAttack(__instance) = null;
        }
        if (extra > 0f) __instance.UseStamina(extra);
        _bypass = true;
      } catch (Exception e) {
        _bypass = false;
        if (!_warned) {
          _warned = true;
          DodgeCancelPlugin.Log.LogWarning("Dodge cancel failed: " + e);
        }
      }
    }

    [HarmonyPatch(typeof(Player), "UpdateDodge")]
    [HarmonyFinalizer]
    public static void UpdateDodge_Finalizer() {
      // A finalizer runs even if UpdateDodge throws, so the InAttack override never outlives the
      // call.
      _bypass = false;
    }

    [HarmonyPatch(typeof(Player), "InAttack")]
    [HarmonyPrefix]
    public static bool InAttack_Prefix(Player __instance, ref bool __result) {
      if (_raw) return true;
      if (__instance != Player.m_localPlayer) return true;
      // Only the local player is affected, and only while the dodge bypass is set or the block
      // window is open.
      if (!_bypass && Time.time >= _guardUntil) return true;
      __result = false;
      return false;
    }

    private static bool ReallyAttacking(Player p) {
      _raw = true;
      try {
        return p.InAttack();
      } finally {
        _raw = false;
      }
    }

    [HarmonyPatch(typeof(Humanoid), "UpdateBlock")]
    [HarmonyPrefix]
    public static void UpdateBlock_Prefix(Humanoid __instance) {
      try {
        Player me = Player.m_localPlayer;
        if (me == null || __instance != me) return;

        bool blockNow = Blocking(me);
        // True only on the call where blocking turns from false to true, so holding block does not
        // retrigger.
        bool pressed = blockNow && !_wasBlocking;
        _wasBlocking = blockNow;

        bool attacking = ReallyAttacking(me);
        // The window is closed early once the real attack has ended.
        if (_guardUntil > Time.time && !attacking) {
          EndFastForward(me);
        }

        // A new cancel is not started while a window is already open.
        if (!pressed || !attacking || _guardUntil > Time.time) return;
        if (!DodgeCancelPlugin.Enabled.Value || !DodgeCancelPlugin.BlockCancel.Value) return;
        if (me.IsDead() || me.InDodge() || me.IsStaggering()) return;
        if (me.IsEncumbered() || me.InPlaceMode()) return;
        if (Blocker.Invoke(me, null) == null) return;

        Attack atk = CurrentAttack(me);
        if (DodgeCancelPlugin.OnlyBeforeHit.Value && atk != null && atk == _landed) return;

        float extra = Mathf.Max(0f, DodgeCancelPlugin.ExtraStamina.Value);
        // Unlike the dodge path, only the extra stamina is checked, and it is spent before the
        // attack is stopped.
        if (extra > 0f) {
          if (!me.HaveStamina(extra)) return;
          me.UseStamina(extra);
        }
        if (atk != null) {
          atk.Stop();
          CurrentAttack(me) = null;
        }
        // For example, a press at Time.time 10.0 opens the window until 10.75.
        _guardUntil = Time.time + 0.75f;
        FastForward(me);
      } catch (Exception e) {
        _guardUntil = 0f;
        if (!_warned) {
          _warned = true;
          DodgeCancelPlugin.Log.LogWarning("Block cancel failed: " + e);
        }
      }
    }

    public static bool FastForwarding => _guardUntil > Time.time;

    public static void FastForward(Player me) {
      Animator anim = me != null ? Anim(me) : null;
      if (anim != null && FastForwarding) anim.speed = 25f;
    }

    private static void EndFastForward(Player me) {
      _guardUntil = 0f;
      Animator anim = me != null ? Anim(me) : null;
      if (anim != null) anim.speed = 1f;
    }

    public static void Tick() {
      Player me = Player.m_localPlayer;
      if (me == null) {
        _guardUntil = 0f;
        return;
      }
      if (_guardUntil <= 0f) return;
      // Ends the window on expiry or when the real attack is over, and otherwise reapplies the 25x
      // speed on each call.
      if (_guardUntil <= Time.time || !ReallyAttacking(me)) {
        EndFastForward(me);
        return;
      }
      FastForward(me);
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), "OnAnimatorMove")]
    [HarmonyPrefix]
    public static bool OnAnimatorMove_Prefix(CharacterAnimEvent __instance) {
      // Returning false skips the original handler, but only for the local player's animator while
      // the window is open; the catch lets the original run.
      if (!FastForwarding || Player.m_localPlayer == null) return true;
      try {
        return EventAnim(__instance) != Anim(Player.m_localPlayer);
      } catch {
        return true;
      }
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
    [HarmonyPostfix]
    public static void AnimFixedUpdate_Postfix(CharacterAnimEvent __instance) {
      try {
        Player me = Player.m_localPlayer;
        if (me == null || !FastForwarding) return;
        Animator anim = Anim(me);
        if (anim == null || EventAnim(__instance) != anim) return;
        // Speed is set again on each fixed update while the real attack continues.
        if (ReallyAttacking(me)) anim.speed = 25f;
        else EndFastForward(me);
      } catch {
      }
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), "Speed")]
    [HarmonyPrefix]
    public static bool Speed_Prefix(CharacterAnimEvent __instance) {
      // Uses the same filter as OnAnimatorMove.
      return OnAnimatorMove_Prefix(__instance);
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), "FreezeFrame")]
    [HarmonyPrefix]
    public static bool FreezeFrame_Prefix(CharacterAnimEvent __instance) {
      return OnAnimatorMove_Prefix(__instance);
    }

    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    [HarmonyPrefix]
    public static bool StartAttack_Prefix(Humanoid __instance, ref bool __result) {
      // While the window is open, the local player cannot start an attack, and the call reports
      // false.
      if (__instance != Player.m_localPlayer || !FastForwarding) return true;
      __result = false;
      return false;
    }

    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    [HarmonyPostfix]
    public static void OnAttackTrigger_Postfix(Attack __instance) {
      Player me = Player.m_localPlayer;
      // Marks the attack as landed when its trigger fires and it is the local player's current
      // attack.
      if (me != null && __instance == CurrentAttack(me)) _landed = __instance;
    }
  }
}
