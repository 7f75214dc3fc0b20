// Stand-in for the game's Character and Humanoid classes: a body (Rigidbody + upright
// CapsuleCollider) that walks, runs, jumps and falls onto whatever Physics finds under it,
// with stamina, health (fall damage), skills and a look direction. Each fixed update calls the
// patched UpdateMotion(dt); jumps go through the patched Jump(bool).
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A living body in the world. Motion is the stand-in's own: walk velocity eased toward
/// the wanted one, gravity, walls stop the capsule, floors within a step are stood on.</summary>
public class Character : MonoBehaviour
{
    public string m_name = "";
    public Transform m_eye;
    public float m_speed = 4f, m_runSpeed = 7f, m_crouchSpeed = 2f, m_runStaminaDrain = 10f;
    public float m_acceleration = 20f, m_airControl = 2f;
    public float m_jumpForce = 6f, m_jumpForceForward = 2f, m_jumpStaminaUsage = 10f;
    public float m_health = 100f;
    public float m_maxStamina = 100f, m_staminaRegen = 6f, m_staminaRegenDelay = 1f;
    /// <summary>How high a ledge the feet step onto, and how far down they stay stuck to the ground.</summary>
    public float m_stepHeight = 0.4f, m_groundStick = 0.3f;
    public const float Gravity = -9.81f;

    private Vector3 m_moveDir;
    private Vector3 m_currentVel;
    private float m_maxAirAltitude = float.MinValue;
    private float m_lastGroundTouch = 1f;
    private bool m_run;
    private bool m_attack;
    private bool m_secondaryAttack;
    private Collider m_lastGroundCollider;

    internal Vector3 _lookDir = Vector3.forward;
    internal float _stamina = 100f, _hp = 100f, _lastStaminaUse = float.MinValue;
    internal bool _crouching;
    internal float _attackEnd = float.MinValue, _dodgeEnd = float.MinValue;
    private SEMan _seman;
    private Rigidbody _body;
    private CapsuleCollider _collider;
    private ZSyncAnimation _zanim;
    private static int _solidMask;
    private static readonly RaycastHit[] _hits = new RaycastHit[64];

