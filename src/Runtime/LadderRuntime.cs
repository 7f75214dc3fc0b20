/*
 * Runs one local player's ladder climb as a small state machine (Off, Mounting, Climbing,
 * Exiting). Use, or a Use press while in build place mode, validates the ladder run, plans a mount
 * route through the clearance probe and commits, capturing every section's transform so later
 * ticks can tell whether the ladder moved. Each physics tick Drive rechecks ownership, the ladder
 * revision and those captured transforms. It then either walks the mount or exit route waypoint by
 * waypoint or advances along the climbing lane from input, gait and stamina, writing the body's
 * velocity itself. Exits are planned as short lifted routes to a supported landing over the top,
 * beside or below the run, and departures go through Release, which settles or discards the
 * pending stamina and skill step, restores gravity, hands the body back and clears the captured
 * state. An optional presenter receives one frame of motion evidence per tick and is dropped on
 * any exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using UnityEngine;
using RenroNor.ConcernedLadders.Domain;
using RenroNor.ConcernedLadders.Domain.Doors;
using RenroNor.ConcernedLadders.Runtime.Animation;
using RenroNor.Ladders;

namespace RenroNor.ConcernedLadders.Runtime
{
    /// <summary>
    /// Owns one Ladder Climbing traversal from mount to release.
    /// The runtime retains and revalidates its accepted geometry while a
    /// climb owns the body.
    /// </summary>
    internal sealed class LadderRuntime : IDisposable
    {
        private readonly Action<string> _log;
        private readonly LadderMotor _motor = new LadderMotor();
        private readonly LadderWalkPose _pose;
        private readonly LadderSkill _skill;
        /// <summary>
        /// Holds at most one planned step between ticks; SettlePending charges its stamina and
        /// grants its skill gain on the next tick, and any path that cannot prove the body followed
        /// the step discards it instead.
        /// </summary>
        private readonly ClimbLedger _ledger = new ClimbLedger();
        /// <summary>
        /// Sections of the accepted run, filled by LadderSegment.TryRun; CaptureSegments fills
        /// _positions, _rotations, _spanBottoms and _spanTops at the same indices, and Drive and
        /// RefreshRun compare live transforms against those lists.
        /// </summary>
        private readonly List<LadderSegment> _segments = new List<LadderSegment>();
        private readonly List<Vector3> _positions = new List<Vector3>();
        private readonly List<Quaternion> _rotations = new List<Quaternion>();
        private readonly List<float> _spanBottoms = new List<float>();
        private readonly List<float> _spanTops = new List<float>();
        /// <summary>
        /// Scratch list for the hover lookup in InReach; it is cleared right after each lookup
        /// because only the run geometry is cached.
        /// </summary>
        private readonly List<LadderSegment> _hoverParts = new List<LadderSegment>();
        private LadderSegment _hoverSegment;
        /// <summary>
        /// Together with _hoverSegment and _hoverTime this keys the cached hover run; InReach
        /// recomputes when the segment or revision differs or the cache is older than half a
        /// second.
        /// </summary>
        private int _hoverRevision = -1;
        /// <summary>
        /// Stamina multiplier captured when a step is planned, so SettlePending charges the step at
        /// the scale in force when it was planned rather than the one current at settlement.
        /// </summary>
        private float _plannedScale = 1f;
        private LadderGeometry _hoverRun;
        private bool _hoverValid;
        private float _hoverTime;
        private Player _player;
        /// <summary>
        /// The player whose session currently owns skill-gain grants; a change of local player
        /// discards the previous session's pending grants.
        /// </summary>
        private Player _sessionOwner;
        private Rigidbody _body;
        private ZNetView _view;
        private LadderClearance _clearance;
        /// <summary>
        /// Geometry of the run being climbed; RefreshRun replaces it when the ladder is rebuilt
        /// under the climber.
        /// </summary>
        private LadderGeometry _run;
        /// <summary>
        /// The LadderSegment.Revision last accepted; a different live revision makes Drive call
        /// RefreshRun.
        /// </summary>
        private int _runRevision = -1;
        private Mode _mode;
        private LadderFace _face;
        /// <summary>
        /// Keys for the cached _profiles: BuildProfiles runs again whenever the geometry revision
        /// or the climb session no longer matches these.
        /// </summary>
        private int _profilesRevision = -1;
        private int _profilesSession = -1;
        /// <summary>
        /// Horizontal depth of the climbing lane, chosen per face by ClimbPolicy.LaneDepth in the
        /// mount plan.
        /// </summary>
        private float _laneDepth;
        /// <summary>
        /// Midpoint between the back and front face depths of the section mounted from.
        /// </summary>
        private float _plane;
        private float _pitch;
        private float _gripHeight;
        /// <summary>
        /// Lowest height the feet may descend to while hanging, from ClimbPolicy.LowestHang; Drive
        /// may raise its own lower bound above this when a floor is near the bottom.
        /// </summary>
        private float _hangLowest;
        private ClimbGait _gait;
        /// <summary>
        /// Waypoints of the current mount or exit transfer; _routeIndex is the first one not yet
        /// reached.
        /// </summary>
        private Vector3[] _route = Array.Empty<Vector3>();
        private int _routeIndex;
        /// <summary>
        /// Clamped height at which the current exit began; ReturnToLadder routes back to this
        /// height if the player steers back toward the ladder.
        /// </summary>
        private float _transferStartHeight;
        /// <summary>
        /// Vertical distance accumulated across consecutive Climbing samples, published to the
        /// presenter.
        /// </summary>
        private float _travel;
        private float _lastSampleY;
        private Mode _lastSampleMode;
        private bool _mountAirborne;
        /// <summary>
        /// With _exitIsBottom these select the exit kind; both false means a side exit. Each
        /// landing search sets them before calling PlanExitTo, which reads them.
        /// </summary>
        private bool _exitIsTop;
        private bool _exitIsBottom;
        private bool _mountFromTop;
        /// <summary>
        /// Set by BeginRoute: the route's start point, its leading rise and its total length, used
        /// for speed and presented progress.
        /// </summary>
        private Vector3 _routeStart;
        private float _routeRise;
        private float _routeLength;
        /// <summary>
        /// A one-shot end reason that EndReason returns in place of the one derived from the
        /// departure, then clears.
        /// </summary>
        private ClimbEnd _endHint;
        /// <summary>
        /// The body's useGravity before mounting; Release restores it only if Hold ever turned
        /// gravity off.
        /// </summary>
        private bool _gravityBefore;
        private bool _wrotePhysics;
        /// <summary>
        /// Remount delay set on every release and counted down in Update; mount admission and
        /// build-mode mounting are refused while it is above zero.
        /// </summary>
        private float _cooldown;
        private float _poseSpeed;
        /// <summary>
        /// Frame the mount was committed in, so the same Use press that mounted is not also read as
        /// a dismount request.
        /// </summary>
        private int _mountFrame = -1;
        /// <summary>
        /// Throttles TryExitTop while climbing: each attempt sets 0.2 s, and Update counts it down.
        /// </summary>
        private float _topPlanTimer;
        private float _lastControlledHeight;
        /// <summary>
        /// Target of the last Hold; distance between the body and this point measures how far
        /// something other than the climb moved the body.
        /// </summary>
        private Vector3 _lastControlledPosition;
        /// <summary>
        /// With _noticeCooldown this lets Notice show a repeated message at most once per two
        /// seconds.
        /// </summary>
        private string _lastNotice = string.Empty;
        private float _noticeCooldown;
        /// <summary>
        /// Seconds until the next check for a conflicting foreman motor; set to one second on mount
        /// and after each check.
        /// </summary>
        private float _compatibilityTimer;
        private bool _enabled = true;
        private bool _foremanConflict;
        private bool _hatchShut;
        private bool _cellarShut;
        /// <summary>
        /// Velocity last written by Hold; a drop subtracts what survives of it so only outside
        /// motion is kept.
        /// </summary>
        private Vector3 _commanded;
        private readonly DropTrigger _drop = new DropTrigger();
        /// <summary>
        /// Frame of the last jump, push or drop release, which SuppressInteract uses to keep that
        /// same press from also reaching an interactable.
        /// </summary>
        private int _departFrame = -1;
        /// <summary>
        /// Fixed buffer of 64 hits for the build-mode camera ray, reused to avoid per-frame
        /// allocation.
        /// </summary>
        private readonly UnityEngine.RaycastHit[] _buildHover = new UnityEngine.RaycastHit[64];
        /// <summary>
        /// Frame in which a climbing Use press asked for a dismount; interact is held back for that
        /// frame.
        /// </summary>
        private int _dismountUseFrame = -1;
        // The optional animation presentation; a failing presenter is dropped and climbing continues.
        private IClimbPresenter _presenter;
        /// <summary>
        /// Incremented on each commit; the presenter uses it to tell climbs apart and BuildProfiles
        /// is rerun for each new session.
        /// </summary>
        private int _session;
        private int _discontinuity;
        /// <summary>
        /// Reset to zero on commit and incremented each time RefreshRun adopts a changed run.
        /// </summary>
        private int _geometryRevision;
        private RungProfile[] _profiles;
        /// <summary>
        /// Sample counter, incremented once per published presentation frame.
        /// </summary>
        private long _sample;
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        /// <summary>
        /// Vertical tolerance in metres, used for route height comparisons and as headroom above
        /// the standing capsule in shut-door checks.
        /// </summary>
        private const float RouteTopMargin = 0.05f;
        /// <summary>
        /// Target durations of each transfer kind; RouteSpeed divides the route length by the
        /// matching one.
        /// </summary>
        private const float TopExitSeconds = 0.45f;
        private const float SideExitSeconds = 0.45f;
        private const float BottomStepSeconds = 0.45f;
        private const float TopEntrySeconds = 0.45f;
        private const float QuickSeconds = 0.45f;
        /// <summary>
        /// Speed cap in metres per second for transfers whose duration is at most QuickSeconds.
        /// </summary>
        private const float QuickRouteSpeed = 6f;
        /// <summary>
        /// Band below the run top inside which Drive and TryPlanMount plan a top exit or a clear
        /// descent point.
        /// </summary>
        private const float TopPlanBand = 1.3f;
        private const float TopEntryDrop = 1.3f;
        /// <summary>
        /// Band below the top in which an upward climb stops and holds when no top exit can be
        /// planned.
        /// </summary>
        private const float NoLandingStop = 1.3f;
        private const float TopEntrySightAbove = 0.2f;
        /// <summary>
        /// Vertical search window above and below a desired side or bottom landing point.
        /// </summary>
        private const float IntermediateAbove = 1.15f;
        private const float IntermediateBelow = 0.45f;
        /// <summary>
        /// Reused limit: the most a supported mount may rise above the feet, and how far below the
        /// run bottom a floor may lie to stop a descent.
        /// </summary>
        private const float TopSurfaceAbove = 0.75f;
        /// <summary>
        /// Distance between the body and the last controlled target beyond which Release treats the
        /// departure as external.
        /// </summary>
        private const float TakeoverDistance = 0.5f;
        /// <summary>
        /// Band below the top in which a blocked upward climb still tries a top exit and reports
        /// shut doors.
        /// </summary>
        private const float TopBlockedBand = 2.2f;
        private const string HatchClosedNotice = "$cl_msg_hatchclosed";
        private const string CellarClosedNotice = "$cl_msg_cellarclosed";

        /// <summary>
        /// The one installed runtime; Install refuses when another instance already holds it and
        /// Dispose clears it.
        /// </summary>
        internal static LadderRuntime Current { get; private set; }
        internal bool IsClimbing => _mode != Mode.Off;
        internal bool Ready => _motor.Ready;
        /// <summary>
        /// Disabling while a climb is active releases it as a controlled departure immediately.
        /// </summary>
        internal bool Enabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                if (!value && IsClimbing)
                {
                    Release(Departure.Controlled);
                }
            }
        }

        internal LadderRuntime(Action<string> log, LadderSkill skill)
        {
            // Both log and skill are required; null for either throws immediately.
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _skill = skill ?? throw new ArgumentNullException(nameof(skill));
            _pose = new LadderWalkPose(log);
        }

        internal void SetPresenter(IClimbPresenter presenter)
        {
            _presenter = presenter;
        }

        /// <summary>
        /// Fails without installing the motor when another runtime already holds Current; otherwise
        /// claims Current and returns whether the motor patch installed.
        /// </summary>
        internal bool Install(string harmonyId)
        {
            if (Current != null && !ReferenceEquals(Current, this))
            {
                _log("Ladder climbing unavailable: another Concerned Ladders runtime is already active.");
                return false;
            }
            Current = this;
            return _motor.Install(harmonyId, _log);
        }

        internal void Update(float deltaTime)
        {
            // Timers below tick down with the sanitised frame time and are floored at zero.
            float delta = LadderRules.FrameSeconds(deltaTime);
            _cooldown = Mathf.Max(0f, _cooldown - delta);
            _noticeCooldown = Mathf.Max(0f, _noticeCooldown - delta);
            _topPlanTimer = Mathf.Max(0f, _topPlanTimer - delta);
            Player owner = Player.m_localPlayer;
            // A change of local player, including to or from null, starts a new session before any
            // climbing logic runs.
            if (!ReferenceEquals(owner, _sessionOwner))
            {
                // A new local player starts a new session: pending grants and learned
                // confidence of the previous one are dropped.
                _ledger.Reset();
                _skill.Forget();
                _sessionOwner = owner;
            }
            // The presenter is updated every frame, climbing or not; a throw drops it without
            // affecting climbing.
            try { _presenter?.Update(delta); }
            catch (Exception exception) { PresenterFault(exception); }
            // While not climbing, the only work is the build-mode mount check.
            if (!IsClimbing)
            {
                TryBuildModeMount();
                return;
            }

            try
            {
                // Any loss of player identity, scene, enablement or network ownership, or the
                // player becoming busy, ends the climb as external.
                if (_player == null || Player.m_localPlayer != _player
                    || ZNetScene.instance == null || !Enabled
                    || _view == null || !_view.IsValid() || !_view.IsOwner()
                    || !Free(_player, true))
                {
                    Release(Departure.External);
                    return;
                }
                // The conflicting-motor check runs at most once per second while climbing and
                // releases as soon as it finds one.
                _compatibilityTimer -= delta;
                if (_compatibilityTimer <= 0f)
                {
                    _compatibilityTimer = 1f;
                    _foremanConflict = _motor.HasForemanMotor();
                    if (_foremanConflict)
                    {
                        Notice("$cl_msg_foreman");
                        Release(Departure.Controlled);
                        return;
                    }
                }

                // The drop trigger sees the held and pressed crouch state every frame so that
                // Controls can later take a drop only from a fresh press.
                bool inputAllowed = _motor.TakesInput(_player);
                bool gameplayFocus = GameplayFocus(_player);
                _drop.Observe(CrouchHeld(), gameplayFocus);
                _drop.Press(CrouchPressed(), gameplayFocus);
                ClimbAction action = ClimbControls.Resolve(
                    gameplayFocus, JumpPressed(), CrouchPressed(), UsePressed(), _player.InPlaceMode());
                // A Use while climbing becomes a dismount request unless ClimbControls decides
                // otherwise from whether this is the mount frame and whether the player hovers an
                // interactable.
                if (_mode == Mode.Climbing && action == ClimbAction.Use
                    && ClimbControls.UseAsksDismount(
                        Time.frameCount == _mountFrame, HoversInteractable(_player)))
                {
                    // Recorded before the attempt so SuppressInteract holds back this press even
                    // when the dismount fails.
                    _dismountUseFrame = Time.frameCount;
                    if (!TrySafeDismount())
                    {
                        // A failed dismount names a shut trapdoor or cellar door when the search
                        // found one; otherwise it reports no landing.
                        Notice(_hatchShut ? HatchClosedNotice
                             : _cellarShut ? CellarClosedNotice
                             : "$cl_msg_nolanding");
                    }
                }
                // During an exit the walk pose follows the route speed; otherwise it animates only
                // when no presenter owns the pose and the player takes input.
                _pose.Apply(_mode == Mode.Exiting
                    ? _poseSpeed
                    : _presenter == null && inputAllowed ? _poseSpeed : 0f);
            }
            catch (Exception exception)
            {
                Fault(exception);
            }
        }

        private static bool UsePressed()
        {
            // A Use press counts only when the radial menu is closed.
            return (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse")) && !Hud.InRadial();
        }

        private static bool JumpPressed()
        {
            return ZInput.GetButtonDown("Jump") || ZInput.GetButtonDown("JoyJump");
        }

        /// <summary>
        /// Build place mode keeps the use key from reaching the ladder's own interaction, so
        /// <see cref="Use"/> is reached from here on a Use press while that mode is active.
        /// </summary>
        private void TryBuildModeMount()
        {
            // Every precondition returns quietly; only an exception goes to Fault.
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null || !player.InPlaceMode() || _cooldown > 0f || !_motor.Ready)
                {
                    return;
                }
                // A jump on the same frame as the Use press cancels the mount attempt.
                if (!UsePressed() || JumpPressed())
                {
                    return;
                }
                if (!GameplayFocus(player) || GameCamera.instance == null)
                {
                    return;
                }
                // A mask of -1 is the motor's signal that no interact mask is available.
                int mask = _motor.InteractMask(player);
                if (mask == -1)
                {
                    return;
                }
                // Take the camera's nearest hit, ignoring the player's own body.
                Transform camera = GameCamera.instance.transform;
                int hits = Physics.RaycastNonAlloc(
                    camera.position, camera.forward, _buildHover, 50f, mask);
                // When the buffer fills, further hits may have been dropped, so the nearest hit
                // cannot be trusted and nothing is mounted.
                if (hits >= _buildHover.Length)
                {
                    return;
                }
                float nearest = float.MaxValue;
                UnityEngine.RaycastHit? chosen = null;
                // Raycast results come back in no particular order, so the nearest hit is found by
                // scanning all of them.
                for (int index = 0; index < hits && index < _buildHover.Length; index++)
                {
                    UnityEngine.RaycastHit hit = _buildHover[index];
                    if (hit.collider == null)
                    {
                        continue;
                    }
                    UnityEngine.Rigidbody attached = hit.collider.attachedRigidbody;
                    if (attached != null && attached.gameObject == player.gameObject)
                    {
                        continue;
                    }
                    if (hit.distance < nearest)
                    {
                        nearest = hit.distance;
                        chosen = hit;
                    }
                }
                if (!chosen.HasValue)
                {
                    return;
                }
                LadderSegment segment = chosen.Value.collider.GetComponentInParent<LadderSegment>();
                // The chosen hit must belong to a ladder section and lie within the player's
                // interact distance measured from the eye point.
                if (segment == null
                    || Vector3.Distance(player.GetEyePoint(), chosen.Value.point) >= player.m_maxInteractDistance)
                {
                    return;
                }
                Use(segment);
            }
            catch (Exception exception)
            {
                Fault(exception);
            }
        }

        private static bool CrouchPressed()
        {
            return ZInput.GetButtonDown("Crouch") || ZInput.GetButtonDown("JoyCrouch");
        }

        private static bool CrouchHeld()
        {
            return ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch");
        }

        /// <summary>
        /// Takes the player's jump and crouch for this control tick while climbing and turns them
        /// into a jump off or a drop off the ladder.
        /// </summary>
        internal void Controls(Player player, Vector3 movedir, ref bool jump, ref bool crouch)
        {
            // Only the climbing player's controls are taken; everyone else's pass through
            // unchanged.
            if (!IsClimbing || _player == null || !ReferenceEquals(player, _player))
            {
                return;
            }
            try
            {
                bool gameplayFocus = GameplayFocus(player);
                // Without gameplay focus the drop trigger still tracks the held crouch, and no
                // drop can be taken.
                if (!gameplayFocus)
                {
                    _drop.Observe(CrouchHeld(), false);
                }
                bool drop = gameplayFocus && _drop.Take(crouch);
                ClimbAction action = ClimbControls.Resolve(gameplayFocus, jump, drop, false, false);
                // Jump and crouch are cleared for the climber so the normal controller sees
                // neither during a climb.
                jump = false;
                crouch = false;
                if (action == ClimbAction.Jump)
                {
                    JumpOff(player, CameraRelative(player, movedir));
                }
                else if (action == ClimbAction.Drop)
                {
                    DropOff(player);
                }
            }
            catch (Exception exception)
            {
                Fault(exception);
            }
        }

        private static Vector3 CameraRelative(Player player, Vector3 movedir)
        {
            // Maps the local move (x strafe, z forward) onto the flattened look direction; with
            // the look along +z, a move of (1,0,0) maps to (1,0,0). Non-finite input or a
            // near-vertical look yields zero.
            Vector3 look = player.GetLookDir();
            look.y = 0f;
            if (!LadderSegment.Finite(movedir) || !LadderSegment.Finite(look) || look.sqrMagnitude < 1e-06f)
            {
                return Vector3.zero;
            }
            look.Normalize();
            return movedir.z * look + movedir.x * Vector3.Cross(Vector3.up, look);
        }

        private bool GameplayFocus(Player player)
        {
            // Focus requires the motor to accept input and no inventory, radial menu or piece
            // selection to be open.
            return _motor.TakesInput(player) && !InventoryGui.IsVisible() && !Hud.InRadial()
                && !Hud.IsPieceSelectionVisible();
        }

        /// <summary>
        /// True when this frame's interact must not reach the hovered object: the press that just
        /// departed, a press that asked for a dismount, or a jump or armed drop while climbing.
        /// </summary>
        internal bool SuppressInteract()
        {
            // The open-door flag is true while any trapdoor or cellar door exists, letting
            // ClimbControls decide whether this frame's interact press is held back.
            if (ClimbControls.HoldsBackInteract(
                    Time.frameCount, _departFrame, _dismountUseFrame,
                    TrapdoorLid.Any || CellarLeaves.Any))
            {
                return true;
            }
            if (!IsClimbing || _player == null || !GameplayFocus(_player))
            {
                return false;
            }
            // While climbing with focus, a jump press is held back, and so is a crouch press only
            // when the drop trigger is armed or has a drop pending.
            return JumpPressed() || (CrouchPressed() && (_drop.Armed || _drop.Pending));
        }

        private static bool HoversInteractable(Player player)
        {
            GameObject hover = player.GetHoverObject();
            return hover != null && hover.GetComponentInParent<Interactable>() != null;
        }

        internal bool InReach(LadderSegment segment)
        {
            try
            {
                // Answers whether the local player is close enough to mount; any exception answers
                // false.
                Player player = Player.m_localPlayer;
                if (player == null || segment == null)
                {
                    return false;
                }
                // The run lookup is cached per hovered segment and refreshed on a new segment, a
                // ladder revision change, or after half a second.
                if (!ReferenceEquals(segment, _hoverSegment)
                    || _hoverRevision != LadderSegment.Revision
                    || Time.time - _hoverTime > 0.5f)
                {
                    _hoverSegment = segment;
                    _hoverRevision = LadderSegment.Revision;
                    _hoverTime = Time.time;
                    _hoverValid = LadderSegment.TryRun(segment, _hoverParts, out _hoverRun);
                    _hoverParts.Clear();
                }
                CapsuleCollider collider = player.GetCollider();
                if (!_hoverValid || collider == null)
                {
                    return false;
                }
                // Capsule height in world units, including the absolute vertical scale of the
                // collider's transform.
                float height = collider.height * Mathf.Abs(collider.transform.lossyScale.y);
                // Standing on the ladder itself does not count as supported footing for reach.
                return ClimbPolicy.InReach(Reach(_hoverRun, segment, player.transform.position,
                    height, player.IsOnGround() && !StandsOnLadder(player)));
            }
            catch
            {
                return false;
            }
        }

        private static float Reach(in LadderGeometry geometry, LadderSegment segment,
            Vector3 feet, float capsuleHeight, bool supported)
        {
            // Reach is measured from both the feet and a chest point at ChestFraction of the
            // capsule height, against the face midpoint and half the rung pitch.
            Vector3 thoracic = feet + Vector3.up * (capsuleHeight * ClimbPolicy.ChestFraction);
            float plane = (segment.BackFaceDepth + segment.FrontFaceDepth) * 0.5f;
            return ClimbPolicy.MountReach(geometry, LadderSegment.Point(feet),
                LadderSegment.Point(thoracic), plane, segment.RungPitch * 0.5f, supported);
        }

        internal bool Use(LadderSegment segment)
        {
            try
            {
                // Returns whether the interaction was handled: false only with no local player or
                // scene, or when the player does not take input; each refusal returns true after
                // its notice.
                Player player = Player.m_localPlayer;
                if (player == null || ZNetScene.instance == null)
                {
                    return false;
                }
                if (!_motor.Ready)
                {
                    Notice("$cl_msg_startup");
                    return true;
                }
                if (!Enabled)
                {
                    Notice("$cl_msg_disabled");
                    return true;
                }
                if (!_motor.TakesInput(player))
                {
                    return false;
                }
                if (IsClimbing)
                {
                    // While already climbing, Use asks for a safe dismount unless this is the
                    // mount frame or a jump is pressed; the press is consumed either way.
                    if (Time.frameCount != _mountFrame && !JumpPressed() && !TrySafeDismount())
                    {
                        Notice(_hatchShut ? HatchClosedNotice
                             : _cellarShut ? CellarClosedNotice
                             : "$cl_msg_nolanding");
                    }
                    return true;
                }
                // A jump pressed with Use mounts nothing but still consumes the press.
                if (JumpPressed())
                {
                    return true;
                }
                _foremanConflict = _motor.HasForemanMotor();
                if (_foremanConflict)
                {
                    Notice("$cl_msg_foreman");
                    return true;
                }

                Rigidbody body = player.GetComponent<Rigidbody>();
                ZNetView view = player.GetComponent<ZNetView>();
                CapsuleCollider collider = player.GetCollider();
                // The body must be non-kinematic and network-owned, and ClimbPolicy.MayAdmit also
                // weighs whether the player is free and the remount cooldown.
                if (body == null || body.isKinematic || view == null || !view.IsValid()
                    || collider == null
                    || !ClimbPolicy.MayAdmit(
                        view.IsOwner(), Free(player), false, _cooldown))
                {
                    Notice("$cl_msg_unavailable");
                    return true;
                }
                // TryRun fills _segments with the run's sections; the list stays filled only if
                // the mount commits.
                if (!LadderSegment.TryRun(segment, _segments, out LadderGeometry accepted))
                {
                    Notice("$cl_msg_invalidrun");
                    return true;
                }

                // A fresh clearance probe is built per mount attempt from the player's collider
                // and current position and told which sections belong to the run.
                LadderClearance clearance = new LadderClearance(player, collider, body.position);
                clearance.SetRun(_segments);
                if (!TryPlanMount(player, body, clearance, accepted, segment, out Plan plan,
                    out ClimbRefusal refusal, out string detail))
                {
                    Refuse(refusal, clearance);
                    _log("Ladder mount refused: " + refusal + " (" + detail + ").");
                    // On refusal the sections are cleared so no stale run survives without a
                    // climb.
                    _segments.Clear();
                    return true;
                }
                Commit(player, body, view, clearance, accepted, segment, plan);
                return true;
            }
            catch (Exception exception)
            {
                Fault(exception);
                return true;
            }
        }

        private bool TryPlanMount(Player player, Rigidbody body, LadderClearance clearance,
            in LadderGeometry run, LadderSegment segment, out Plan plan, out ClimbRefusal refusal,
            out string detail)
        {
            // Plans the mount: reach test, face choice, standing height, line of sight to the
            // grip, then a clear route; the first face with a route wins, otherwise the first
            // concrete refusal is kept.
            plan = default;
            refusal = ClimbRefusal.None;
            Vector3 feet = body.position;
            // Standing on a ladder section does not count as footing; a small floor below the
            // feet does.
            bool supported = player.IsOnGround() && !StandsOnLadder(player)
                && clearance.TryFloorBelow(body.position, 0.35f, out _);
            float reach = Reach(run, segment, feet, clearance.Height, supported);
            float gripHeight = clearance.Height * ClimbPolicy.GripFraction;
            float rung = segment.RungPitch * 0.5f;
            // Lowest hang height, derived from the run bottom, half the rung pitch and the grip
            // height at GripFraction of the capsule.
            float hang = ClimbPolicy.LowestHang(run.Bottom.Y, rung, gripHeight);
            LadderFace face = ClimbPolicy.FaceOf(
                run.ReachFrom(LadderSegment.Point(feet)),
                segment.BackFaceDepth, segment.FrontFaceDepth);
            // The detail string only feeds the refusal log line.
            detail = "reach=" + reach.ToString("0.00", Invariant)
                + " supported=" + supported
                + " vy=" + body.linearVelocity.y.ToString("0.00", Invariant)
                + " face=" + face
                + " height=" + (feet.y - run.Bottom.Y).ToString("0.00", Invariant);
            if (!ClimbPolicy.InReach(reach))
            {
                refusal = ClimbRefusal.OutOfReach;
                return false;
            }
            // A supported player with feet at or above the run top minus TopEntryBelow is entering
            // from the top.
            bool topEntry = supported && feet.y >= run.Top.Y - ClimbPolicy.TopEntryBelow;
            // A top entry may try the opposite face when the nearest one has no route.
            LadderFace[] faces = topEntry
                ? new[] { face, Opposite(face) }
                : new[] { face };
            Vector3 source = feet + Vector3.up * (clearance.Height * ClimbPolicy.ChestFraction);
            ClimbRefusal keptRefusal = ClimbRefusal.None;
            foreach (LadderFace candidateFace in faces)
            {
                // The blocker record is cleared per face so a refusal reports what blocked this
                // face.
                clearance.ClearBlocker();
                float lane = ClimbPolicy.LaneDepth(candidateFace, clearance.Radius,
                    segment.BackFaceDepth, segment.FrontFaceDepth);
                // Supported feet clamp into the climbable span; for example, feet at 10, hang at
                // 11 and top at 15 give 11, which is more than TopSurfaceAbove above the feet and
                // refuses as out of reach.
                float standing = supported ? Mathf.Clamp(feet.y, hang, run.Top.Y)
                    : ClimbPolicy.GrabHeight(feet.y, hang, run.Top.Y);
                // The descent target below a top entry: 1.3 under the top but not below the hang
                // limit, so a top at 15 and a hang at 11 give 13.7.
                float topMinimum = Mathf.Max(hang, run.Top.Y - TopPlanBand);
                Vector3 standingLane = LanePoint(run, lane, standing);
                if (supported)
                {
                    if (standing - feet.y > TopSurfaceAbove)
                    {
                        keptRefusal = Keep(keptRefusal, ClimbRefusal.OutOfReach);
                        continue;
                    }
                    // A floor within half a metre below a point 0.3 above the lane raises the
                    // standing point onto it, unless that floor is above the run top.
                    if (clearance.TryFloorBelow(standingLane + Vector3.up * 0.3f, 0.5f,
                            out float landing) && landing > standingLane.y)
                    {
                        if (landing <= run.Top.Y)
                        {
                            standingLane.y = landing;
                        }
                    }
                }
                else
                {
                    // Airborne and swimming catches are limited by the horizontal and vertical gap
                    // to the lane, with separate swimming and air rules.
                    float horizontal = new Vector2(standingLane.x - feet.x,
                        standingLane.z - feet.z).magnitude;
                    if (!(player.IsSwimming()
                            ? ClimbPolicy.SwimAlignmentAllowed(horizontal, standing - feet.y)
                            : ClimbPolicy.AirAlignmentAllowed(horizontal, standing - feet.y)))
                    {
                        keptRefusal = Keep(keptRefusal, ClimbRefusal.OutOfReach);
                        continue;
                    }
                }
                // The shut-door check spans from the lowest point the entry could reach up to the
                // higher of the feet and the lane plus 0.3, a full capsule height and the margin.
                if (topEntry && TrapdoorLid.Any && TrapdoorLid.RouteShut(
                        standingLane, clearance.Radius, Mathf.Min(topMinimum, standingLane.y),
                        Mathf.Max(feet.y, standingLane.y) + 0.3f + clearance.Height + RouteTopMargin))
                {
                    // A shut trapdoor across the route gets its own named refusal.
                    keptRefusal = ClimbRefusal.HatchClosed;
                }
                else if (topEntry && CellarLeaves.Any && CellarLeaves.RouteShut(
                        standingLane, clearance.Radius, Mathf.Min(topMinimum, standingLane.y),
                        Mathf.Max(feet.y, standingLane.y) + 0.3f + clearance.Height + RouteTopMargin))
                {
                    keptRefusal = ClimbRefusal.CellarClosed;
                }
                else
                {
                    // Over a cellar panel the grab height may need to clear the panel top, so its
                    // height is taken into account for top entries.
                    float panel = topEntry && CellarLeaves.Any
                        ? CellarLeaves.OverPanel(standingLane, feet)
                        : float.NegativeInfinity;
                    // A top entry sights a point just above the top; other mounts sight the chest
                    // height kept at least half a rung inside each end of the run.
                    float grabHeight = topEntry
                        ? Mathf.Max(run.Top.Y + TopEntrySightAbove, panel)
                        : Mathf.Clamp(source.y, run.Bottom.Y + rung, run.Top.Y - rung);
                    // The grab point lies on the face midpoint plane, not on the climbing lane.
                    Vector3 grab = LanePoint(run, (segment.BackFaceDepth + segment.FrontFaceDepth) * 0.5f, grabHeight);
                    // The approach from the chest to the grip point must be clear.
                    if (!clearance.HasLineOfSight(source, grab))
                    {
                        keptRefusal = Keep(keptRefusal, FromBlocker(clearance.LastBlocker));
                        continue;
                    }
                    // A top entry also needs standing room on the lane one metre below the top, or
                    // at the bottom for shorter runs.
                    if (topEntry && !clearance.HasRoom(LanePoint(run, lane,
                        Mathf.Max(run.Bottom.Y, run.Top.Y - 1f))))
                    {
                        keptRefusal = Keep(keptRefusal, FromBlocker(clearance.LastBlocker));
                        continue;
                    }
                    // A lane-depth point shifted sideways to the feet's lateral offset, used as an
                    // intermediate waypoint for transverse routes.
                    Vector3 sideStanding = DepthFirst(run, lane, feet, standingLane);
                    Vector3[] route = null;
                    if (supported)
                    {
                        // Lift heights come from the cellar rules when a panel is in the way,
                        // otherwise the hatch lift and comfort lift are tried in that order.
                        float[] lifts = CellarLadder.TryPanelLift(
                                Mathf.Max(feet.y, standingLane.y), panel, out float panelTop)
                            ? CellarLadder.Lifts(panelTop)
                            : new[] { HatchLadder.Lift, HatchLadder.ComfortLift };
                        foreach (float rise in lifts)
                        {
                            // Each lift gives a rail route (up, across, down onto the lane) and a
                            // transverse route that first moves sideways at the lifted height.
                            float top = Mathf.Max(feet.y, standingLane.y) + rise;
                            Vector3[] rail = { new Vector3(feet.x, top, feet.z),
                                new Vector3(standingLane.x, top, standingLane.z), standingLane };
                            Vector3[] transverse = { new Vector3(feet.x, top, feet.z),
                                new Vector3(sideStanding.x, top, sideStanding.z),
                                new Vector3(standingLane.x, top, standingLane.z), standingLane };
                            // When the descent target is clearly below the standing lane, routes
                            // continuing down to it are tried before the ones ending at the lane.
                            if (topEntry && topMinimum < standingLane.y - RouteTopMargin)
                            {
                                Vector3 clearTop = LanePoint(run, lane, topMinimum);
                                Vector3[] clearRail = { rail[0], rail[1], standingLane, clearTop };
                                Vector3[] clearTransverse = { transverse[0], transverse[1],
                                    transverse[2], standingLane, clearTop };
                                if (clearance.CanFollow(feet, clearRail)) { route = clearRail; break; }
                                if (clearance.CanFollow(feet, clearTransverse)) { route = clearTransverse; break; }
                            }
                            if (clearance.CanFollow(feet, rail)) { route = rail; break; }
                            if (clearance.CanFollow(feet, transverse)) { route = transverse; break; }
                        }
                    }
                    else if (clearance.CanMove(feet, standingLane))
                    {
                        route = new[] { standingLane };
                    }
                    else if (clearance.CanFollow(feet, new[] { new Vector3(sideStanding.x, feet.y, sideStanding.z), standingLane }))
                    {
                        route = new[] { new Vector3(sideStanding.x, feet.y, sideStanding.z), standingLane };
                    }
                    if (route == null)
                    {
                        keptRefusal = Keep(keptRefusal, FromBlocker(clearance.LastBlocker));
                    }
                    else
                    {
                        // The plan counts as a top entry only when the chosen route actually ends
                        // below the standing lane; otherwise it mounts at the standing height.
                        bool openedDown = topEntry && route.Length > 0
                            && route[route.Length - 1].y < standingLane.y - RouteTopMargin;
                        plan = new Plan { Face = candidateFace, Lane = lane,
                            Height = openedDown ? topMinimum : standing,
                            Route = route, Airborne = !supported, Reach = reach,
                            TopEntry = openedDown };
                        return true;
                    }
                }
            }
            // With no concrete refusal recorded from any face, the refusal falls back to a generic
            // obstacle.
            refusal = keptRefusal == ClimbRefusal.None ? ClimbRefusal.Obstacle : keptRefusal;
            detail += " blocker=" + clearance.LastBlocker + ":" + clearance.LastBlockerName;
            return false;
        }

        private static bool StandsOnLadder(Player player)
        {
            // True when the last ground collider belongs to a ladder section.
            Collider floor = player.GetLastGroundCollider();
            return floor != null && floor.GetComponentInParent<LadderSegment>() != null;
        }

        private static Vector3 DepthFirst(in LadderGeometry run, float lane,
            Vector3 feet, Vector3 line)
        {
            // Removes the component of the feet-to-lane offset along the standing side, keeping
            // only the lateral part; with a standing side of (0,0,1) and an offset of
            // (0.4,0,-0.6), the result is the lane point moved 0.4 along x.
            Vector3 toward = new Vector3(run.StandingSide.X, 0f, run.StandingSide.Z);
            Vector3 offset = feet - line;
            offset.y = 0f;
            Vector3 lateral = offset - toward * Vector3.Dot(offset, toward);
            return new Vector3(line.x + lateral.x, line.y, line.z + lateral.z);
        }

        /// <summary>Keeps the first concrete refusal.</summary>
        private static ClimbRefusal Keep(ClimbRefusal first, ClimbRefusal next)
        {
            // The first non-None refusal wins and later ones are ignored.
            return first != ClimbRefusal.None ? first : next;
        }

        private static LadderFace Opposite(LadderFace face)
        {
            return face == LadderFace.Front ? LadderFace.Rear : LadderFace.Front;
        }

        /// <summary>
        /// Maps the clearance probe's blocker kinds onto mount refusals; an overflowed probe is
        /// reported as unchecked.
        /// </summary>
        private static ClimbRefusal FromBlocker(BlockerKind kind)
        {
            switch (kind)
            {
                case BlockerKind.Building: return ClimbRefusal.Building;
                case BlockerKind.OwnLadder: return ClimbRefusal.OwnLadder;
                case BlockerKind.Terrain: return ClimbRefusal.Terrain;
                case BlockerKind.Actor: return ClimbRefusal.Actor;
                case BlockerKind.Overflow: return ClimbRefusal.Unchecked;
                default: return ClimbRefusal.Obstacle;
            }
        }

        private static Vector3 LanePoint(in LadderGeometry run, float lane, float height)
        {
            // ClimbPositionAt takes the height above the run bottom; the y is then overwritten
            // with the exact world height.
            Vector3 point = LadderSegment.Vector(run.ClimbPositionAt(height - run.Bottom.Y, lane));
            point.y = height;
            return point;
        }

        private void Commit(Player player, Rigidbody body, ZNetView view,
            LadderClearance clearance, in LadderGeometry run, LadderSegment segment, Plan plan)
        {
            // Stores everything Drive needs; call only after TryRun filled _segments and
            // TryPlanMount returned a plan for the same run.
            _player = player;
            _body = body;
            _view = view;
            _clearance = clearance;
            _run = run;
            _face = plan.Face;
            _laneDepth = plan.Lane;
            _plane = (segment.BackFaceDepth + segment.FrontFaceDepth) * 0.5f;
            _pitch = segment.RungPitch;
            _gripHeight = clearance.Height * ClimbPolicy.GripFraction;
            // Hang limit for this climb, from the mounted section's half rung pitch and the grip
            // height.
            _hangLowest = ClimbPolicy.LowestHang(run.Bottom.Y, segment.RungPitch * 0.5f, _gripHeight);
            _gait = ClimbGait.Hold;
            _gravityBefore = body.useGravity;
            _wrotePhysics = false;
            _lastControlledHeight = body.position.y;
            _lastControlledPosition = body.position;
            // Captured after _segments is filled so every revalidation compares against the
            // transforms at mount time.
            CaptureSegments();
            _route = plan.Route;
            _routeIndex = 0;
            // The climb begins in Mounting; MoveRoute switches to Climbing when the route's last
            // waypoint is reached.
            _mode = Mode.Mounting;
            _mountFrame = Time.frameCount;
            _compatibilityTimer = 1f;
            _runRevision = LadderSegment.Revision;
            _commanded = Vector3.zero;
            // A crouch still held from mounting does not count as a drop.
            _drop.Arm(CrouchHeld());
            // A new session and zeroed discontinuity and geometry revision tell the presenter this
            // is a separate climb.
            _session++;
            _discontinuity = 0;
            _geometryRevision = 0;
            _travel = 0f;
            _lastSampleY = body.position.y;
            _lastSampleMode = Mode.Mounting;
            _mountAirborne = plan.Airborne;
            _mountFromTop = plan.TopEntry;
            _endHint = ClimbEnd.None;
            _hatchShut = false;
            _cellarShut = false;
            // BeginRoute must follow the assignment of _route because it measures that route from
            // the current position.
            BeginRoute(body.position);
            // Any step left over from a previous climb is discarded before the first tick.
            _ledger.Discard();
            if (plan.Airborne)
            {
                // An air catch resets the fall reference to the catch height so the fall so far is
                // not counted.
                _motor.SetFallReference(player, body.position.y);
            }
            _log("Ladder mounted: "
                + _segments.Count + " section(s), "
                + run.Height.ToString("0.00", Invariant) + " m run, "
                + plan.Face + " face, "
                + (plan.Airborne ? "air catch" : "from a landing")
                + " at " + (plan.Height - run.Bottom.Y).ToString("0.00", Invariant)
                + " m, reach " + plan.Reach.ToString("0.00", Invariant) + " m.");
            _pose.Begin(player);
            Present(attached: true);
            // The hint message is best effort; a failure here does not undo the mount.
            try
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
                    Localization.instance != null
                        ? Localization.instance.Localize("$cl_ladder_hint")
                        : "$cl_ladder_hint");
            }
            catch { }
        }

        // ---- Physics — the climb simulation's only body-side surface ----

        internal bool Drive(Character character, float seconds)
        {
            // Returns true while this runtime holds the body for the tick and false after any
            // release or when the character is not the climber.
            if (!IsClimbing || _player == null || !ReferenceEquals(character, _player))
            {
                return false;
            }
            try
            {
                Player player = _player;
                Rigidbody body = _body;
                LadderClearance clearance = _clearance;
                bool controllerOwner = _view != null && _view.IsValid() && _view.IsOwner();
                bool runtimeCurrent = ZNetScene.instance != null && ReferenceEquals(Player.m_localPlayer, player);
                // A ladder revision change first checks whether the body was taken over
                // externally, then tries to adopt the rebuilt run; failing that, the climb ends as
                // destroyed.
                if (_runRevision != LadderSegment.Revision && body != null && clearance != null)
                {
                    float externalDistance = Vector3.Distance(body.position, _lastControlledPosition);
                    if (LadderRules.IsExternalRelease(controllerOwner, !player.IsDead(), Free(player, true),
                            runtimeCurrent, body.isKinematic, externalDistance))
                    {
                        Release(Departure.External);
                        return false;
                    }
                    if (!RefreshRun(body.position, clearance))
                    {
                        _endHint = ClimbEnd.Destroyed;
                        Release(Departure.Controlled);
                        return false;
                    }
                }
                bool countStable = _segments.Count > 0;
                bool geometryStable = true;
                // A section that is gone or has no geometry breaks the count; one moved by more
                // than 1 cm or turned by more than 0.25 degrees breaks the geometry.
                for (int index = 0; index < _segments.Count; index++)
                {
                    LadderSegment segment = _segments[index];
                    if (segment == null || !segment.TryGeometry(out LadderGeometry _))
                    {
                        countStable = false;
                        break;
                    }
                    if (Vector3.Distance(segment.transform.position, _positions[index]) > 0.01f
                        || Quaternion.Angle(segment.transform.rotation, _rotations[index]) > 0.25f)
                    {
                        geometryStable = false;
                        break;
                    }
                }

                // NaN when the body is missing.
                float displacement = body != null ? Vector3.Distance(body.position, _lastControlledPosition) : float.NaN;
                bool playerStable = Free(player, true);
                // Any failed check, a changed clearance probe, or LadderRules.MustRelease ends the
                // climb; the same facts then decide whether it counts as external.
                if (body == null || body.isKinematic || clearance == null
                    || !clearance.IsUnchanged() || LadderRules.MustRelease(
                        Enabled && !_foremanConflict, controllerOwner, !player.IsDead(),
                        playerStable, runtimeCurrent, countStable, geometryStable, displacement))
                {
                    bool external = LadderRules.IsExternalRelease(controllerOwner, !player.IsDead(),
                        playerStable, runtimeCurrent,
                        body == null || body.isKinematic, displacement);
                    // A missing or moved section sets the destroyed end reason for the presenter.
                    if (!countStable || !geometryStable)
                    {
                        _endHint = ClimbEnd.Destroyed;
                    }
                    Release(external ? Departure.External : Departure.Controlled);
                    return false;
                }
                float delta = LadderRules.FrameSeconds(seconds);
                // A non-positive tick cannot produce a velocity, so the climb is released.
                if (delta <= 0f)
                {
                    Release(Departure.Controlled);
                    return false;
                }
                // The previous tick's step is settled before anything new is planned.
                SettlePending(player, body.position.y, delta);
                // With no focus, during a minor action or a build action, the body is held in
                // place rather than climbing.
                if (!GameplayFocus(player) || player.InMinorAction() || BuildAction(player))
                {
                    Hold(body.position, seconds, 0f, LadderRules.Speed);
                    Present(attached: true);
                    return true;
                }
                // Transfers follow their route; during an exit, input toward the ladder above 0.15
                // abandons the exit, with its sign flipped between a bottom step-off and other
                // exits.
                if (_mode == Mode.Mounting || _mode == Mode.Exiting)
                {
                    if (_mode == Mode.Exiting)
                    {
                        float inward = _exitIsBottom ? ReadInput(player) : -ReadInput(player);
                        if (inward > 0.15f)
                        {
                            ReturnToLadder();
                        }
                    }
                    MoveRoute(delta, seconds);
                    Present(attached: _mode != Mode.Exiting);
                    return IsClimbing;
                }

                // Gait comes from input, run intent, learned skill, current stamina and the
                // stamina rate for this tick.
                float input = ReadInput(player);
                bool fast = _motor.RunIntent(player);
                float learned = _skill.LearnedLevel(player, delta);
                float scale = StaminaScale(player);
                ClimbGait requested = ClimbPolicy.SelectGait(
                    input, fast, learned, player.GetStamina(),
                    delta, scale * Game.m_staminaRate);
                float speed = ClimbPolicy.StepSpeed(requested, input);
                _gait = requested;
                // Descending near the bottom may stop on a floor found within 1.05 below that is
                // no lower than the run bottom minus 0.75; a bottom of 2.0 and a floor at 1.6 give
                // a lower bound of at least 1.6.
                float lower = _hangLowest;
                if (speed < 0f && body.position.y <= _run.Bottom.Y + LadderRules.BottomExitBand
                    && clearance.TryFloorBelow(body.position, 1.05f, out float lowerSurface)
                    && lowerSurface >= _run.Bottom.Y - TopSurfaceAbove)
                {
                    lower = Mathf.Max(lower, lowerSurface);
                }
                // The next height along the lane, bounded below by the lower limit and above by
                // the run top.
                float height = LadderRules.Advance(body.position.y, speed,
                    delta, lower, _run.Top.Y);
                Vector3 target = LanePoint(_run, _laneDepth, height);
                if (speed > 0f)
                {
                    // Near the top, plan an exit on a bounded cadence; while none is found the
                    // climber holds below the top.
                    if (body.position.y >= _run.Top.Y - TopPlanBand && _topPlanTimer <= 0f)
                    {
                        _topPlanTimer = 0.2f;
                        if (TryExitTop()) { MoveRoute(delta, seconds); Present(attached: false); return IsClimbing; }
                    }
                    // Within NoLandingStop of the top and still more than 3 cm below it, the
                    // climber keeps retrying the exit and otherwise holds with a notice.
                    if (body.position.y >= _run.Top.Y - NoLandingStop)
                    {
                        if (body.position.y < _run.Top.Y - 0.03f)
                        {
                            if (_topPlanTimer <= 0f)
                            {
                                _topPlanTimer = 0.2f;
                                if (TryExitTop()) { MoveRoute(delta, seconds); Present(attached: false); return IsClimbing; }
                            }
                            Hold(body.position, seconds, 0f, LadderRules.Speed);
                            Notice(_hatchShut ? HatchClosedNotice : _cellarShut ? CellarClosedNotice
                                 : "$cl_msg_notop");
                            Present(attached: true);
                            return true;
                        }
                    }
                    // At the top itself without an exit, the climber holds and reports a shut door
                    // or no top.
                    if (body.position.y >= _run.Top.Y - 0.03f)
                    {
                        Hold(body.position, seconds, 0f, LadderRules.Speed);
                        Notice(_hatchShut ? HatchClosedNotice : _cellarShut ? CellarClosedNotice
                             : "$cl_msg_notop");
                        Present(attached: true);
                        return true;
                    }
                }
                // Descending near the bottom with footing and room steps off onto a nearby floor,
                // or otherwise releases in place.
                if (speed < 0f && body.position.y <= _run.Bottom.Y + LadderRules.BottomExitBand
                    && clearance.Supported(body.position) && clearance.HasRoom(body.position))
                {
                    if (TryBottomStepOff()) { MoveRoute(delta, seconds); Present(attached: false); return IsClimbing; }
                    Release(Departure.Controlled);
                    return false;
                }
                // The descent stops at the lowest reachable point when there is no footing.
                if (speed < 0f && body.position.y <= lower + 0.03f)
                {
                    Hold(body.position, seconds, 0f, LadderRules.Speed);
                    Notice("$cl_msg_nofooting");
                    Present(attached: true);
                    return true;
                }
                // The blocker record is cleared so a blocked move reports this tick's blocker.
                clearance.ClearBlocker();
                if (!clearance.CanMove(body.position, target))
                {
                    // A blocked descent that already has footing and room ends the climb the same
                    // way as reaching the bottom.
                    if (speed < 0f && clearance.Supported(body.position)
                        && clearance.HasRoom(body.position))
                    {
                        if (TryBottomStepOff())
                        {
                            MoveRoute(delta, seconds);
                            Present(attached: false);
                            return IsClimbing;
                        }
                        Release(Departure.Controlled);
                        return false;
                    }
                    // Blocker details are read before TryExitTop, which may probe the clearance
                    // again.
                    BlockerKind last = clearance.LastBlocker;
                    string lastName = clearance.LastBlockerName;
                    if (speed > 0f && body.position.y >= _run.Top.Y - TopBlockedBand
                        && _topPlanTimer <= 0f)
                    {
                        _topPlanTimer = 0.2f;
                        if (TryExitTop()) { MoveRoute(delta, seconds); Present(attached: false); return IsClimbing; }
                    }
                    Hold(body.position, seconds, 0f, LadderRules.Speed);
                    // Close to the top, a shut door found by the exit search is reported instead
                    // of the generic blocker.
                    if (speed > 0f && _hatchShut && body.position.y >= _run.Top.Y - TopBlockedBand)
                    {
                        Notice(HatchClosedNotice);
                    }
                    else if (speed > 0f && _cellarShut && body.position.y >= _run.Top.Y - TopBlockedBand)
                    {
                        Notice(CellarClosedNotice);
                    }
                    else
                    {
                        Refuse(FromBlocker(last), last, lastName);
                    }
                    Present(attached: true);
                    return true;
                }
                // Records the step so the next tick can charge stamina and grant skill for the
                // height actually planned.
                _ledger.Plan(requested, body.position.y, height - body.position.y);
                _plannedScale = scale;
                // The pose speed is the vertical rate of this step, and the speed cap is the
                // faster of the base speed and the gait's speed.
                Hold(target, seconds, (target.y - body.position.y) / seconds,
                    Mathf.Max(LadderRules.Speed, ClimbPolicy.SpeedOf(requested)));
                Present(attached: true);
                return true;
            }
            catch (Exception exception)
            {
                Fault(exception);
                return false;
            }
        }

        /// <summary>
        /// Re-reads the run after a ladder revision. Returns true when the run is unchanged, or
        /// changed and adoptable from the current height; the caller releases on false. On
        /// adoption the sections, captured transforms and clearance are replaced.
        /// </summary>
        private bool RefreshRun(Vector3 feet, LadderClearance clearance)
        {
            // The revision is recorded first so a refused refresh is not retried on every tick.
            _runRevision = LadderSegment.Revision;
            // A surviving section that moved or turned cannot be adopted; null sections are
            // skipped here and judged by the stability checks in Drive.
            for (int index = 0; index < _segments.Count; index++)
            {
                LadderSegment segment = _segments[index];
                if (segment != null
                    && (Vector3.Distance(
                           segment.transform.position, _positions[index]) > 0.01f
                    || Quaternion.Angle(
                           segment.transform.rotation, _rotations[index]) > 0.25f))
                {
                    return false;
                }
            }

            // Finds which captured section spans the current grip height; NaN spans for sections
            // without geometry never match.
            int supportingIndex = ClimbControls.SupportingSection(
                feet.y + _gripHeight, _run.Bottom.Y, _run.Top.Y, _spanBottoms.ToArray(), _spanTops.ToArray());
            if (supportingIndex < 0)
            {
                return false;
            }
            LadderSegment supporting = _segments[supportingIndex];
            if (supporting == null || !supporting.TryGeometry(out LadderGeometry _))
            {
                return false;
            }
            List<LadderSegment> parts = new List<LadderSegment>();
            if (!LadderSegment.TryRun(supporting, parts, out LadderGeometry current))
            {
                return false;
            }
            float currentLowest = ClimbPolicy.LowestHang(
                current.Bottom.Y, supporting.RungPitch * 0.5f, _gripHeight);
            // ClimbControls decides whether the rebuilt run can be taken over from the current
            // feet height.
            if (!ClimbControls.CanAdoptRun(_run, current, feet.y, currentLowest))
            {
                return false;
            }

            // The run is replaced only when the set of sections differs; the same sections in
            // another order count as unchanged.
            bool changed = parts.Count != _segments.Count;
            for (int index = 0; !changed && index < parts.Count; index++)
            {
                changed = !_segments.Contains(parts[index]);
            }
            if (!changed)
            {
                return true;
            }
            _segments.Clear();
            _segments.AddRange(parts);
            CaptureSegments();
            _run = current;
            _hangLowest = currentLowest;
            // Bumping the geometry revision makes Publish rebuild the rung profiles on its next
            // call.
            _geometryRevision++;
            clearance.SetRun(_segments);
            _log("Ladder run refreshed while climbing: " + _segments.Count + " section(s), "
                + current.Height.ToString("0.00", Invariant) + " m.");
            return true;
        }

        private void CaptureSegments()
        {
            // Rebuilds all four parallel lists from _segments, one entry per section in the same
            // order.
            _positions.Clear();
            _rotations.Clear();
            _spanBottoms.Clear();
            _spanTops.Clear();
            foreach (LadderSegment segment in _segments)
            {
                _positions.Add(segment.transform.position);
                _rotations.Add(segment.transform.rotation);
                bool valid = segment.TryGeometry(out LadderGeometry geometry);
                // Invalid spans stay NaN so they never match a height band, keeping the
                // index parallel to the section list.
                _spanBottoms.Add(valid ? geometry.Bottom.Y : float.NaN);
                _spanTops.Add(valid ? geometry.Top.Y : float.NaN);
            }
        }

        /// <summary>
        /// Settles the pending planned step: charges its stamina and grants its skill gain, or
        /// discards it when ownership or body continuity is not proven.
        /// </summary>
        private void SettlePending(Player player, float height, float delta)
        {
            // Nothing is pending on most ticks after a hold.
            if (!_ledger.Pending)
            {
                return;
            }
            bool owner = _view != null && _view.IsValid() && _view.IsOwner();
            Rigidbody body = _body;
            // The step counts only when the body is still dynamic and alive and lies within 0.25
            // of where the climb last put it.
            bool valid = body != null && !body.isKinematic && !player.IsDead()
                && Vector3.Distance(body.position, _lastControlledPosition) <= 0.25f;
            if (!owner || !valid)
            {
                _ledger.Discard();
                return;
            }
            _ledger.Settle(height, _skill.LearnedLevel(player, delta), out float planned, out int gain);
            // The planned cost is scaled by the multiplier captured at planning time; non-finite
            // or non-positive debts are not charged.
            float debt = planned * _plannedScale;
            if (ClimbPolicy.Finite(debt) && debt > 0f)
            {
                player.UseStamina(debt);
            }
            if (gain > 0)
            {
                _skill.Raise(player, gain);
            }
        }

        /// <summary>
        /// The stamina multiplier for climbing: the game's movement stamina rate scaled by the
        /// player's status-effect run drain modifiers, falling back to 1 when not finite.
        /// </summary>
        private static float StaminaScale(Player player)
        {
            // Status effects modify a run-drain factor that starts at 1; an exception leaves it at
            // 1.
            float scale = 1f;
            try
            {
                player.GetSEMan()?.ModifyRunStaminaDrain(1f, ref scale, Vector3.up, true);
            }
            catch
            {
                scale = 1f;
            }
            float factor = Game.m_moveStaminaRate * scale;
            // A non-finite or negative product falls back to 1.
            return ClimbPolicy.Finite(factor) && factor >= 0f ? factor : 1f;
        }

        // ---- Presentation: the animation seam and optional visual guidance ----

        private void Present(bool attached)
        {
            // Publishes this frame's evidence; with a presenter active outside an exit, the walk
            // pose speed is zeroed first.
            if (_player == null)
            {
                return;
            }
            // An active presenter owns the pose while the body is not exiting.
            if (_presenter != null && _mode != Mode.Exiting)
            {
                _poseSpeed = 0f;
            }
            Publish(_player);
        }

        /// <summary>
        /// Publishes this frame's presentation evidence to the presenter. A presenter failure
        /// drops the presenter; climbing continues.
        /// </summary>
        private void Publish(Player player)
        {
            IClimbPresenter presenter = _presenter;
            Rigidbody body = _body;
            if (presenter == null || body == null)
            {
                return;
            }
            try
            {
                Vector3 position = body.position;
                // Travel accrues only between two consecutive Climbing samples, so transfers and
                // mode changes add nothing.
                float travel = _mode == Mode.Climbing && _lastSampleMode == Mode.Climbing
                    ? position.y - _lastSampleY
                    : 0f;
                // A non-finite sample is skipped without updating the stored sample.
                if (!ClimbPolicy.Finite(travel) || !LadderSegment.Finite(position))
                {
                    return;
                }
                _travel += travel;
                _lastSampleY = position.y;
                _lastSampleMode = _mode;

                PresentedMotion motion;
                // Transfers map to the mount or exit motion kinds; Climbing maps the gait, with
                // Hold for any other gait.
                switch (_mode)
                {
                    case Mode.Mounting:
                        motion = _mountAirborne ? PresentedMotion.AirCatch
                            : _mountFromTop ? PresentedMotion.TopEntry : PresentedMotion.GroundMount;
                        break;
                    case Mode.Exiting:
                        motion = _exitIsTop ? PresentedMotion.TopFinish
                            : _exitIsBottom ? PresentedMotion.BottomStepOff : PresentedMotion.StepOff;
                        break;
                    default:
                        switch (_gait)
                        {
                            case ClimbGait.Normal: motion = PresentedMotion.Climb; break;
                            case ClimbGait.Fast: motion = PresentedMotion.Fast; break;
                            case ClimbGait.Slide: motion = PresentedMotion.Slide; break;
                            default: motion = PresentedMotion.Hold; break;
                        }
                        break;
                }

                // During a transfer the frame carries route start, end and progress; otherwise
                // progress is -1 and start and end are the current position.
                bool transfer = _mode == Mode.Mounting || _mode == Mode.Exiting;
                Vector3 end = transfer && _route.Length > 0 ? _route[_route.Length - 1] : position;
                float claimPitch = _pitch * 0.5f;
                NativeActionParts owned = NativeOwnership(player);
                // Profiles are rebuilt only when the geometry revision or session changed since
                // the last build.
                if (_profilesRevision != _geometryRevision || _profilesSession != _session)
                {
                    _profiles = BuildProfiles();
                    _profilesRevision = _geometryRevision;
                    _profilesSession = _session;
                }
                // The sample counter is pre-incremented, so each published frame carries a new
                // sample number.
                ClimbPresentationFrame frame = new ClimbPresentationFrame(
                    _session, _discontinuity, _geometryRevision, ++_sample, Time.fixedTime,
                    motion, _gait, _travel, travel,
                    LadderSegment.Point(position),
                    _run, _face, _plane, claimPitch,
                    ClimbPresentationFrame.LastRungOf(_run.Height, claimPitch, _pitch),
                    transfer ? PresentedProgress(position) : -1f,
                    LadderSegment.Point(transfer ? _routeStart : position),
                    LadderSegment.Point(end),
                    owned,
                    player.InPlaceMode(),
                    !GameplayFocus(player),
                    _profiles);
                presenter.Publish(player, frame);
            }
            catch (Exception exception)
            {
                PresenterFault(exception);
            }
        }

        /// <summary>
        /// Section-indexed rung profiles, rebuilt only when the run is rebuilt. Each section's
        /// bounds are converted through its own transform.
        /// </summary>
        private RungProfile[] BuildProfiles()
        {
            // One profile per section, in section order; a missing section gets the wood profile.
            RungProfile[] result = new RungProfile[_segments.Count];
            for (int index = 0; index < _segments.Count; index++)
            {
                LadderSegment segment = _segments[index];
                float bottom = segment != null
                    ? segment.transform.TransformPoint(segment.LocalBottom).y : 0f;
                float top = segment != null
                    ? segment.transform.TransformPoint(segment.LocalTop).y : 0f;
                result[index] = segment == null ? RungProfile.Wood
                    : new RungProfile(bottom, top, segment.RungHalfHeight,
                        segment.RungHalfDepth, segment.RungRadius);
            }
            return result;
        }

        private static NativeActionParts NativeOwnership(Player player)
        {
            return ClimbControls.Ownership(player.InMinorAction(), HoldsBuildTool(player));
        }

        private static bool HoldsBuildTool(Player player)
        {
            return player.InPlaceMode();
        }

        private void PresenterFault(Exception exception)
        {
            // The field is cleared before disposal so a throwing Dispose still leaves no presenter
            // behind.
            IClimbPresenter presenter = _presenter;
            _presenter = null;
            try { presenter?.Dispose(); } catch { }
            try
            {
                _log("Climbing presentation stopped (" + Diagnostics.SafeFailure.Brief(exception)
                    + "); climbing continues.");
            }
            catch { }
        }

        // ---- Controls and exit ----

        internal bool Jump(Character character)
        {
            // For the climber the jump is consumed even when input is not accepted; it only leaves
            // the ladder when it is.
            if (!IsClimbing || _player == null || !ReferenceEquals(character, _player))
            {
                return false;
            }
            try
            {
                if (_motor.TakesInput(_player))
                {
                    JumpOff(_player);
                }
                return true;
            }
            catch (Exception exception)
            {
                Fault(exception);
                return true;
            }
        }

        /// <param name="thisTick">
        /// Camera-relative movement sampled in the current control tick, when the caller has one;
        /// otherwise the motor's current move direction is used.
        /// </param>
        private void JumpOff(Player player, Vector3? thisTick = null)
        {
            Rigidbody body = _body;
            // The pending step is settled before the release changes the body.
            SettlePending(player, body.position.y, Time.fixedDeltaTime);
            Vector3 away = Away();

            // The tick's camera-relative move is preferred; without it the motor's move direction
            // is used.
            Vector3 origin = thisTick ?? _motor.MoveDirection(player);
            ClimbPolicy.DepartureDirection(origin.x, origin.z,
                away.x, away.z, out float x, out float z);
            Vector3 direction = new Vector3(x, 0f, z);
            // When a half-metre step in the chosen direction, raised 0.3, is blocked, the jump
            // goes straight away from the ladder.
            if (direction != away
                && _clearance != null
                && !_clearance.CanMove(body.position,
                    body.position + direction * 0.5f + Vector3.up * 0.3f))
            {
                direction = away;
            }
            // A powered jump needs no encumbrance, enough jump stamina and a status manager;
            // otherwise it becomes a push and the stamina bar flashes.
            bool powered = !player.IsEncumbered()
                && player.HaveStamina(player.m_jumpStaminaUsage)
                && player.GetSEMan() != null;
            if (!powered && Hud.instance != null)
            {
                Hud.instance.StaminaBarEmptyFlash();
            }
            Release(powered ? Departure.Jump : Departure.Push, direction);
        }

        /// <summary>Settles the pending step and lets go of the ladder.</summary>
        private void DropOff(Player player)
        {
            SettlePending(player, _body.position.y, Time.fixedDeltaTime);
            Release(Departure.Drop);
        }

        private Vector3 Away()
        {
            // On the front face away is the run's standing side, flattened; on the rear face it is
            // the opposite.
            Vector3 standing = new Vector3(_run.StandingSide.X, 0f, _run.StandingSide.Z);
            return _face == LadderFace.Front ? standing : -standing;
        }

        private Vector3 Toward()
        {
            return -Away();
        }

        /// <summary>
        /// Searches for a landing over the top of the run and plans the exit route to it.
        /// Returns true when the exit was planned.
        /// </summary>
        private bool TryExitTop()
        {
            // The shut flags are reset so they describe only this search.
            _hatchShut = false;
            _cellarShut = false;
            // Never exit through a shut trapdoor or cellar door over the lane.
            if (TrapdoorLid.Any && _body != null && TrapdoorLid.RouteShut(
                    LanePoint(_run, _laneDepth, _body.position.y), _clearance.Radius,
                    _body.position.y, _run.Top.Y + TopSurfaceAbove + 0.3f + _clearance.Height))
            {
                _hatchShut = true;
                Landing("top", LadderSegment.Vector(_run.Top), "refused: a trapdoor over the lane is not open");
                return false;
            }
            if (CellarLeaves.Any && _body != null && CellarLeaves.RouteShut(
                    LanePoint(_run, _laneDepth, _body.position.y), _clearance.Radius,
                    _body.position.y, _run.Top.Y + TopSurfaceAbove + 0.3f + _clearance.Height))
            {
                _cellarShut = true;
                Landing("top", LadderSegment.Vector(_run.Top), "refused: a cellar door over the lane is not open");
                return false;
            }
            // Candidates ahead of the top: five side slides, each at two distances. With a radius
            // of 0.3, the distances are 0.75 and 1.15, giving ten tries.
            Vector3 toward = Toward();
            Vector3 side = Vector3.Cross(Vector3.up, toward);
            Vector3 runTop = LadderSegment.Vector(_run.Top);
            Vector3 point = LanePoint(_run, _laneDepth, _run.Top.Y);
            float radius = _clearance.Radius;
            float[] forwardDistances = { radius + 0.45f, radius + 0.85f };
            float[] sideSlides = { 0f, 0.4f, -0.4f, 0.8f, -0.8f };
            foreach (float slide in sideSlides)
            {
                foreach (float distance in forwardDistances)
                {
                    Vector3 desired = runTop + toward * distance + side * slide;
                    if (TryTopLanding(desired))
                    {
                        return true;
                    }
                }
            }
            // Then beside the run at half its width plus radius and 0.15, and 0.4 further, on both
            // sides, probing from the lane point and from the run top.
            float lateral = _run.Width * 0.5f + radius + 0.15f;
            foreach (int sign in new[] { 1, -1 })
            {
                foreach (float distance in new[] { lateral, lateral + 0.4f })
                {
                    if (TryTopLanding(point + side * (sign * distance))
                        || TryTopLanding(runTop + side * (sign * distance)))
                    {
                        return true;
                    }
                }
            }
            // The last try is 0.6 away from the ladder on the lane.
            return TryTopLanding(point + Away() * 0.6f);
        }

        /// <summary>Retarget the grip to a reachable floor beside the ladder.</summary>
        private bool TryLandingNear(Vector3 desired)
        {
            // A side landing: neither exit flag is set.
            _exitIsTop = false;
            _exitIsBottom = false;
            if (!_clearance.TryLandingSurface(desired, IntermediateAbove, IntermediateBelow, out Vector3 floor))
            {
                Landing("side", desired, "no surface");
                return false;
            }
            return PlanExitTo(floor);
        }

        /// <summary>
        /// Steps off the bottom of the run onto a floor a short way out from the ladder.
        /// </summary>
        private bool TryBottomStepOff()
        {
            // With a radius of 0.3, floors 0.55 and then 0.75 away from the ladder are tried,
            // searching at most 0.35 above each point.
            Vector3 point = _body.position;
            Vector3 away = Away();
            float radius = _clearance.Radius;
            foreach (float distance in new[] { radius + 0.25f, radius + 0.45f })
            {
                // The flags are set inside the loop because PlanExitTo reads them for its
                // footprint margin and log kind.
                _exitIsTop = false;
                _exitIsBottom = true;
                if (!_clearance.TryLandingSurface(point + away * distance,
                    0.35f, IntermediateBelow, out Vector3 floor))
                {
                    Landing("bottom", point + away * distance, "no surface");
                    continue;
                }
                if (PlanExitTo(floor))
                {
                    return true;
                }
            }
            // The flag is cleared after failing so a later side search is not mistaken for a
            // bottom exit.
            _exitIsBottom = false;
            return false;
        }

        private bool TryTopLanding(Vector3 desired)
        {
            // A top landing is found by the top surface probe and then planned like any other
            // exit.
            _exitIsTop = true;
            _exitIsBottom = false;
            return _clearance.TryTopSurface(desired, out Vector3 floor) && PlanExitTo(floor);
        }

        /// <summary>
        /// Releases in place when the body already stands supported; otherwise tries the top exit
        /// near the top, then side and outward landings ordered by the camera's view.
        /// </summary>
        private bool TrySafeDismount()
        {
            _hatchShut = false;
            _cellarShut = false;
            if (_player != null)
            {
                // The pending step is settled first so the release or exit that follows starts
                // clean.
                SettlePending(_player, _body.position.y, Time.fixedDeltaTime);
            }
            Vector3 held = _body.position;
            // Already standing with room means the player simply lets go.
            if (_clearance.Supported(held) && _clearance.HasRoom(held))
            {
                Release(Departure.Controlled);
                return true;
            }
            float feet = held.y;
            // Within half a metre of the top the top exit is tried before side landings.
            if (feet >= _run.Top.Y - 0.5f && TryExitTop())
            {
                return true;
            }

            Vector3 away = Away();
            Vector3 side = Vector3.Cross(Vector3.up, away);
            float radius = _clearance.Radius;
            float lateral = _run.Width * 0.5f + radius + 0.15f;
            // Without a camera the view direction defaults to away from the ladder.
            Vector3 view = GameCamera.instance != null
                ? GameCamera.instance.transform.forward : away;
            view.y = 0f;
            List<(Vector3 desired, float score)> candidates = new List<(Vector3, float)>();
            // Eighteen side candidates: two sides, three distances and three offsets along the
            // away direction. Each scores by how much its side faces the view, less small
            // penalties for distance and offset.
            foreach (int sign in new[] { 1, -1 })
            {
                foreach (float distance in new[] { lateral, lateral + 0.4f, lateral + 0.8f })
                {
                    foreach (float offset in new[] { 0f, 0.4f, -0.3f })
                    {
                        Vector3 point = held + side * (sign * distance) + away * offset;
                        float score = Vector3.Dot(side * sign, view)
                            - distance * 0.01f - Mathf.Abs(offset) * 0.02f;
                        candidates.Add((point, score));
                    }
                }
            }
            // Two outward candidates add a 0.05 penalty so a side landing in view wins over going
            // straight back.
            foreach (float distance in new[] { radius + 0.45f, radius + 0.85f })
            {
                candidates.Add((held + away * distance,
                    Vector3.Dot(away, view) - 0.05f - distance * 0.01f));
            }
            // Highest score first; the first candidate that plans an exit ends the search.
            candidates.Sort((a, b) => b.score.CompareTo(a.score));
            foreach ((Vector3 desired, _) in candidates)
            {
                if (TryLandingNear(desired))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Diagnostic: one line per landing query when landing logging is enabled. A diagnostics
        /// failure never becomes a climbing failure.
        /// </summary>
        private static bool LogLandings { get { return ClimbTuning.LogLandingQueries; } }

        private void Landing(string kind, Vector3 desired, string outcome)
        {
            // Logging is skipped entirely unless landing queries are enabled.
            if (!LogLandings) { return; }
            Vector3 feet = _body != null ? _body.position : Vector3.zero;
            try
            {
                _log("Ladder landing " + kind + " at " + desired.ToString("F2") + " (feet " + feet.ToString("F2")
                    + "): " + outcome);
            }
            catch { }
        }

        private bool PlanExitTo(Vector3 floor)
        {
            // The exit flags set by the caller name the kind for logging and choose the footprint
            // margin.
            string kind = _exitIsTop ? "top" : _exitIsBottom ? "bottom" : "side";
            if (!_clearance.HasRoom(floor))
            {
                Landing(kind, floor, "refused: no standing room");
                return false;
            }
            // The landing must support the whole footprint, not only its centre.
            if (!_clearance.SupportedFootprint(floor, _exitIsBottom ? 0.3f : 0.15f, out string foothold))
            {
                if (LogLandings) { Landing(kind, floor, "refused: unsupported footprint (" + foothold + ")"); }
                return false;
            }
            Vector3 feet = _body.position;
            Vector3 away = Away();
            // A cellar panel between the feet and the landing switches the lift heights to the
            // cellar rules.
            float panel = CellarLeaves.Any
                ? CellarLeaves.OverPanel(feet, floor)
                : float.NegativeInfinity;
            float[] lifts = CellarLadder.TryPanelLift(Mathf.Max(feet.y, floor.y), panel, out float panelTop)
                ? CellarLadder.Lifts(panelTop)
                : new[] { HatchLadder.Lift, HatchLadder.ComfortLift };
            // Retreat distances form the outer loop, so each lift is tried with no retreat before
            // any step back.
            foreach (float retreat in new[] { 0f, 0.25f, 0.5f })
            {
                foreach (float lift in lifts)
                {
                    float liftHeight = Mathf.Max(feet.y, floor.y) + lift;
                    Vector3 start = feet + away * retreat;
                    // Without retreat the route rises in place, crosses at lift height and drops
                    // onto the floor; with retreat it first steps back from the ladder.
                    Vector3[] route = retreat <= 0f
                        ? new[] { new Vector3(feet.x, liftHeight, feet.z),
                            new Vector3(floor.x, liftHeight, floor.z), floor }
                        : new[] { start, new Vector3(start.x, liftHeight, start.z),
                            new Vector3(floor.x, liftHeight, floor.z), floor };
                    // A route through a shut door is refused but the search continues, so the flag
                    // only explains a final failure.
                    if (TrapdoorLid.Any && CrossesShutHatch(feet, route))
                    {
                        _hatchShut = true;
                        if (LogLandings)
                        {
                            Landing(kind, floor, "refused: the route crosses a trapdoor that is not open (lift "
                                + lift.ToString("F2") + ")");
                        }
                    }
                    else if (CellarLeaves.Any && CrossesShutCellar(feet, route))
                    {
                        _cellarShut = true;
                        if (LogLandings)
                        {
                            Landing(kind, floor, "refused: the route crosses a cellar door that is not open (lift "
                                + lift.ToString("F2") + ")");
                        }
                    }
                    else if (_clearance.CanFollow(feet, route))
                    {
                        // Accepting switches to Exiting and discards the pending step, since
                        // transfers do not charge stamina or grant skill.
                        _route = route;
                        _routeIndex = 0;
                        BeginRoute(feet);
                        _transferStartHeight = Mathf.Clamp(feet.y, _hangLowest, _run.Top.Y);
                        _mode = Mode.Exiting;
                        _ledger.Discard();
                        if (LogLandings)
                        {
                            Landing(kind, floor, "accepted (back " + retreat.ToString("F2")
                                + ", lift " + lift.ToString("F2") + ")");
                        }
                        return true;
                    }
                }
            }
            Landing(kind, floor, "refused: no clear path");
            return false;
        }

        /// <summary>
        /// True when any leg of this route passes a trapdoor that is not open.
        /// </summary>
        private bool CrossesShutHatch(Vector3 start, Vector3[] path)
        {
            // Every leg is checked at both of its ends over the height span LegSpan derives from
            // the leg and the capsule height.
            float radius = _clearance.Radius, height = _clearance.Height + RouteTopMargin;
            Vector3 from = start;
            foreach (Vector3 to in path)
            {
                HatchLadder.LegSpan(from.y, to.y, height, out float low, out float high);
                if (TrapdoorLid.RouteShut(from, radius, low, high)
                    || TrapdoorLid.RouteShut(to, radius, low, high))
                {
                    return true;
                }
                from = to;
            }
            return false;
        }

        /// <summary>
        /// True when any leg of this route passes a cellar door that is not open.
        /// </summary>
        private bool CrossesShutCellar(Vector3 start, Vector3[] path)
        {
            float radius = _clearance.Radius, height = _clearance.Height + RouteTopMargin;
            Vector3 from = start;
            foreach (Vector3 to in path)
            {
                HatchLadder.LegSpan(from.y, to.y, height, out float low, out float high);
                if (CellarLeaves.RouteShut(from, radius, low, high)
                    || CellarLeaves.RouteShut(to, radius, low, high))
                {
                    return true;
                }
                from = to;
            }
            return false;
        }

        /// <summary>
        /// Steps back from an exit to the ladder at the height the exit started from and resumes
        /// mounting, when that route is clear.
        /// </summary>
        private void ReturnToLadder()
        {
            // Plans a route back to the lane at the exit's start height; if it is blocked, the
            // exit simply continues.
            Vector3 feet = _body.position;
            Vector3 onRung = LanePoint(_run, _laneDepth, _transferStartHeight);
            // The crossing height is 6 cm above the higher of the feet and the rung point.
            float level = Mathf.Max(feet.y, onRung.y) + 0.06f;
            Vector3[] route = {
                new Vector3(feet.x, level, feet.z),
                new Vector3(onRung.x, level, onRung.z),
                onRung
            };
            if (_clearance.CanFollow(feet, route))
            {
                _mode = Mode.Mounting;
                _mountAirborne = false;
                _mountFromTop = false;
                _route = route;
                _routeIndex = 0;
                BeginRoute(feet);
            }
        }

        // ---- Route transfer ----

        private float RouteSpeed()
        {
            // A route of 0.9 taking 0.45 s moves at 2 m/s, clamped between 0.35 and the cap; with
            // each duration currently equal to QuickSeconds the cap is QuickRouteSpeed, so a 3.6
            // route gives 8 and is clamped to 6.
            float seconds = _mode == Mode.Exiting
                ? (_exitIsTop ? TopExitSeconds : _exitIsBottom ? BottomStepSeconds : SideExitSeconds)
                : _mode == Mode.Mounting
                    ? (_mountFromTop ? TopEntrySeconds : QuickSeconds)
                    : 0f;
            // Very short routes, or no transfer mode, use the base climb speed.
            if (seconds <= 0f || _routeLength <= 0.01f)
            {
                return LadderRules.Speed;
            }
            return Mathf.Clamp(_routeLength / seconds, 0.35f, seconds <= QuickSeconds ? QuickRouteSpeed : LadderRules.Speed);
        }

        private void BeginRoute(Vector3 start)
        {
            // The total length is the path from start through every waypoint in order.
            _routeStart = start;
            float length = 0f;
            Vector3 previous = start;
            foreach (Vector3 point in _route)
            {
                length += Vector3.Distance(previous, point);
                previous = point;
            }
            _routeLength = length;

            // The rise is the first run of legs sharing one orientation (steep or flat), with a
            // short first leg folded in.
            float rise = 0f;
            previous = start;
            bool? steepRun = null;
            bool first = true;
            foreach (Vector3 point in _route)
            {
                Vector3 leg = point - previous;
                float flat = new Vector2(leg.x, leg.z).magnitude;
                // Zero-length legs are skipped without affecting the orientation run.
                if (leg.magnitude < 0.001f)
                {
                    previous = point;
                }
                else if (first && leg.magnitude <= 0.51f)
                {
                    rise += leg.magnitude;
                    previous = point;
                    first = false;
                }
                else
                {
                    first = false;
                    bool steep = Mathf.Abs(leg.y) > flat;
                    if (steepRun.HasValue && steepRun.Value != steep)
                    {
                        break;
                    }
                    steepRun = steep;
                    rise += leg.magnitude;
                    previous = point;
                }
            }
            _routeRise = rise;
        }

        private float PresentedProgress(Vector3 position)
        {
            // Top entries and exits split the presented progress: the rise maps to the first
            // RiseShare, and the remainder maps to a further 0.6.
            float progress = RouteProgress(position);
            if (!(_mode == Mode.Exiting || (_mode == Mode.Mounting && _mountFromTop))
                || _routeRise < 0.1f || _routeRise >= _routeLength - RouteTopMargin)
            {
                return progress;
            }
            float covered = progress * _routeLength;
            if (covered <= _routeRise)
            {
                // With a rise of 1.2, being 0.6 along gives half of RiseShare.
                return ClimbPresentationFrame.RiseShare * covered / _routeRise;
            }
            return ClimbPresentationFrame.RiseShare + 0.6f * (covered - _routeRise) / (_routeLength - _routeRise);
        }

        private float RouteProgress(Vector3 position)
        {
            // Progress is one minus the remaining path from the body through each unreached
            // waypoint over the total length, clamped to [0,1]; an empty route counts as finished.
            if (_routeLength <= 0.001f || _route.Length == 0)
            {
                return 1f;
            }
            float remaining = 0f;
            Vector3 previous = position;
            for (int index = Mathf.Min(_routeIndex, _route.Length); index < _route.Length; index++)
            {
                remaining += Vector3.Distance(previous, _route[index]);
                previous = _route[index];
            }
            return Mathf.Clamp01(1f - remaining / _routeLength);
        }

        private static bool Arrived(Vector3 body, Vector3 waypoint, bool last)
        {
            // Intermediate waypoints need the body within 2 cm in 3D; the last needs 2 cm
            // horizontally and 8 cm vertically.
            float dx = body.x - waypoint.x;
            float dz = body.z - waypoint.z;
            float flat = Mathf.Sqrt(dx * dx + dz * dz);
            if (!last)
            {
                return Vector3.Distance(body, waypoint) < 0.02f;
            }
            return flat < 0.02f && Mathf.Abs(body.y - waypoint.y) <= 0.08f;
        }

        private void MoveRoute(float delta, float physicsSeconds)
        {
            Rigidbody body = _body;
            LadderClearance clearance = _clearance;
            // An exit whose landing stops supporting the footprint ends the climb where the body
            // is.
            if (_mode == Mode.Exiting
                && !clearance.SupportedFootprint(_route[_route.Length - 1], _exitIsBottom ? 0.3f : 0.15f, out _))
            {
                Release(Departure.Controlled);
                return;
            }
            // Reached waypoints are skipped, several in one tick if needed.
            while (_routeIndex < _route.Length
                && Arrived(body.position, _route[_routeIndex], _routeIndex == _route.Length - 1))
            {
                _routeIndex++;
            }
            if (_routeIndex >= _route.Length)
            {
                // Finishing an exit releases; finishing a mount starts climbing from a held
                // position.
                if (_mode == Mode.Exiting)
                {
                    Release(Departure.Controlled);
                    return;
                }
                _mode = Mode.Climbing;
                Hold(body.position, physicsSeconds, 0f, LadderRules.Speed);
                return;
            }
            // One tick's step toward the next waypoint at the route speed.
            Vector3 next = Vector3.MoveTowards(body.position, _route[_routeIndex], RouteSpeed() * delta);
            clearance.ClearBlocker();
            if (!clearance.CanMove(body.position, next))
            {
                Hold(body.position, physicsSeconds, 0f, LadderRules.Speed);
                Refuse(FromBlocker(clearance.LastBlocker), clearance.LastBlocker, clearance.LastBlockerName);
                return;
            }
            // The pose speed carries the sign of vertical motion: negative when the step goes down
            // by more than a millimetre.
            float speed = Vector3.Distance(next, body.position) / physicsSeconds;
            Hold(next, physicsSeconds, next.y < body.position.y - 0.001f ? -speed : speed,
                Mathf.Max(LadderRules.Speed, RouteSpeed()));
        }

        private void Hold(Vector3 target, float delta, float poseSpeed, float maximumSpeed)
        {
            // Velocity is the gap over the tick, clamped; a target 0.05 above with a tick of 0.02
            // s asks for 2.5 m/s before the cap.
            Rigidbody body = _body;
            if (!LadderSegment.Finite(target) || !LadderSegment.Finite(body.position))
            {
                // A non-finite target or body position throws, which the callers' handlers turn
                // into a fault release.
                throw new InvalidOperationException("The climb target was not finite.");
            }
            Vector3 velocity = Vector3.ClampMagnitude((target - body.position) / delta, maximumSpeed);
            // Gravity is switched off while held; _wrotePhysics tells Release to restore it.
            body.useGravity = false;
            body.linearVelocity = velocity;
            _commanded = velocity;
            body.angularVelocity = Vector3.zero;
            _wrotePhysics = true;
            // The body turns to face the ladder at up to 360 degrees per second.
            body.MoveRotation(Quaternion.RotateTowards(body.rotation, Quaternion.LookRotation(Toward()),
                360f * LadderRules.FrameSeconds(delta)));
            _lastControlledHeight = body.position.y;
            _lastControlledPosition = target;
            // The fall reference follows the body so a later drop measures only the fall after
            // letting go.
            _motor.SetFallReference(_player, body.position.y);
            _poseSpeed = poseSpeed;
        }

        private float ReadInput(Player player)
        {
            // Climb input is the forward share of the move along the flattened look; a
            // near-vertical look uses the direction toward the ladder.
            Vector3 move = _motor.MoveDirection(player);
            Vector3 look = player.GetLookDir();
            look.y = 0f;
            if (!LadderSegment.Finite(move) || !LadderSegment.Finite(look))
            {
                return 0f;
            }
            if (look.sqrMagnitude < 0.001f)
            {
                look = Toward();
            }
            return LadderRules.Input(Vector3.Dot(move, look.normalized), false);
        }

        private static bool Free(Player player, bool attached = false)
        {
            // Free means not dead, teleporting, attached, in bed, riding, in a cutscene, debug
            // flying, dodging, knocked back or staggering.
            if (player.IsDead() || player.IsTeleporting() || player.IsAttached() || player.InBed()
                || player.IsRiding() || player.InCutscene() || player.IsDebugFlying())
            {
                return false;
            }
            // An attack blocks unless the climber is attached and the attack is a build action.
            if (player.InAttack() && !(attached && BuildAction(player)))
            {
                return false;
            }
            if (player.InDodge() || player.IsKnockedBack() || player.IsStaggering())
            {
                return false;
            }
            // Attached climbers may be in a minor action; mounting requires none.
            return attached || !player.InMinorAction();
        }

        private static bool BuildAction(Player player)
        {
            return ClimbControls.IsNativeBuildAction(player.InPlaceMode(), HoldsBuildTool(player), player.InAttack());
        }

        // ---- Release ----

        private void Release(Departure departure)
        {
            Release(departure, Vector3.zero);
        }

        private void Release(Departure departure, Vector3 direction)
        {
            // Ends the climb with the given departure; a push uses the direction as the new
            // velocity and a jump uses it as the horizontal heading.
            Player player = _player;
            Rigidbody body = _body;
            LadderClearance clearance = _clearance;
            Mode previous = _mode;
            // The mode turns Off before anything that can throw, so IsClimbing is false for the
            // rest of the release.
            _mode = Mode.Off;
            if (previous != Mode.Off)
            {
                try
                {
                    _log("Ladder released: " + departure + " from " + previous + " (" + _gait + ").");
                }
                catch { }
            }
            bool owner = false;
            try
            {
                owner = _view != null && _view.IsValid() && _view.IsOwner();
            }
            catch { }
            // A non-external departure is downgraded to external when the body is gone, kinematic,
            // the player is dead, or the body is more than TakeoverDistance from the controlled
            // target.
            if (departure != Departure.External)
            {
                try
                {
                    if (body == null || body.isKinematic || player == null || player.IsDead()
                        || Vector3.Distance(body.position, _lastControlledPosition) > TakeoverDistance)
                    {
                        departure = Departure.External;
                    }
                }
                catch
                {
                    departure = Departure.External;
                }
            }
            // Every release starts the remount cooldown, including ones that ended nothing.
            _cooldown = ClimbPolicy.RemountDelay;
            // Only jump, push and drop record the depart frame used to hold back interact.
            if (previous != Mode.Off && departure != Departure.External && departure != Departure.Controlled)
            {
                _departFrame = Time.frameCount;
            }
            // The presenter hears the end reason once per climb that was active.
            if (previous != Mode.Off)
            {
                ClimbEnd end = EndReason(departure, player);
                IClimbPresenter presenter = _presenter;
                try
                {
                    presenter?.End(player, end);
                }
                catch (Exception exception)
                {
                    PresenterFault(exception);
                }
            }
            _poseSpeed = 0f;
            _gait = ClimbGait.Hold;
            // The pending step is settled only for an owned, non-external release with both player
            // and body present.
            if (departure == Departure.External || !owner || player == null || body == null)
            {
                _ledger.Discard();
            }
            else
            {
                try
                {
                    SettlePending(player, body.position.y, Time.fixedDeltaTime);
                }
                catch
                {
                    _ledger.Discard();
                }
            }
            try
            {
                // The body is touched only by its owner, and only when the climb wrote physics or
                // the departure was a jump, push or drop.
                if (owner && body != null
                    && (_wrotePhysics || departure == Departure.Jump || departure == Departure.Push
                        || departure == Departure.Drop))
                {
                    if (_wrotePhysics)
                    {
                        body.useGravity = _gravityBefore;
                    }
                    if (departure != Departure.External && player != null)
                    {
                        body.angularVelocity = Vector3.zero;
                        // The fall reference uses the higher of the current and last controlled
                        // heights.
                        _motor.SetFallReference(player, Mathf.Max(body.position.y, _lastControlledHeight));
                        if (departure == Departure.Jump)
                        {
                            // The early return still runs the finally block, so the climb state is
                            // cleared.
                            PoweredJump(player, body, direction);
                            return;
                        }
                        if (departure == Departure.Drop)
                        {
                            // Remove the climb's own commanded velocity; keep whatever else moved the body.
                            Vector3 current = body.linearVelocity;
                            // The climb's own commanded velocity is used only when Hold wrote
                            // physics and it is finite.
                            Vector3 commanded = _wrotePhysics && LadderSegment.Finite(_commanded)
                                ? _commanded : Vector3.zero;
                            ClimbControls.SurvivingCommand(current.x, current.y, current.z,
                                commanded.x, commanded.y, commanded.z,
                                out float x, out float y, out float z);
                            Vector3 remaining = current - new Vector3(x, y, z);
                            if (!LadderSegment.Finite(remaining))
                            {
                                remaining = Vector3.zero;
                            }
                            body.linearVelocity = remaining;
                            _motor.BeginAirborne(player, remaining);
                            return;
                        }
                        // A push sets the direction as the velocity; other departures stop the
                        // body.
                        Vector3 velocity = departure == Departure.Push ? direction : Vector3.zero;
                        body.linearVelocity = velocity;
                        // A controlled release onto support stays grounded; every other case
                        // enters the airborne state.
                        if (departure != Departure.Controlled || clearance == null
                            || !clearance.Supported(body.position))
                        {
                            _motor.BeginAirborne(player, velocity);
                        }
                    }
                }
            }
            finally
            {
                try
                {
                    // The walk pose is restored only by an owned, non-external release.
                    _pose.Clear(owner && departure != Departure.External);
                }
                catch { }
                // Captured references and lists are cleared on every path, including after an
                // exception in the physics handoff.
                _player = null;
                _body = null;
                _view = null;
                _clearance = null;
                _wrotePhysics = false;
                _segments.Clear();
                _positions.Clear();
                _rotations.Clear();
                _spanBottoms.Clear();
                _spanTops.Clear();
                _route = Array.Empty<Vector3>();
            }
        }

        private ClimbEnd EndReason(Departure departure, Player player)
        {
            // A stored hint such as destroyed or fault takes precedence and is used only once.
            ClimbEnd hint = _endHint;
            _endHint = ClimbEnd.None;
            if (hint != ClimbEnd.None)
            {
                return hint;
            }
            switch (departure)
            {
                case Departure.Jump:
                case Departure.Push:
                    return ClimbEnd.Jump;
                case Departure.Drop:
                    return ClimbEnd.Drop;
                case Departure.External:
                    try
                    {
                        if (player == null || ZNetScene.instance == null)
                        {
                            return ClimbEnd.External;
                        }
                        if (player.IsDead())
                        {
                            return ClimbEnd.Death;
                        }
                        if (player.IsTeleporting())
                        {
                            return ClimbEnd.Teleport;
                        }
                    }
                    catch { }
                    return ClimbEnd.External;
                default:
                    // Controlled releases report landed, or disabled when climbing has been turned
                    // off.
                    return Enabled ? ClimbEnd.Landed : ClimbEnd.Disabled;
            }
        }

        private void PoweredJump(Player player, Rigidbody body, Vector3 direction)
        {
            // Jump skill scales both parts; a skill factor of 0.5 gives 1.2 times the force.
            float skill = 1f + player.GetSkillFactor(Skills.SkillType.Jump) * 0.4f;
            Vector3 velocity = Vector3.up * (player.m_jumpForce * skill)
                + direction * ((ClimbPolicy.JumpDepartureSpeed + player.m_jumpForceForward) * skill);
            player.GetSEMan().ApplyStatusEffectJumpMods(ref velocity);
            // A non-finite jump velocity leaves the body still and airborne, without skill gain.
            if (!LadderSegment.Finite(velocity))
            {
                body.linearVelocity = Vector3.zero;
                _motor.BeginAirborne(player, Vector3.zero);
                return;
            }
            player.RaiseSkill(Skills.SkillType.Jump, 1f);
            player.ForceJump(velocity, true);
            _motor.SetWalkVelocity(player, velocity);
            _log("Ladder jump: up " + velocity.y.ToString("0.0", Invariant) + " m/s, away "
                + new Vector2(velocity.x, velocity.z).magnitude.ToString("0.0", Invariant) + " m/s.");
        }

        private void Fault(Exception exception)
        {
            // Fault marks the end reason, then releases as external; if even that throws, the
            // essentials are reset by hand.
            _endHint = ClimbEnd.Fault;
            try
            {
                Release(Departure.External);
            }
            catch
            {
                _mode = Mode.Off;
                _player = null;
                _body = null;
            }
            try
            {
                _log("Ladder traversal stopped (" + Diagnostics.SafeFailure.Brief(exception)
                    + "). Normal control was released.");
            }
            catch { }
        }

        private void Refuse(ClimbRefusal refusal, LadderClearance clearance)
        {
            Refuse(refusal, clearance.LastBlocker, clearance.LastBlockerName);
        }

        private void Refuse(ClimbRefusal refusal, BlockerKind blocker, string name)
        {
            // Maps each refusal to its notice key; a building refusal appends the blocker's name
            // when the probe named a building.
            switch (refusal)
            {
                case ClimbRefusal.OutOfReach:
                    Notice("$cl_msg_reach");
                    return;
                case ClimbRefusal.Unavailable:
                    Notice("$cl_msg_unavailable");
                    return;
                case ClimbRefusal.Building:
                    Notice(blocker == BlockerKind.Building && name.Length > 0
                        ? "$cl_msg_building " + name
                        : "$cl_msg_building");
                    return;
                case ClimbRefusal.OwnLadder:
                    Notice("$cl_msg_ownladder");
                    return;
                case ClimbRefusal.Terrain:
                    Notice("$cl_msg_terrain");
                    return;
                case ClimbRefusal.Actor:
                    Notice("$cl_msg_actor");
                    return;
                case ClimbRefusal.Unchecked:
                    Notice("$cl_msg_unchecked");
                    return;
                case ClimbRefusal.NoLanding:
                    Notice("$cl_msg_nolanding");
                    return;
                case ClimbRefusal.HatchClosed:
                    Notice(HatchClosedNotice);
                    return;
                case ClimbRefusal.CellarClosed:
                    Notice(CellarClosedNotice);
                    return;
                default:
                    Notice("$cl_msg_obstacle");
                    return;
            }
        }

        private void Notice(string message)
        {
            // The same message is shown at most once every two seconds; a different message shows
            // at once and restarts the timer.
            if (message == _lastNotice && _noticeCooldown > 0f)
            {
                return;
            }
            _lastNotice = message;
            _noticeCooldown = 2f;
            MessageHud hud = MessageHud.instance;
            if (hud == null)
            {
                return;
            }
            // Without localization the raw key is shown.
            string text = Localization.instance != null ? Localization.instance.Localize(message) : message;
            hud.ShowMessage(MessageHud.MessageType.Center, text);
        }

        public void Dispose()
        {
            // Releases any climb, then disposes the motor and gives up Current, even if the
            // release throws.
            try
            {
                Release(Departure.Controlled);
            }
            finally
            {
                _motor.Dispose();
                if (ReferenceEquals(Current, this))
                {
                    Current = null;
                }
            }
        }

        /// <summary>
        /// How a climb ended: controlled by the runtime, external takeover, powered jump, unpowered
        /// push, or a drop.
        /// </summary>
        private enum Departure { Controlled, External, Jump, Push, Drop }

        /// <summary>
        /// Off is idle; Mounting and Exiting follow a route, and Climbing moves along the lane.
        /// </summary>
        private enum Mode { Off, Mounting, Climbing, Exiting }

        /// <summary>
        /// Result of TryPlanMount: the chosen face and lane, the mount height, the route to it, and
        /// whether it is an air catch or a top entry.
        /// </summary>
        private struct Plan
        {
            internal LadderFace Face;
            internal float Lane;
            internal float Height;
            internal Vector3[] Route;
            internal bool Airborne;
            internal bool TopEntry;
            internal float Reach;
        }
    }
}
