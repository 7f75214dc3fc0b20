// Stand-in for the game's Player class: the local player's input loop. Each Update, in the
// game's order: hover (what the crosshair is on), placement in place mode (UpdatePlacementGhost,
// place/remove), SetControls(...) with what ZInput holds (jump -> Jump(false)), PlayerAttackInput(dt)
// after m_attack/m_secondaryAttack are set, and Interact(hovered, hold, alt) on a Use press.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The player character, driven by ZInput and the camera's aim.</summary>
public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace }

    public static Player m_localPlayer;
    public float m_maxInteractDistance = 5f;
    public float m_maxPlaceDistance = 5f;
    /// <summary>Degrees the wheel turns the ghost per step.</summary>
    public float m_rotationStep = 22.5f;

    private GameObject m_placementGhost;
    private int m_manualSnapPoint = -1;
    private List<Transform> m_tempSnapPoints1 = new List<Transform>();
    private List<Transform> m_tempSnapPoints2 = new List<Transform>();
    private bool m_altPlace;
    private PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    private int m_interactMask;
    private int m_placeRayMask;
    private int m_placeRotation;
    private GameObject m_hovering;
    private PieceTable m_buildPieces;

    private GameObject _ghostSource;
    private static readonly RaycastHit[] _rays = new RaycastHit[64];
    private static readonly Collider[] _near = new Collider[64];

    internal int ManualSnapPoint { get => m_manualSnapPoint; set => m_manualSnapPoint = value; }
    internal GameObject PlacementGhost => m_placementGhost;
    internal PlacementStatus Status => m_placementStatus;
    internal PieceTable BuildPieces { get => m_buildPieces; set { m_buildPieces = value; m_manualSnapPoint = -1; } }

    private void Awake()
    {
        m_interactMask = LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default", "static_solid", "Default_small",
            "character", "character_net", "terrain", "vehicle");
        m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
        if (m_localPlayer == null) m_localPlayer = this;
    }

    private void OnDestroy()
    {
        if (m_placementGhost != null) Destroy(m_placementGhost);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    private void Update()
    {
        if (this != m_localPlayer) return;
        float dt = Time.deltaTime;
        if (m_eye != null) m_eye.rotation = Quaternion.LookRotation(_lookDir);
        bool take = TakeInput();
        UpdateHover();
        UpdatePlacement(take);
        bool place = InPlaceMode();
        // In place mode the attack buttons place and remove pieces instead of attacking.
        bool attack = take && !place && ZInput.GetButtonDown("Attack"), attackHold = take && !place && ZInput.GetButton("Attack");
        bool secondary = take && !place && ZInput.GetButtonDown("SecondaryAttack"), secondaryHold = take && !place && ZInput.GetButton("SecondaryAttack");
        bool block = take && ZInput.GetButtonDown("Block"), blockHold = take && ZInput.GetButton("Block");
        SetControls(take ? ZInput.s_move : Vector3.zero, attack, attackHold, secondary, secondaryHold, block, blockHold,
            take && (ZInput.GetButtonDown("Jump") || ZInput.GetButtonDown("JoyJump")),
            take && (ZInput.GetButtonDown("Crouch") || ZInput.GetButtonDown("JoyCrouch")),
            take && ZInput.GetButton("Run"), take && ZInput.GetButtonDown("AutoRun"), take && ZInput.GetButtonDown("Dodge"));
        PlayerAttackInput(dt);
        // Place mode keeps the Use key from reaching what is hovered.
        if (take && !place && m_hovering != null && (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse")))
            Interact(m_hovering, false, ZInput.GetButton("AltPlace"));
    }

    /// <summary>Whether the player's own input counts now: alive, and no window has the keyboard.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput()
    {
        bool chat = Chat.instance != null && Chat.instance.HasFocus();
        return !IsDead() && !chat && !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible()
               && !InventoryGui.IsVisible() && !StoreGui.IsVisible() && !Minimap.IsOpen();
    }

    /// <summary>Takes this update's controls: walk direction turned by the look yaw, run, crouch
    /// toggle, attack flags; a jump press jumps.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        Vector3 flat = new Vector3(_lookDir.x, 0f, _lookDir.z);
        Quaternion yaw = flat.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(flat.normalized) : Quaternion.identity;
        MoveDir = yaw * Vector3.ClampMagnitude(new Vector3(movedir.x, 0f, movedir.z), 1f);
        Run = run;
        AttackInput = attack;
        SecondaryAttackInput = secondaryAttack;
        if (crouch) _crouching = !_crouching;
        if (jump) Jump(false);
        if (dodge && IsOnGround() && HaveStamina(10f)) { UseStamina(10f); _dodgeEnd = Time.time + 0.7f; }
    }

    /// <summary>Starts the equipped weapon's attack on an attack press: stamina, then the hit on
    /// what the crosshair is on within reach (damage to a Destructible, the terrain tool's effect on the ground).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlayerAttackInput(float dt)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (InPlaceMode() || weapon == null || InAttack() || !CanMove()) return;
        Attack attack = AttackInput && weapon.HavePrimaryAttack() ? weapon.m_shared.m_attack
            : SecondaryAttackInput && weapon.HaveSecondaryAttack() ? weapon.m_shared.m_secondaryAttack : null;
        if (attack == null) return;
        if (!HaveStamina(attack.m_attackStamina)) { if (Hud.instance != null) Hud.instance.StaminaBarEmptyFlash(); return; }
        UseStamina(attack.m_attackStamina);
        _attackEnd = Time.time + 0.6f;
        if (!AimHit(Character.SolidMask, out RaycastHit hit) || Vector3.Distance(GetEyePoint(), hit.point) > attack.m_attackRange + 1f) return;
        Destructible target = hit.collider.GetComponentInParent<Destructible>();
        if (target != null) target.Damage(new HitData { m_point = hit.point, m_dir = GameCamera.instance.transform.forward, m_attacker = this,
            m_toolTier = weapon.m_shared.m_toolTier, m_damage = weapon.m_shared.m_damages });
        else if (hit.collider.GetComponent<Heightmap>() != null)
            Attack.SpawnOnHitTerrain(hit.point, weapon.m_shared.m_spawnOnHitTerrain, this, 1f, weapon, null, false);
    }

    /// <summary>Uses what is hovered: its Interactable (in it or a parent) gets the call.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || InAttack() || InDodge()) return;
        Interactable target = go.GetComponentInParent<Interactable>();
        if (target != null) target.Interact(this, hold, alt);
    }

    /// <summary>The nearest hit of the camera's forward ray, the player's own colliders excluded.</summary>
    private bool AimHit(int mask, out RaycastHit nearest)
    {
        nearest = default;
        if (GameCamera.instance == null) return false;
        Transform camera = GameCamera.instance.transform;
        int count = Physics.RaycastNonAlloc(camera.position, camera.forward, _rays, 50f, mask, QueryTriggerInteraction.Ignore);
        bool found = false;
        for (int i = 0; i < count && i < _rays.Length; i++)
        {
            Collider c = _rays[i].collider;
            if (c == null || Own(c) || (m_placementGhost != null && c.transform.IsChildOf(m_placementGhost.transform))) continue;
            if (!found || _rays[i].distance < nearest.distance) { nearest = _rays[i]; found = true; }
        }
        return found;
    }

    /// <summary>What the crosshair is on within interact reach (measured from the eye).</summary>
    private void UpdateHover()
    {
        m_hovering = AimHit(m_interactMask, out RaycastHit hit) && Vector3.Distance(GetEyePoint(), hit.point) < m_maxInteractDistance
            ? hit.collider.gameObject : null;
    }

    /// <summary>Place mode: the wheel turns the ghost, the ghost follows the aim, attack places
    /// a copy of the piece where the ghost stands, secondary attack removes the hovered piece and drops its refund.</summary>
    private void UpdatePlacement(bool take)
    {
        if (!InPlaceMode())
        {
            if (m_placementGhost != null) { Destroy(m_placementGhost); m_placementGhost = null; _ghostSource = null; }
            return;
        }
        if (take)
        {
            float wheel = ZInput.GetMouseScrollWheel();
            if (wheel != 0f) m_placeRotation += wheel > 0f ? 1 : -1;
            m_altPlace = ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace");
        }
        UpdatePlacementGhost(false);
        if (!take) return;
        if (ZInput.GetButtonDown("Attack") && m_placementStatus == PlacementStatus.Valid && m_placementGhost != null && m_placementGhost.activeSelf)
            Instantiate(_ghostSource, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        else if (ZInput.GetButtonDown("SecondaryAttack") && AimHit(m_placeRayMask, out RaycastHit hit)
                 && Vector3.Distance(GetEyePoint(), hit.point) < m_maxPlaceDistance)
        {
            Piece piece = hit.collider.GetComponentInParent<Piece>();
            if (piece != null && piece.m_canBeRemoved && PrivateArea.CheckAccess(piece.transform.position, 0f, true, false))
            {
                DropResources(piece);
                if (ZNetScene.instance != null && piece.GetComponent<ZNetView>() != null) ZNetScene.instance.Destroy(piece.gameObject);
                else Destroy(piece.gameObject);
            }
        }
    }

    /// <summary>Removing a piece gives back the recoverable lines of its cost, dropped where it stood.</summary>
    private static void DropResources(Piece piece)
    {
        foreach (Piece.Requirement line in piece.m_resources)
            if (line != null && line.m_resItem != null && line.m_recover && line.m_amount > 0)
                Instantiate(line.m_resItem.gameObject, piece.transform.position + Vector3.up * 0.5f, Quaternion.identity)
                    .GetComponent<ItemDrop>().m_itemData.m_stack = line.m_amount;
    }

    /// <summary>Moves the ghost of the selected piece to the aimed point, turned by the wheel,
    /// onto the chosen snap point (or the nearest free one of a nearby piece), then judges it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece selected = GetSelectedPiece();
        if (selected == null || _ghostSource != selected.gameObject)
        {
            if (m_placementGhost != null) Destroy(m_placementGhost);
            m_placementGhost = null;
            _ghostSource = null;
            m_tempSnapPoints1.Clear();
            if (selected == null) { m_placementStatus = PlacementStatus.Invalid; return; }
            m_placementGhost = MakeGhost(selected.gameObject);
            _ghostSource = selected.gameObject;
        }
        Piece piece = m_placementGhost.GetComponent<Piece>();
        if (!AimHit(m_placeRayMask, out RaycastHit hit)
            || Vector3.Distance(GetEyePoint(), hit.point) > m_maxPlaceDistance + piece.m_extraPlacementDistance)
        {
            m_placementGhost.SetActive(false);
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }
        m_placementGhost.SetActive(true);
        Transform ghost = m_placementGhost.transform;
        ghost.rotation = Quaternion.Euler(0f, m_placeRotation * m_rotationStep, 0f);
        ghost.position = hit.point;
        m_tempSnapPoints1.Clear();
        piece.GetSnapPoints(m_tempSnapPoints1);
        if (m_manualSnapPoint >= 0 && m_manualSnapPoint < m_tempSnapPoints1.Count)
            ghost.position += hit.point - m_tempSnapPoints1[m_manualSnapPoint].position;
        else if (!m_altPlace && FindSnap(hit.point, out Vector3 offset))
            ghost.position += offset;

        m_placementStatus = Location.IsInsideNoBuildLocation(ghost.position) ? PlacementStatus.NoBuildZone
            : !PrivateArea.CheckAccess(ghost.position, 0f, flashGuardStone, false) ? PlacementStatus.PrivateZone
            : PlacementStatus.Valid;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    /// <summary>The shift that brings one of the ghost's snap points onto the nearest snap point
    /// of a placed piece, when they are within half a metre.</summary>
    private bool FindSnap(Vector3 around, out Vector3 offset)
    {
        offset = Vector3.zero;
        float best = 0.5f;
        int count = Physics.OverlapSphereNonAlloc(around, 3f, _near, LayerMask.GetMask("piece", "piece_nonsolid"), QueryTriggerInteraction.Ignore);
        var seen = new HashSet<Piece>();
        for (int i = 0; i < count && i < _near.Length; i++)
        {
            Piece other = _near[i] != null ? _near[i].GetComponentInParent<Piece>() : null;
            if (other == null || !seen.Add(other) || other.transform.IsChildOf(m_placementGhost.transform)) continue;
            m_tempSnapPoints2.Clear();
            other.GetSnapPoints(m_tempSnapPoints2);
            foreach (Transform mine in m_tempSnapPoints1)
                foreach (Transform theirs in m_tempSnapPoints2)
                {
                    float d = Vector3.Distance(mine.position, theirs.position);
                    if (d < best) { best = d; offset = theirs.position - mine.position; }
                }
        }
        return best < 0.5f;
    }

    /// <summary>A copy of the piece that never goes live (no ZDO) and that no query finds.</summary>
    private static GameObject MakeGhost(GameObject prefab)
    {
        ZNetView.m_forceDisableInit = true;
        GameObject ghost;
        try { ghost = Instantiate(prefab); }
        finally { ZNetView.m_forceDisableInit = false; }
        ghost.name = prefab.name;
        int layer = LayerMask.NameToLayer("ghost");
        foreach (Transform t in ghost.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
        return ghost;
    }

    /// <summary>Shows the ghost as placeable or not (kept as the ghost's state; nothing is drawn).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetPlacementGhostValid(bool valid) => _ghostValid = valid;
    internal bool _ghostValid;

    public bool InPlaceMode() => m_buildPieces != null;
    internal Piece GetSelectedPiece() => m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;
    public GameObject GetHoverObject() => m_hovering;
    public bool InBed() => false;
    public bool InCutscene() => false;
}