    internal Vector3 MoveDir { get => m_moveDir; set => m_moveDir = value; }
    internal bool Run { get => m_run; set => m_run = value; }
    internal bool AttackInput { get => m_attack; set => m_attack = value; }
    internal bool SecondaryAttackInput { get => m_secondaryAttack; set => m_secondaryAttack = value; }
    internal Rigidbody Body => _body != null ? _body : _body = GetComponent<Rigidbody>();
    /// <summary>What the body walks on and is stopped by.</summary>
    internal static int SolidMask => _solidMask != 0 ? _solidMask
        : _solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "blocker");

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if (Time.time - _lastStaminaUse > m_staminaRegenDelay)
            _stamina = Mathf.Min(m_maxStamina, _stamina + m_staminaRegen * dt);
        UpdateMotion(dt);
    }

    /// <summary>One physics step of walking and falling.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMotion(float dt)
    {
        Rigidbody body = Body;
        if (body == null || body.isKinematic || !(dt > 0f)) return;
        Vector3 pos = body.position, vel = body.linearVelocity;
        bool wasGrounded = IsOnGround();
        // Face the look direction, as the game's player turns with the camera.
        Vector3 face = new Vector3(_lookDir.x, 0f, _lookDir.z);
        if (face.sqrMagnitude > 1e-6f) body.MoveRotation(Quaternion.LookRotation(face.normalized));

        Vector3 want = Vector3.ClampMagnitude(new Vector3(m_moveDir.x, 0f, m_moveDir.z), 1f);
        // Running costs stamina while moving on the ground; without it the body runs no more.
        bool running = m_run && wasGrounded && want.sqrMagnitude > 0.01f && HaveStamina(0.01f);
        if (running) UseStamina(m_runStaminaDrain * dt * Game.m_moveStaminaRate);
        want *= !CanMove() ? 0f : running ? m_runSpeed : _crouching ? m_crouchSpeed : m_speed;
        Vector3 flat = wasGrounded ? m_currentVel : new Vector3(vel.x, 0f, vel.z);
        flat = Vector3.MoveTowards(flat, want, (wasGrounded ? m_acceleration : m_airControl) * dt);
        if (body.useGravity) vel.y += Gravity * dt;

        pos += Slide(pos, flat * dt, out Vector3 wall);
        flat -= wall * Mathf.Min(0f, Vector3.Dot(flat, wall)); // no speed is kept into a wall
        m_currentVel = flat;
        float dy = vel.y * dt;
        bool grounded = false;
        if (vel.y <= 0f && Ground(pos, Mathf.Max(0f, -dy) + (wasGrounded ? m_groundStick : 0.02f), out float floor, out Collider ground))
        {
            grounded = true;
            pos.y = floor;
            vel.y = 0f;
            m_lastGroundCollider = ground;
        }
        else
        {
            if (dy > 0f && Ceiling(pos, dy, out float room)) { dy = room; vel.y = 0f; }
            pos.y += dy;
        }

        if (grounded)
        {
            // Fall damage: nothing below 4 m, all health at 20 m.
            float fall = m_maxAirAltitude - pos.y;
            if (!wasGrounded && fall > 4f) _hp -= Mathf.Clamp01((fall - 4f) / 16f) * m_health;
            m_maxAirAltitude = pos.y;
            m_lastGroundTouch = 0f;
        }
        else
        {
            m_lastGroundTouch += dt;
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, pos.y);
        }
        // A placed body is left where it was put by the engine's step; the velocity carries on.
        body.position = pos;
        body.linearVelocity = new Vector3(flat.x, vel.y, flat.z);
        // The animator follows the walk (the game syncs these to other peers).
        ZSyncAnimation zanim = _zanim != null ? _zanim : _zanim = GetComponent<ZSyncAnimation>();
        if (zanim == null) return;
        Vector3 local = transform.InverseTransformDirection(flat);
        zanim.SetFloat(ZSyncAnimation.GetHash("forward_speed"), local.z);
        zanim.SetFloat(ZSyncAnimation.GetHash("sideway_speed"), local.x);
        zanim.SetBool(ZSyncAnimation.GetHash("onGround"), grounded);
        zanim.SetBool(ZSyncAnimation.GetHash("falling"), !grounded && vel.y < 0f);
        zanim.SetBool(ZSyncAnimation.GetHash("inWater"), IsSwimming());
    }

    /// <summary>How far the capsule may go along a horizontal move: up to a wall (its normal out), then along it.</summary>
    private Vector3 Slide(Vector3 pos, Vector3 move, out Vector3 wall)
    {
        Vector3 done = Vector3.zero;
        wall = Vector3.zero;
        for (int pass = 0; pass < 2 && move.sqrMagnitude > 1e-10f; pass++)
        {
            float length = move.magnitude, skin = 0.01f;
            Vector3 dir = move / length;
            if (!Sweep(pos + done, dir, length + skin, out RaycastHit hit)) return done + move;
            float free = Mathf.Max(0f, hit.distance - skin);
            done += dir * free;
            Vector3 normal = wall = new Vector3(hit.normal.x, 0f, hit.normal.z).normalized;
            Vector3 rest = dir * (length - free);
            move = rest - normal * Vector3.Dot(rest, normal);
        }
        return done;
    }

    /// <summary>The nearest solid the capsule (its lower part lifted by a step) meets along dir.</summary>
    private bool Sweep(Vector3 pos, Vector3 dir, float distance, out RaycastHit nearest)
    {
        nearest = default;
        CapsuleCollider capsule = GetCollider();
        float radius = capsule != null ? capsule.radius * 0.95f : 0.4f, height = capsule != null ? capsule.height : 1.8f;
        Vector3 low = pos + Vector3.up * (Mathf.Max(radius, m_stepHeight + radius)), high = pos + Vector3.up * Mathf.Max(height - radius, radius);
        if (high.y < low.y) high = low;
        int count = Physics.CapsuleCastNonAlloc(low, high, radius, dir, _hits, distance, SolidMask, QueryTriggerInteraction.Ignore);
        bool found = false;
        for (int i = 0; i < count && i < _hits.Length; i++)
        {
            RaycastHit hit = _hits[i];
            // Colliders the capsule already overlaps (distance 0) do not hold it: it may walk out.
            if (hit.collider == null || Own(hit.collider) || hit.distance <= 0f || Vector3.Dot(hit.normal, dir) >= 0f) continue;
            if (!found || hit.distance < nearest.distance) { nearest = hit; found = true; }
        }
        return found;
    }

    /// <summary>The highest floor under the feet from a step above them down to <paramref name="below"/> under them.</summary>
    private bool Ground(Vector3 pos, float below, out float floor, out Collider ground)
    {
        floor = float.MinValue;
        ground = null;
        int count = Physics.RaycastNonAlloc(pos + Vector3.up * m_stepHeight, Vector3.down, _hits, m_stepHeight + below, SolidMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count && i < _hits.Length; i++)
            if (_hits[i].collider != null && !Own(_hits[i].collider) && _hits[i].point.y > floor)
            {
                floor = _hits[i].point.y;
                ground = _hits[i].collider;
            }
        return ground != null;
    }

    /// <summary>Whether the head meets something within a rise of dy; room is how far it may rise.</summary>
    private bool Ceiling(Vector3 pos, float dy, out float room)
    {
        room = dy;
        float height = GetCollider() != null ? GetCollider().height : 1.8f;
        int count = Physics.RaycastNonAlloc(pos + Vector3.up * (height - 0.05f), Vector3.up, _hits, dy + 0.05f, SolidMask, QueryTriggerInteraction.Ignore);
        bool hit = false;
        for (int i = 0; i < count && i < _hits.Length; i++)
            if (_hits[i].collider != null && !Own(_hits[i].collider)) { room = Mathf.Min(room, Mathf.Max(0f, _hits[i].distance - 0.05f)); hit = true; }
        return hit;
    }

    internal bool Own(Collider collider) => collider.transform.IsChildOf(transform);

    /// <summary>Jumps when standing (or when forced), paying stamina; the patched entry point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Jump(bool force = false)
    {
        Rigidbody body = Body;
        if (body == null || (!force && (!IsOnGround() || !CanMove() || IsEncumbered()))) return;
        if (!HaveStamina(m_jumpStaminaUsage))
        {
            if (this == Player.m_localPlayer && Hud.instance != null) Hud.instance.StaminaBarEmptyFlash();
            return;
        }
        UseStamina(m_jumpStaminaUsage);
        float skill = 1f + GetSkillFactor(Skills.SkillType.Jump) * 0.4f;
        Vector3 velocity = body.linearVelocity;
        velocity.y = m_jumpForce * skill;
        velocity += Vector3.ClampMagnitude(m_moveDir, 1f) * m_jumpForceForward * skill;
        GetSEMan().ApplyStatusEffectJumpMods(ref velocity);
        ForceJump(velocity, true);
        RaiseSkill(Skills.SkillType.Jump, 1f);
    }

    /// <summary>Leaves the ground with the given velocity.</summary>
    public void ForceJump(Vector3 vel, bool effects = true)
    {
        Rigidbody body = Body;
        if (body == null) return;
        body.linearVelocity = vel;
        m_currentVel = new Vector3(vel.x, 0f, vel.z);
        m_lastGroundTouch = 1f;
        m_maxAirAltitude = body.position.y;
    }

    public CapsuleCollider GetCollider() => _collider != null ? _collider : _collider = GetComponent<CapsuleCollider>();
    public Collider GetLastGroundCollider() => m_lastGroundCollider;
    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * 1.6f;
    public Vector3 GetLookDir() => _lookDir;
    public SEMan GetSEMan() => _seman ??= new SEMan(this);
    public virtual Skills GetSkills() => GetComponent<Skills>();
    public float GetSkillFactor(Skills.SkillType skill) => GetSkills() is Skills skills && skills != null ? skills.GetSkillFactor(skill) : 0f;
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) { if (GetSkills() is Skills skills && skills != null) skills.RaiseSkill(skill, value); }

    public float GetStamina() => _stamina;
    public bool HaveStamina(float amount = 0f) => _stamina >= amount;
    public void UseStamina(float amount)
    {
        if (!(amount > 0f)) return;
        _stamina = Mathf.Max(0f, _stamina - amount);
        _lastStaminaUse = Time.time;
    }

    public bool IsOnGround() => m_lastGroundTouch < 0.2f;
    public bool IsDead() => _hp <= 0f;
    public bool CanMove() => !IsDead() && !IsStaggering();
    public bool InAttack() => Time.time < _attackEnd;
    public bool InDodge() => Time.time < _dodgeEnd;
    /// <summary>Swimming: the feet more than 1.4 m under the sea level, with no floor under them.</summary>
    public bool IsSwimming() => ZoneSystem.instance != null && !IsOnGround() && transform.position.y < ZoneSystem.instance.m_waterLevel - 1.4f;
    public bool InMinorAction() => false;
    public bool IsStaggering() => false;
    public bool IsKnockedBack() => false;
    public bool IsTeleporting() => false;
    public bool IsAttached() => false;
    public bool IsRiding() => false;
    public bool IsDebugFlying() => false;
    public bool IsEncumbered() => false;
}

/// <summary>A character that carries items; the right hand holds the current weapon or tool.</summary>
public class Humanoid : Character
{
    internal ItemDrop.ItemData _rightItem;
    internal readonly System.Collections.Generic.List<ItemDrop.ItemData> _inventory = new System.Collections.Generic.List<ItemDrop.ItemData>();

    public ItemDrop.ItemData GetCurrentWeapon() => _rightItem;
}
