// Stand-in for the game's own classes, which can't be had: the fields and methods the plugin names, under the
// same names since Harmony finds them by name, and the game's rules in their plainest form, only as far as the
// plugin's patches need them to be seen acting. The patched methods are never inlined, so their patches are seen.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Attack
{
    public string m_attackAnimation = "swing";
    public bool m_loopingAttack;

    // The attack's hits and effects are not part of this stand-in.
    public void Stop() { }
}

public class ZSyncAnimation
{
    private readonly Animator m_animator;

    public ZSyncAnimation(Animator animator) { m_animator = animator; }

    public void SetTrigger(string name) { m_animator.SetTrigger(name); }
}

public class Character
{
    public static readonly int Idle = Animator.StringToHash("idle");
    public Animator m_animator = new Animator(2, Idle);
    public ZSyncAnimation m_zanim;
    public bool m_blocking, m_dead, m_encumbered, m_staggering, m_placeMode, m_minorAction;
    public float m_stamina = 30f, m_dodgeTimer, m_airTimer, m_position;

    public Character() { m_zanim = new ZSyncAnimation(m_animator); }

    // Any state but idle on the first layer is an attack's.
    public bool InAttack() { return m_animator.GetCurrentAnimatorStateInfo(0).fullPathHash != Idle; }
    public bool InDodge() { return m_dodgeTimer > 0f; }
    public bool IsDead() { return m_dead; }
    public bool IsEncumbered() { return m_encumbered; }
    public bool IsOnGround() { return m_airTimer <= 0f; }
    public bool HaveStamina(float amount) { return m_stamina >= amount; }
    public bool IsStaggering() { return m_staggering; }
    public bool InPlaceMode() { return m_placeMode; }
    public bool InMinorAction() { return m_minorAction; }
}

public class Humanoid : Character
{
    public Attack m_currentAttack, m_previousAttack, m_queuedAttack;
    public object m_shield = "shield";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Attack attack)
    {
        if (InAttack()) return false;
        m_currentAttack = attack;
        int hash = Animator.StringToHash(attack.m_attackAnimation);
        for (int l = 0; l < m_animator.layerCount; l++) m_animator.CrossFadeInFixedTime(hash, 0f, l);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsBlocking() { return m_blocking && IsOnGround() && !InAttack() && !InDodge(); }

    public void ClearActionQueue() { m_queuedAttack = null; }

    public object GetCurrentBlocker() { return m_shield; }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public float m_queuedDodgeTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Dodge() { m_queuedDodgeTimer = 0.5f; }

    public float GetDodgeStaminaUse() { return 10f; }

    // An attack pressed while another runs waits in the action queue.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Attack attack, bool block, bool blockHold, bool jump, bool dodge)
    {
        m_blocking = block || blockHold;
        if (jump && IsOnGround()) m_airTimer = 0.5f;
        if (attack != null && !StartAttack(attack)) m_queuedAttack = attack;
        if (dodge) Dodge();
    }

    // The game's own frame for this player.
    public void UpdatePlayer(float dt)
    {
        m_airTimer -= dt;
        m_dodgeTimer -= dt;
        Attack playing = m_currentAttack ?? m_previousAttack;
        // An attack's animation ends after its length, and the attack and its speed change with it; a
        // looping one plays on.
        if (InAttack() && m_animator.GetCurrentAnimatorStateInfo(0).normalizedTime >= 1f
            && (playing == null || !playing.m_loopingAttack))
        {
            for (int l = 0; l < m_animator.layerCount; l++) m_animator.CrossFadeInFixedTime(Idle, 0.1f, l);
            m_animator.speed = 1f;
            if (m_currentAttack != null)
            {
                m_currentAttack.Stop();
                m_previousAttack = m_currentAttack;
                m_currentAttack = null;
            }
        }
        if (m_queuedAttack != null && StartAttack(m_queuedAttack)) m_queuedAttack = null;
        // A queued roll starts once no attack runs, if there is stamina for it.
        if (m_queuedDodgeTimer > 0f && !InAttack() && !InDodge() && IsOnGround() && HaveStamina(GetDodgeStaminaUse()))
        {
            m_queuedDodgeTimer = 0f;
            m_stamina -= GetDodgeStaminaUse();
            m_dodgeTimer = 0.5f;
        }
        m_queuedDodgeTimer -= dt;
    }
}

public class CharacterAnimEvent
{
    public Character m_character;
    public Animator m_animator;
    private float m_freezeTimer, m_dt;

    public CharacterAnimEvent(Character character)
    {
        m_character = character;
        m_animator = character.m_animator;
    }

    // Plays the animation on; a frozen frame holds it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float dt)
    {
        m_dt = dt;
        if (m_freezeTimer > 0f) m_freezeTimer -= dt;
        else m_animator.Update(dt);
    }

    // An attack's root motion carries the character forward.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAnimatorMove()
    {
        if (m_character.InAttack()) m_character.m_position += m_dt * m_animator.speed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Speed(float speedScale) { m_animator.speed = speedScale; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FreezeFrame(float delay) { m_freezeTimer = delay; }
}
