/*
 * Runs the local player's ladder climb, from the moment a ladder is taken until control is handed
 * back. Use, or a camera raycast in build mode, plans one mount route and commits it. Drive then
 * moves the rigidbody each physics step: first along that route, then up and down the lane from
 * input, and finally along a planned top, bottom or side exit. Update ticks timers and resolves
 * the use key each frame, and Controls and Jump turn the jump and crouch keys into departures. All
 * captured state (player, body, view, clearance, run, segment snapshots, route) is cleared only in
 * Release, which also settles the stamina ledger, restores physics and tells the optional
 * presenter how the climb ended.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using RenroNor.ConcernedLadders.Domain;
using RenroNor.ConcernedLadders.Runtime.Animation;
using RenroNor.Diagnostics;
using RenroNor.Ladders;
using UnityEngine;

namespace RenroNor.ConcernedLadders.Runtime
{
    // Local authority over a mounted climb. The ordinary foot controller and inputs are replaced while the
    // player climbs, and released back to the game at every point by which traversal ended: reaching an
    // exit, a refusal, leaving the owner, landing, jumping or death.
    internal sealed class LadderRuntime : IDisposable
    {
        /// <summary>
        /// Off means no climb. Mounting and Exiting follow the precomputed waypoints in _route
        /// through MoveRoute. Climbing follows the player's input along the lane. IsClimbing is
        /// true for every mode except Off.
        /// </summary>
        private enum Mode
        {
            Off,
            Mounting,
            Climbing,
            Exiting,
        }

        /// <summary>
        /// How a climb ended. External means the body or ownership may no longer belong to this
        /// runtime, so Release skips settling the ledger and leaves velocity alone. Jump, Push and
        /// Drop stamp _departFrame so SuppressInteract swallows the key that caused them. Release
        /// downgrades any other departure to External when the body has left the last held
        /// position.
        /// </summary>
        private enum Departure
        {
            Controlled,
            External,
            Jump,
            Push,
            Drop,
        }

        // The planned mount: a face and lane, a height on the ladder, and the path to stand on.
        private struct Plan
        {
            /// <summary>
            /// The face whose lane the climber uses. When TryPlanMount considers both faces, this
            /// is the first one that yields a clear route.
            /// </summary>
            internal LadderFace Face;
            /// <summary>
            /// Depth offset of the climbing lane, from ClimbPolicy.LaneDepth for this face and the
            /// player's collider radius.
            /// </summary>
            internal float Lane;
            /// <summary>
            /// World height at which climbing starts. After a top entry that drops down the ladder
            /// this is the lowered height, not the landing height.
            /// </summary>
            internal float Height;
            /// <summary>
            /// World-space waypoints. MoveRoute follows them in order after Commit copies them into
            /// _route, and the last one is where Climbing begins.
            /// </summary>
            internal Vector3[] Route;
            /// <summary>
            /// True when the player was not standing supported while planning. Commit then passes
            /// the current height as the fall reference, and the presenter shows an air catch.
            /// </summary>
            internal bool Airborne;
            /// <summary>
            /// Set only when the chosen route ends more than 0.05 m below the landing, meaning the
            /// top-entry drop was taken. Standing at the top alone does not set it.
            /// </summary>
            internal bool TopEntry;
            /// <summary>
            /// The measured mount reach, kept only for the mount log line.
            /// </summary>
            internal float Reach;
        }

        /// <summary>
        /// Heights are world Y in metres. Within TopPlanBand of the run top, an upward climb can
        /// only continue as a planned top exit. TopEntryDrop bounds how far a top entry descends
        /// after reaching the lane.
        /// </summary>
        private const float TopPlanBand = 1.3f;
        private const float TopEntryDrop = 1.3f;
        /// <summary>
        /// Added to the top height for the mount line-of-sight target. Drive also reuses it as the
        /// 0.2 s wait between top-exit planning attempts.
        /// </summary>
        private const float TopEntrySightAbove = 0.2f;
        /// <summary>
        /// Vertical search window above and below a side-exit candidate, passed to
        /// TryLandingSurface.
        /// </summary>
        private const float IntermediateAbove = 1.15f;
        private const float IntermediateBelow = 0.45f;
        /// <summary>
        /// Release treats the body as taken by something else once it is more than this far from
        /// the last position Hold targeted.
        /// </summary>
        private const float TakeoverDistance = 0.5f;
        /// <summary>
        /// When the next step is blocked, a top exit is still attempted from anywhere within this
        /// larger band below the top.
        /// </summary>
        private const float TopBlockedBand = 2.2f;
        /// <summary>
        /// Default velocity clamp for Hold, in m/s. RouteSpeed also falls back to it when a route
        /// has no timed duration.
        /// </summary>
        private const float MaximumSpeed = 1.8f;
        /// <summary>
        /// Lower bound on route speed, so a very short route still finishes in reasonable time.
        /// </summary>
        private const float MinimumTransferSpeed = 0.35f;
        /// <summary>
        /// Footprint probe radii for the landing support check. A bottom step-off must prove a
        /// wider footprint than a side or top exit.
        /// </summary>
        private const float BottomProbeRadius = 0.3f;
        private const float SideProbeRadius = 0.15f;
        /// <summary>
        /// Horizontal speed added to the character's forward jump force in PoweredJump, before the
        /// jump skill multiplier is applied.
        /// </summary>
        private const float JumpAwaySpeed = 3.2f;

        private readonly Action<string> _log;
        private readonly LadderMotor _motor = new LadderMotor();
        /// <summary>
        /// Holds the stamina and rung credit planned for each climbing step. SettlePending turns it
        /// into a real stamina cost and skill gain on the next step, or discards it when the body
        /// was not where the runtime put it.
        /// </summary>
        private readonly ClimbLedger _ledger = new ClimbLedger();
        private readonly LadderWalkPose _pose;
        private readonly LadderSkill _skill;
        /// <summary>
        /// Sections of the current run. The four lists below are parallel to it, index for index,
        /// and are filled together by CaptureSegments.
        /// </summary>
        private readonly List<LadderSegment> _segments = new List<LadderSegment>();
        /// <summary>
        /// Positions and rotations at capture time. Drive and RefreshRun compare them against the
        /// live transforms, with tolerances of 1 cm and 0.25 degrees, to detect a moved section.
        /// </summary>
        private readonly List<Vector3> _positions = new List<Vector3>();
        private readonly List<Quaternion> _rotations = new List<Quaternion>();
        /// <summary>
        /// World bottom and top of each section, NaN where geometry was unavailable. RefreshRun
        /// uses them to find the section that supports the grip.
        /// </summary>
        private readonly List<float> _spanBottoms = new List<float>();
        private readonly List<float> _spanTops = new List<float>();
        /// <summary>
        /// Cache for InReach: the hovered segment, its run, and whether TryRun succeeded. It is
        /// rebuilt when the segment or the global LadderSegment.Revision changes, or after 0.5 s.
        /// </summary>
        private readonly List<LadderSegment> _hoverParts = new List<LadderSegment>();
        private LadderSegment _hoverSegment;
        private LadderGeometry _hoverRun;
        private bool _hoverValid;
        private int _hoverRevision = -1;
        private float _hoverTime;
        /// <summary>
        /// Stamina scale of the step whose cost is in the ledger. It is applied when that cost is
        /// settled on the next step.
        /// </summary>
        private float _plannedScale = 1f;
        /// <summary>
        /// Waypoints of the current mount, exit or return route, with _routeIndex as the next
        /// unreached one. Release resets it to empty.
        /// </summary>
        private Vector3[] _route = Array.Empty<Vector3>();

        /// <summary>
        /// _player is the climbing character. _sessionOwner is the local player that the ledger and
        /// skill record belong to, and Update compares it every frame.
        /// </summary>
        private Player _player;
        private Player _sessionOwner;
        private Rigidbody _body;
        private ZNetView _view;
        private LadderClearance _clearance;
        private LadderGeometry _run;
        /// <summary>
        /// Frame of the last Commit. A use press in that same frame is not taken as a dismount
        /// request.
        /// </summary>
        private int _mountFrame = -1;
        /// <summary>
        /// Tracks the crouch key while climbing. A drop is taken from it only when Controls asks,
        /// and Commit arms it with the crouch state at mount time.
        /// </summary>
        private readonly DropTrigger _drop = new DropTrigger();
        private Mode _mode;
        private LadderFace _face;
        private ClimbGait _gait;
        private int _routeIndex;
        /// <summary>
        /// Last message shown by Notice, used to suppress repeats within its two-second cooldown.
        /// </summary>
        private string _lastNotice = string.Empty;
        private bool _enabled = true;
        /// <summary>
        /// Frame of the last Jump, Push or Drop departure, read by SuppressInteract.
        /// </summary>
        private int _departFrame = -1;
        /// <summary>
        /// _runRevision is the LadderSegment.Revision the run was last checked against. The two
        /// profile keys tie the cached rung profiles to _geometryRevision and _session, so a new
        /// climb or a refreshed run rebuilds them.
        /// </summary>
        private int _runRevision = -1;
        private int _profilesRevision = -1;
        private int _profilesSession = -1;
        // The lane and ladder measures resolved when the climb was committed.
        private float _laneDepth;
        /// <summary>
        /// Midpoint between the back and front face depths, sent to the presenter as the ladder
        /// plane.
        /// </summary>
        private float _plane;
        private float _pitch;
        /// <summary>
        /// Grip is taken at 85% of the clearance height. _hangLowest is the lowest feet height at
        /// which that grip still reaches the run, as computed by ClimbPolicy.LowestHang.
        /// </summary>
        private float _gripHeight;
        private float _hangLowest;
        // The ladder height held when stepping off, so a failed transfer can carry the grip back
        // without recalculating it from where the body has since moved.
        private float _transferStartHeight;
        /// <summary>
        /// useGravity as it was at Commit. _wrotePhysics records whether Hold has changed the body
        /// since then, so Release restores gravity only after it was actually written.
        /// </summary>
        private bool _gravityBefore;
        private bool _wrotePhysics;
        /// <summary>
        /// Set to 0.4 s by every release. While it is above zero, MayAdmit and TryBuildModeMount
        /// refuse a new mount.
        /// </summary>
        private float _cooldown;
        /// <summary>
        /// Seconds until the next check for a competing foreman motor, which runs once a second.
        /// </summary>
        private float _compatibilityTimer;
        /// <summary>
        /// Speed handed to the walk pose. It is signed when set from a route step, so descending
        /// routes give negative values.
        /// </summary>
        private float _poseSpeed;
        /// <summary>
        /// Last result of HasForemanMotor. MustRelease sees it, so a detected conflict also ends
        /// the climb on the physics side.
        /// </summary>
        private bool _foremanConflict;
        /// <summary>
        /// Throttles top-exit planning to one attempt every 0.2 s while the climber presses upward
        /// near the top.
        /// </summary>
        private float _topPlanTimer;
        /// <summary>
        /// Where and how high Hold last aimed the body. Drift from _lastControlledPosition marks
        /// the body as moved by something else.
        /// </summary>
        private float _lastControlledHeight;
        private Vector3 _lastControlledPosition;
        /// <summary>
        /// The velocity Hold last wrote. A drop subtracts it, so only motion the climb did not
        /// command is inherited.
        /// </summary>
        private Vector3 _commanded;
        private IClimbPresenter _presenter;
        private float _noticeCooldown;
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        /// <summary>
        /// Buffer for 64 hits. TryBuildModeMount abandons the cast when it is full, since the
        /// nearest hit may have been cut off.
        /// </summary>
        private readonly RaycastHit[] _buildHover = new RaycastHit[64];
        /// <summary>
        /// _session increases with each Commit, and _geometryRevision with each adopted run
        /// refresh. Both travel in every presentation frame so the presenter can tell climbs and
        /// geometry apart.
        /// </summary>
        private int _session;
        private int _discontinuity;
        private int _geometryRevision;
        private RungProfile[] _profiles;
        /// <summary>
        /// Presentation sampling: a running sample number, total vertical travel while climbing,
        /// and the Y and mode of the previous sample.
        /// </summary>
        private long _sample;
        private float _travel;
        private float _lastSampleY;
        private Mode _lastSampleMode;
        /// <summary>
        /// These flags pick the presented motion and the route duration. The exit flags are set by
        /// whichever exit planner last ran.
        /// </summary>
        private bool _mountAirborne;
        private bool _exitIsTop;
        private bool _exitIsBottom;
        private bool _mountFromTop;
        /// <summary>
        /// Start point, leading rise and total length of the current route, measured by BeginRoute
        /// and used for progress.
        /// </summary>
        private Vector3 _routeStart;
        private float _routeRise;
        private float _routeLength;
        /// <summary>
        /// A specific end reason set just before a release (destroyed ladder or fault). EndReason
        /// consumes it once, ahead of the reason derived from the departure.
        /// </summary>
        private ClimbEnd _endHint = ClimbEnd.None;

        /// <summary>
        /// Target durations for routed transitions. RouteSpeed divides route length by them, so a
        /// 0.9 m route over 0.45 s moves at 2 m/s.
        /// </summary>
        private const float TopExitSeconds = 0.45f;
        private const float SideExitSeconds = 0.45f;
        private const float BottomStepSeconds = 0.45f;
        private const float TopEntrySeconds = 0.45f;
        private const float QuickSeconds = 0.45f;
        /// <summary>
        /// Speed cap for routes whose duration is at most QuickSeconds. With every duration at 0.45
        /// s, this cap applies to all timed routes.
        /// </summary>
        private const float QuickRouteSpeed = 6f;
        private const float NoLandingStop = 1.3f;

        // The runtime installed for this client.
        internal static LadderRuntime Current { get; private set; }

        /// <summary>
        /// True for Mounting, Climbing and Exiting alike, so input interception begins on the mount
        /// route, before the lane is reached.
        /// </summary>
        internal bool IsClimbing => _mode != Mode.Off;
        internal bool Ready => _motor.Ready;

        /// <summary>
        /// Turning this off mid-climb releases at once as Controlled. EndReason then reports
        /// Disabled instead of Landed.
        /// </summary>
        internal bool Enabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                if (!value && IsClimbing)
                    Release(Departure.Controlled);
            }
        }

        /// <summary>
        /// The log and skill are required. The walk pose writes to the same log.
        /// </summary>
        internal LadderRuntime(Action<string> log, LadderSkill skill)
        {
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _skill = skill ?? throw new ArgumentNullException(nameof(skill));
            _pose = new LadderWalkPose(log);
        }

        internal void SetPresenter(IClimbPresenter presenter) => _presenter = presenter;

        /// <summary>
        /// Only one runtime may be Current, although the same instance may install again. The
        /// return value is the motor's install result, and Current is set before that install is
        /// attempted.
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

        // ------------------------------------------------------------------------------ the frame

        internal void Update(float deltaTime)
        {
            // All local climb timers share this frame domain.
            float frame = LadderRules.FrameSeconds(deltaTime);
            // All three countdowns stop at zero rather than going negative.
            _cooldown = Mathf.Max(0f, _cooldown - frame);
            _noticeCooldown = Mathf.Max(0f, _noticeCooldown - frame);
            _topPlanTimer = Mathf.Max(0f, _topPlanTimer - frame);

            // A climb record is personal: a different character must not inherit an earlier player's
            // unsettled rungs.
            if (!ReferenceEquals(Player.m_localPlayer, _sessionOwner))
            {
                // Runs whenever the local player reference changes, including to or from null. Any
                // planned stamina or rung credit from the earlier character is dropped.
                _ledger.Reset();
                _skill.Forget();
                _sessionOwner = Player.m_localPlayer;
            }

            // Presenter work is outside the gameplay transaction. If it fails it is disposed for the
            // remaining lifetime; climbing continues normally.
            try { _presenter?.Update(frame); }
            catch (Exception exception) { PresenterFault(exception); }

            // Off the ladder, the only per-frame work is the build-mode mount path.
            if (!IsClimbing)
            {
                TryBuildModeMount();
                return;
            }

            try
            {
                // Losing any precondition (the climber is no longer the local player, no scene,
                // disabled, lost ownership or a blocking state) ends the climb as External. The
                // ledger is then discarded and velocity is left as it is.
                if (_player == null || !ReferenceEquals(Player.m_localPlayer, _player)
                    || ZNetScene.instance == null || !Enabled
                    || _view == null || !_view.IsValid() || !_view.IsOwner() || !Free(_player, true))
                {
                    Release(Departure.External);
                    return;
                }

                // Another movement owner on the body ends the climb.
                _compatibilityTimer -= frame;
                // Checking once a second keeps the motor scan out of most frames. A conflict ends
                // the climb as Controlled, with a notice.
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

                bool input = _motor.TakesInput(_player);
                bool focus = GameplayFocus(_player);
                // The drop trigger receives both the held state and this frame's press. The drop
                // itself is taken only in Controls.
                _drop.Observe(CrouchHeld(), focus);
                _drop.Press(CrouchPressed(), focus);
                // Only the Use result is acted on here. Jump and crouch become departures in
                // Controls and Jump, which run in the character's movement path.
                ClimbAction action = ClimbControls.Resolve(focus, JumpPressed(), CrouchPressed(), UsePressed(),
                    _player.InPlaceMode());
                // Use asks for a dismount only while Climbing, never in the mount frame, and not
                // while another interactable is hovered, since that press belongs to it. A failed
                // dismount tells the player there is no landing.
                if (_mode == Mode.Climbing && action == ClimbAction.Use
                    && Time.frameCount != _mountFrame && !HoversInteractable(_player) && !TrySafeDismount())
                    Notice("$cl_msg_nolanding");

                // While exiting, the route's own speed drives the walk pose. Otherwise a
                // presenter, or a player who is not taking input, holds the pose at zero.
                _pose.Apply(_mode == Mode.Exiting ? _poseSpeed : _presenter != null || !input ? 0f : _poseSpeed);
            }
            catch (Exception exception) { Fault(exception); }
        }

        /// <summary>
        /// Use is ignored while the radial menu is open.
        /// </summary>
        private static bool UsePressed() =>
            (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse")) && !Hud.InRadial();

        private static bool JumpPressed() =>
            ZInput.GetButtonDown("Jump") || ZInput.GetButtonDown("JoyJump");

        /// <summary>
        /// In placement mode a use press casts a ray 50 m from the camera along its forward vector,
        /// and mounts the nearest ladder segment whose hit point is within the player's interact
        /// distance of the eyes.
        /// </summary>
        private void TryBuildModeMount()
        {
            try
            {
                Player player = Player.m_localPlayer;
                // A jump pressed in the same frame, an active cooldown or an unready motor cancels
                // the build-mode mount before any cast.
                if (player == null || !player.InPlaceMode() || _cooldown > 0f || !_motor.Ready || !UsePressed() || JumpPressed() || !GameplayFocus(player) || GameCamera.instance == null)
                    return;
                int mask = _motor.InteractMask(player);
                // A mask of -1 from the motor aborts the cast.
                if (mask == -1) return;
                Transform camera = GameCamera.instance.transform;
                int count = Physics.RaycastNonAlloc(camera.position, camera.forward, _buildHover, 50f, mask);
                if (count >= _buildHover.Length) return;
                float best = float.MaxValue;
                RaycastHit? chosen = null;
                for (int i = 0; i < count && i < _buildHover.Length; i++)
                {
                    RaycastHit hit = _buildHover[i];
                    if (hit.collider == null) continue;
                    Rigidbody owner = hit.collider.attachedRigidbody;
                    // Hits on the player's own rigidbody are skipped. Among equal distances the
                    // earlier hit is kept, because only a strictly nearer hit replaces it.
                    if (owner != null && ReferenceEquals(owner.gameObject, player.gameObject)
                        || hit.distance >= best) continue;
                    best = hit.distance;
                    chosen = hit;
                }
                if (!chosen.HasValue) return;
                // The segment is looked up on the collider's parents, so any child collider of a
                // ladder section counts as a hit on it.
                LadderSegment segment = chosen.Value.collider.GetComponentInParent<LadderSegment>();
                if (segment == null || Vector3.Distance(player.GetEyePoint(), chosen.Value.point) >= player.m_maxInteractDistance)
                    return;
                Use(segment);
            }
            catch (Exception exception) { Fault(exception); }
        }

        // -------------------------------------------------------------------- controls and gaze

        private static bool CrouchPressed() => ZInput.GetButtonDown("Crouch") || ZInput.GetButtonDown("JoyCrouch");
        private static bool CrouchHeld() => ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch");

        // Consumes jump and crouch while climbing and turns them into a departure.
        internal void Controls(Player player, Vector3 movedir, ref bool jump, ref bool crouch)
        {
            // Only the character that is climbing is affected; every other character keeps its
            // native inputs.
            if (!IsClimbing || _player == null || !ReferenceEquals(player, _player)) return;
            try
            {
                bool focus = GameplayFocus(player);
                // Without gameplay focus only the held crouch state is observed, and no drop press
                // is taken.
                if (!focus) _drop.Observe(CrouchHeld(), false);
                bool pressed = focus && _drop.Take(crouch);
                ClimbAction action = ClimbControls.Resolve(focus, jump, pressed, false, false);
                // Both native flags are cleared whatever the action, so the ordinary controller
                // never jumps or crouches while the climb owns the body.
                jump = false;
                crouch = false;
                // The jump uses the keys of this tick, turned camera-relative, rather than reading
                // the motor's direction again.
                if (action == ClimbAction.Jump) JumpOff(player, CameraRelative(player, movedir));
                else if (action == ClimbAction.Drop) DropOff(player);
            }
            catch (Exception exception) { Fault(exception); }
        }

        // Turns the movement keys into a flat world direction relative to where the player looks.
        private static Vector3 CameraRelative(Player player, Vector3 movedir)
        {
            // Example: looking due north (0,0,1) with only the right key (x = 1) gives Cross(up,
            // north) = (1,0,0), which points east, to the player's right.
            Vector3 front = player.GetLookDir();
            front.y = 0f;
            // Non-finite input or a near-vertical look yields no direction, which leaves the
            // departure to fall back to straight away from the ladder.
            if (!LadderSegment.Finite(movedir) || !LadderSegment.Finite(front) || front.sqrMagnitude < 1e-6f) return Vector3.zero;
            front.Normalize();
            return movedir.z * front + movedir.x * Vector3.Cross(Vector3.up, front);
        }

        private bool GameplayFocus(Player player) =>
            _motor.TakesInput(player) && !InventoryGui.IsVisible() && !Hud.InRadial() && !Hud.IsPieceSelectionVisible();

        internal bool SuppressInteract()
        {
            // A successful departure consumes its key; interaction must not receive that key in the same
            // frame. Ordinary off-ladder interactions remain untouched.
            if (Time.frameCount == _departFrame) return true;
            // Only jump and crouch are swallowed while climbing with focus. Crouch is swallowed
            // only while the drop trigger is armed or pending, because those are the presses
            // Controls turns into departures.
            if (!IsClimbing || _player == null || !GameplayFocus(_player)) return false;
            return JumpPressed() || CrouchPressed() && (_drop.Armed || _drop.Pending);
        }

        private static bool HoversInteractable(Player player)
        {
            GameObject hover = player.GetHoverObject();
            return hover != null && hover.GetComponentInParent<Interactable>() != null;
        }

        // Whether the local player can take the given ladder from where they stand. The run is cached
        // briefly per hovered segment.
        internal bool InReach(LadderSegment segment)
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null || segment == null) return false;
                // The run is rebuilt when a different segment is hovered, when any ladder changes
                // the global revision, or when the cached result is older than 0.5 s.
                if (!ReferenceEquals(segment, _hoverSegment) || _hoverRevision != LadderSegment.Revision || Time.time - _hoverTime > 0.5f)
                {
                    _hoverSegment = segment;
                    _hoverRevision = LadderSegment.Revision;
                    _hoverTime = Time.time;
                    _hoverValid = LadderSegment.TryRun(segment, _hoverParts, out _hoverRun);
                    // _hoverParts is scratch space for TryRun. Only the run geometry and its
                    // validity are kept.
                    _hoverParts.Clear();
                }
                CapsuleCollider capsule = player.GetCollider();
                if (!_hoverValid || capsule == null) return false;
                // World-space capsule height, so a scaled character is measured at its real size.
                float requestedHeight = capsule.height * Mathf.Abs(capsule.transform.lossyScale.y);
                LadderGeometry geometry = _hoverRun;
                // Standing on a ladder section does not count as supported, so a player balanced
                // on another ladder is judged as airborne.
                return ClimbPolicy.InReach(Reach(geometry, segment, player.transform.position,
                    requestedHeight, player.IsOnGround() && !StandsOnLadder(player)));
            }
            catch { return false; }
        }

        // How far the feet and hands are from the ladder, measured against its middle plane. Whether the
        // player stands supported on a floor is passed on to the policy.
        private static float Reach(in LadderGeometry geometry, LadderSegment segment, Vector3 feet,
            float capsuleHeight, bool supported)
        {
            // Hands are placed at 72% of the capsule height. For a 1.8 m capsule that is about
            // 1.30 m above the feet.
            Vector3 hands = feet + Vector3.up * (capsuleHeight * 0.72f);
            // Distances are measured against the midpoint of the two face depths, with half a rung
            // pitch passed to the policy as tolerance.
            float plane = (segment.BackFaceDepth + segment.FrontFaceDepth) * 0.5f;
            return ClimbPolicy.MountReach(geometry, LadderSegment.Point(feet), LadderSegment.Point(hands),
                plane, segment.RungPitch * 0.5f, supported);
        }

        // --------------------------------------------------------------------------- mounting

        // Use takes the ladder wherever it has been struck, or asks for a dismount while climbing.
        internal bool Use(LadderSegment segment)
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null || ZNetScene.instance == null) return false;
                // A true return means the press was consumed, including refusals that show a
                // notice. False is returned only when there is no player or scene, or the player
                // is not taking input, which leaves the press to other handlers.
                if (!_motor.Ready) { Notice("$cl_msg_startup"); return true; }
                if (!Enabled) { Notice("$cl_msg_disabled"); return true; }
                if (!_motor.TakesInput(player)) return false;
                // While already climbing, Use asks for a dismount. The mount frame and a
                // simultaneous jump are excluded, and a failed dismount shows the no-landing
                // notice.
                if (IsClimbing) { if (Time.frameCount != _mountFrame && !JumpPressed() && !TrySafeDismount()) Notice("$cl_msg_nolanding"); return true; }
                // A jump pressed in the same frame never starts a climb; the key is consumed.
                if (JumpPressed()) return true;

                // Refuse before any state is captured, so nothing has to be unwound around it.
                _foremanConflict = _motor.HasForemanMotor();
                if (_foremanConflict)
                {
                    Notice("$cl_msg_foreman");
                    return true;
                }

                Rigidbody body = player.GetComponent<Rigidbody>();
                ZNetView view = player.GetComponent<ZNetView>();
                CapsuleCollider capsule = player.GetCollider();
                // MayAdmit receives ownership, the free state and the cooldown. A kinematic body,
                // a missing or invalid view, or a missing collider is refused before it is even
                // consulted.
                if (body == null || body.isKinematic || view == null || !view.IsValid() || capsule == null
                    || !ClimbPolicy.MayAdmit(view.IsOwner(), Free(player), false, _cooldown))
                {
                    Notice("$cl_msg_unavailable");
                    return true;
                }
                LadderGeometry run;
                // TryRun collects the run's sections into _segments. Commit keeps that list, and
                // CaptureSegments snapshots it.
                if (!LadderSegment.TryRun(segment, _segments, out run))
                {
                    Notice("$cl_msg_invalidrun");
                    return true;
                }

                // The clearance measures from the player's capsule at the body position, and is
                // given the run's sections so its blocker reports can refer to them.
                LadderClearance clearance = new LadderClearance(player, capsule, body.position);
                clearance.SetRun(_segments);
                if (!TryPlanMount(player, body, clearance, run, segment, out Plan plan, out ClimbRefusal refusal, out string detail))
                {
                    Refuse(refusal, clearance);
                    _log($"Ladder mount refused: {refusal} ({detail}).");
                    // A refused plan leaves no captured sections behind.
                    _segments.Clear();
                    return true;
                }

                Commit(player, body, view, clearance, run, segment, plan);
                return true;
            }
            catch (Exception exception)
            {
                Fault(exception);
                return true;
            }
        }

        // Choose one face and one route. Only a player standing at the top may be carried to the opposite
        // face; every route is proven clear before it is taken.
        private bool TryPlanMount(Player player, Rigidbody body, LadderClearance clearance, in LadderGeometry run,
            LadderSegment segment, out Plan plan, out ClimbRefusal refusal, out string detail)
        {
            plan = default;
            refusal = ClimbRefusal.None;
            Vector3 feet = body.position;
            // Supported means on the ground, not on a ladder, and with a floor found within 0.35 m
            // below the body.
            bool supported = player.IsOnGround() && !StandsOnLadder(player)
                && clearance.TryFloorBelow(body.position, 0.35f, out _);
            float reach = Reach(run, segment, feet, clearance.Height, supported);
            float grip = clearance.Height * 0.85f;
            float pitch = segment.RungPitch * 0.5f;
            // Lowest feet height at which the 85% grip still reaches the run, using half a rung
            // pitch.
            float lowest = ClimbPolicy.LowestHang(run.Bottom.Y, pitch, grip);
            // The nearest face is decided by which side of the two face depths the feet lie on.
            LadderFace nearest = ClimbPolicy.FaceOf(run.ReachFrom(LadderSegment.Point(feet)), segment.BackFaceDepth, segment.FrontFaceDepth);
            detail = $"reach={reach.ToString("0.00", Invariant)} supported={supported} vy={body.linearVelocity.y.ToString("0.00", Invariant)} face={nearest} height={(feet.y - run.Bottom.Y).ToString("0.00", Invariant)}";
            if (!ClimbPolicy.InReach(reach))
            {
                refusal = ClimbRefusal.OutOfReach;
                return false;
            }
            // A top entry needs a supported stand no more than 0.3 m below the run top. Example:
            // top at 4.0 and feet at 3.75 qualify, so both faces are tried, nearest first.
            bool topEntry = supported && feet.y >= run.Top.Y - 0.3f;
            LadderFace[] faces = topEntry ? new[] { nearest, Opposite(nearest) } : new[] { nearest };
            Vector3 look = feet + Vector3.up * (clearance.Height * 0.72f);
            ClimbRefusal first = ClimbRefusal.None;
            foreach (LadderFace face in faces)
            {
                // The blocker is cleared per face, so the cause recorded for each face comes from
                // that face's own queries.
                clearance.ClearBlocker();
                float lane = ClimbPolicy.LaneDepth(face, clearance.Radius, segment.BackFaceDepth, segment.FrontFaceDepth);
                // Standing, the start height is the feet height bounded by the lowest hang and the
                // top. In the air, GrabHeight chooses where the hands catch.
                float height = supported
                    ? Mathf.Clamp(feet.y, lowest, run.Top.Y)
                    : ClimbPolicy.GrabHeight(feet.y, lowest, run.Top.Y);
                // A top entry may drop down the ladder after reaching the lane.
                float topLowest = Mathf.Max(lowest, run.Top.Y - TopEntryDrop);
                Vector3 desiredLanding = LanePoint(run, lane, height);
                if (supported)
                {
                    // A supported mount whose start is more than 0.75 m above the feet is out of
                    // reach. This happens when the feet stand well below the lowest hang.
                    if (height - feet.y > 0.75f) { first = Keep(first, ClimbRefusal.OutOfReach); continue; }
                    // A floor found within 0.5 m below a point 0.3 m above the landing, and higher
                    // than the landing, raises the landing onto it, though never above the run
                    // top. The climbing height itself stays unchanged.
                    if (clearance.TryFloorBelow(desiredLanding + Vector3.up * 0.3f, 0.5f, out float landHeight)
                        && landHeight > desiredLanding.y)
                    {
                        if (landHeight <= run.Top.Y) desiredLanding.y = landHeight;
                    }
                }
                else if (!(player.IsSwimming()
                    ? ClimbPolicy.SwimAlignmentAllowed(new Vector2(desiredLanding.x - feet.x, desiredLanding.z - feet.z).magnitude, height - feet.y)
                    : ClimbPolicy.AirAlignmentAllowed(new Vector2(desiredLanding.x - feet.x, desiredLanding.z - feet.z).magnitude, height - feet.y)))
                { first = Keep(first, ClimbRefusal.OutOfReach); continue; }
                // A top entry looks at a point 0.2 m above the top. Otherwise eye height is kept
                // at least half a pitch inside both ends, on the ladder's middle plane.
                float lookHeight = topEntry ? run.Top.Y + TopEntrySightAbove
                    : Mathf.Clamp(look.y, run.Bottom.Y + pitch, run.Top.Y - pitch);
                Vector3 sight = LanePoint(run, (segment.BackFaceDepth + segment.FrontFaceDepth) * 0.5f, lookHeight);
                if (!clearance.HasLineOfSight(look, sight)) { first = Keep(first, FromBlocker(clearance.LastBlocker)); continue; }
                // A top entry also needs standing room in the lane 1 m below the top, or at the
                // bottom for a shorter run.
                if (topEntry && !clearance.HasRoom(LanePoint(run, lane, Mathf.Max(run.Bottom.Y, run.Top.Y - 1f))))
                { first = Keep(first, FromBlocker(clearance.LastBlocker)); continue; }
                // Landing depth at the feet's sideways position, so a depth-first route corrects
                // depth before it moves sideways.
                Vector3 alignment = DepthFirst(run, lane, feet, desiredLanding);
                Vector3[] route = null;
                if (supported)
                {
                    // Lift a little, move across (directly or depth first), then settle; a top entry may
                    // drop afterwards.
                    foreach (float rise in new[] { 0.06f, 0.3f })
                    {
                        float riseHeight = Mathf.Max(feet.y, desiredLanding.y) + rise;
                        Vector3[] direct =
                        {
                            new Vector3(feet.x, riseHeight, feet.z),
                            new Vector3(desiredLanding.x, riseHeight, desiredLanding.z),
                            desiredLanding,
                        };
                        Vector3[] depthFirst =
                        {
                            new Vector3(feet.x, riseHeight, feet.z),
                            new Vector3(alignment.x, riseHeight, alignment.z),
                            new Vector3(desiredLanding.x, riseHeight, desiredLanding.z),
                            desiredLanding,
                        };
                        // The drop is offered only when the lowered height lies more than 5 cm
                        // below the landing.
                        if (topEntry && topLowest < desiredLanding.y - 0.05f)
                        {
                            Vector3 dropped = LanePoint(run, lane, topLowest);
                            Vector3[] dropFirst = { direct[0], direct[1], desiredLanding, dropped };
                            Vector3[] dropThen = { depthFirst[0], depthFirst[1], depthFirst[2], desiredLanding, dropped };
                            if (clearance.CanFollow(feet, dropFirst)) { route = dropFirst; height = topLowest; break; }
                            if (clearance.CanFollow(feet, dropThen)) { route = dropThen; height = topLowest; break; }
                        }
                        if (clearance.CanFollow(feet, direct)) { route = direct; break; }
                        if (clearance.CanFollow(feet, depthFirst)) { route = depthFirst; break; }
                    }
                }
                else if (clearance.CanMove(feet, desiredLanding)) route = new[] { desiredLanding };
                else if (clearance.CanFollow(feet, new[] { new Vector3(alignment.x, feet.y, alignment.z), desiredLanding }))
                    route = new[] { new Vector3(alignment.x, feet.y, alignment.z), desiredLanding };
                if (route == null) { first = Keep(first, FromBlocker(clearance.LastBlocker)); continue; }
                bool topDrop = topEntry && route.Length > 0 && route[route.Length - 1].y < desiredLanding.y - 0.05f;
                plan = new Plan
                {
                    Face = face, Lane = lane, Height = topDrop ? topLowest : height, Route = route,
                    Airborne = !supported, Reach = reach, TopEntry = topDrop,
                };
                return true;
            }
            // The first cause recorded across the faces is reported. Every failed face records
            // one, so Obstacle is only the fallback.
            refusal = first == ClimbRefusal.None ? ClimbRefusal.Obstacle : first;
            detail += $" blocker={clearance.LastBlocker}:{clearance.LastBlockerName}";
            return false;
        }

        private static bool StandsOnLadder(Player player)
        {
            Collider ground = player.GetLastGroundCollider();
            return ground != null && ground.GetComponentInParent<LadderSegment>() != null;
        }

        /// <summary>
        /// Removes the part of the feet-to-landing offset that lies along the ladder normal.
        /// Example: normal (0,0,1), landing at x = 0, z = 0 and feet at x = 1, z = 2 give (1,
        /// landing y, 0).
        /// </summary>
        private static Vector3 DepthFirst(in LadderGeometry run, float lane, Vector3 feet, Vector3 line)
        {
            Vector3 normal = new Vector3(run.StandingSide.X, 0f, run.StandingSide.Z);
            Vector3 toFeet = feet - line;
            toFeet.y = 0f;
            Vector3 sideways = toFeet - normal * Vector3.Dot(toFeet, normal);
            return new Vector3(line.x + sideways.x, line.y, line.z + sideways.z);
        }

        // The first stop is the cause used for the message; later ones cannot replace it.
        private static ClimbRefusal Keep(ClimbRefusal first, ClimbRefusal next) =>
            first == ClimbRefusal.None ? next : first;

        private static LadderFace Opposite(LadderFace face) =>
            face == LadderFace.Front ? LadderFace.Rear : LadderFace.Front;

        /// <summary>
        /// Overflow, a clearance query with too many hits to judge, is reported as Unchecked rather
        /// than as a specific blocker.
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
            // ClimbPositionAt takes the height above the run bottom together with the lane depth.
            // Y is then set to the exact world height asked for.
            Vector3 point = LadderSegment.Vector(run.ClimbPositionAt(height - run.Bottom.Y, lane));
            point.y = height;
            return point;
        }

        // Takes over the body and starts the planned mount route.
        private void Commit(Player player, Rigidbody body, ZNetView view, LadderClearance clearance, in LadderGeometry run,
            LadderSegment segment, Plan plan)
        {
            _player = player;
            _body = body;
            _view = view;
            _clearance = clearance;
            _run = run;
            _face = plan.Face;
            _laneDepth = plan.Lane;
            // These lane measures come from the same segment that was struck, and RefreshRun does
            // not recompute them, apart from the lowest hang.
            _plane = (segment.BackFaceDepth + segment.FrontFaceDepth) * 0.5f;
            _pitch = segment.RungPitch;
            _gripHeight = clearance.Height * 0.85f;
            _hangLowest = ClimbPolicy.LowestHang(run.Bottom.Y, segment.RungPitch * 0.5f, _gripHeight);
            _gait = ClimbGait.Hold;
            // Gravity is saved before any Hold writes, so Release can restore the value the body
            // had before the climb.
            _gravityBefore = body.useGravity;
            _wrotePhysics = false;
            _lastControlledHeight = body.position.y;
            _lastControlledPosition = body.position;
            // Snapshots the sections just collected by TryRun. Drive compares them against the
            // live transforms from the next step on.
            CaptureSegments();
            _route = plan.Route;
            _routeIndex = 0;
            _mode = Mode.Mounting;
            _mountFrame = Time.frameCount;
            _compatibilityTimer = 1f;
            _runRevision = LadderSegment.Revision;
            _commanded = Vector3.zero;
            // The drop trigger starts from the crouch state at mount time.
            _drop.Arm(CrouchHeld());
            // A new session number also forces the rung profiles to be rebuilt on the next
            // publish.
            _session++;
            _discontinuity = 0;
            _geometryRevision = 0;
            _travel = 0f;
            _lastSampleY = body.position.y;
            _lastSampleMode = Mode.Mounting;
            _mountAirborne = plan.Airborne;
            _mountFromTop = plan.TopEntry;
            _endHint = ClimbEnd.None;
            BeginRoute(body.position);
            // Planned credit left over from an earlier climb is dropped, so the new climb starts
            // with an empty ledger.
            _ledger.Discard();
            // An air catch passes the current body height to the motor as the fall reference.
            if (plan.Airborne) _motor.SetFallReference(player, body.position.y);
            _log($"Ladder mounted: {_segments.Count} section(s), {run.Height.ToString("0.00", Invariant)} m run, {plan.Face} face, {(plan.Airborne ? "air catch" : "from a landing")} at {(plan.Height - run.Bottom.Y).ToString("0.00", Invariant)} m, reach {plan.Reach.ToString("0.00", Invariant)} m.");
            _pose.Begin(player);
            Present(true);
            // The hint message is best effort: a failure there never undoes the commit.
            try
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
                    Localization.instance != null ? Localization.instance.Localize("$cl_ladder_hint") : "$cl_ladder_hint",
                    0, null, false, true);
            }
            catch { }
        }

        // ------------------------------------------------------------------------- the physics tick

        // Drives the climbing character for one physics step. Returns whether the climb still owns it.
        internal bool Drive(Character character, float seconds)
        {
            // Returns false for every other character, and for this one once the climb has ended,
            // so native movement runs again.
            if (!IsClimbing || _player == null || !ReferenceEquals(character, _player)) return false;
            try
            {
                Player player = _player;
                Rigidbody body = _body;
                LadderClearance clearance = _clearance;
                bool owner = _view != null && _view.IsValid() && _view.IsOwner();
                bool local = ZNetScene.instance != null && ReferenceEquals(Player.m_localPlayer, player);
                // When any ladder changed, the run is re-examined. A release caused by another
                // owner is taken first, then the run is refreshed, and a failed refresh ends the
                // climb as a destroyed ladder.
                if (_runRevision != LadderSegment.Revision && body != null && clearance != null)
                {
                    float moved = Vector3.Distance(body.position, _lastControlledPosition);
                    if (LadderRules.IsExternalRelease(owner, !player.IsDead(), Free(player, true), local, body.isKinematic, moved))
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

                // A missing or invalid section means the ladder is gone, and any section that
                // moved beyond 1 cm or 0.25 degrees means it is no longer still. Either marks the
                // end as Destroyed.
                bool present = _segments.Count > 0;
                bool still = true;
                for (int i = 0; i < _segments.Count; i++)
                {
                    LadderSegment part = _segments[i];
                    if (part == null || !part.TryGeometry(out _))
                    {
                        present = false;
                        break;
                    }
                    if (Vector3.Distance(part.transform.position, _positions[i]) > 0.01f
                        || Quaternion.Angle(part.transform.rotation, _rotations[i]) > 0.25f)
                    {
                        still = false;
                        break;
                    }
                }
                // drift is NaN when the body is missing. The missing body already triggers the
                // release through the first condition.
                float drift = body != null ? Vector3.Distance(body.position, _lastControlledPosition) : float.NaN;
                bool free = Free(player, true);
                // A changed clearance or any failed rule ends the climb. IsExternalRelease then
                // decides whether the body is handed back as External or as Controlled.
                if (body == null || body.isKinematic || clearance == null || !clearance.IsUnchanged()
                    || LadderRules.MustRelease(Enabled && !_foremanConflict, owner, !player.IsDead(), free, local, present, still, drift))
                {
                    bool external = LadderRules.IsExternalRelease(owner, !player.IsDead(), free, local,
                        body == null || body.isKinematic, drift);
                    if (!present || !still) _endHint = ClimbEnd.Destroyed;
                    Release(external ? Departure.External : Departure.Controlled);
                    return false;
                }

                float frame = LadderRules.FrameSeconds(seconds);
                // A zero or negative step cannot produce a velocity in Hold, so the climb ends
                // instead.
                if (frame <= 0f)
                {
                    Release(Departure.Controlled);
                    return false;
                }
                // The previous step's planned cost is settled against where the body actually is
                // now.
                SettlePending(player, body.position.y, frame);
                // Without focus, during a minor action or during a native build action, the body
                // is held in place but the climb keeps ownership.
                if (!GameplayFocus(player) || player.InMinorAction() || BuildAction(player))
                {
                    Hold(body.position, seconds, 0f, MaximumSpeed);
                    Present(true);
                    return true;
                }

                if (_mode == Mode.Mounting || _mode == Mode.Exiting)
                {
                    // Pushing back toward the ladder during an exit returns to the grip it left.
                    if (_mode == Mode.Exiting && (_exitIsBottom ? ReadInput(player) : -ReadInput(player)) > 0.15f)
                        ReturnToLadder();
                    MoveRoute(frame, seconds);
                    Present(_mode != Mode.Exiting);
                    return IsClimbing;
                }

                float input = ReadInput(player);
                float level = _skill.LearnedLevel(player, frame);
                float staminaScale = StaminaScale(player);
                // The gait depends on input, run intent, the learned level, current stamina and
                // the stamina cost per frame.
                ClimbGait gait = ClimbPolicy.SelectGait(input, _motor.RunIntent(player), level, player.GetStamina(), frame,
                    staminaScale * Game.m_staminaRate);
                float speed = ClimbPolicy.StepSpeed(gait, input);
                _gait = gait;
                float lowest = _hangLowest;
                // Descending near the bottom, a floor within 1.05 m below the body, and no more
                // than 0.75 m below the run bottom, lifts the lowest allowed height onto that
                // floor.
                if (speed < 0f && body.position.y <= _run.Bottom.Y + 0.5f
                    && clearance.TryFloorBelow(body.position, 1.05f, out float floor) && floor >= _run.Bottom.Y - 0.75f)
                    lowest = Mathf.Max(lowest, floor);
                // Next height from the speed and the frame, given the lowest height and the run
                // top as bounds.
                float next = LadderRules.Advance(body.position.y, speed, frame, lowest, _run.Top.Y);
                Vector3 target = LanePoint(_run, _laneDepth, next);

                // Near the top, climbing up only ever leads into a planned top exit.
                if (speed > 0f && body.position.y >= _run.Top.Y - TopPlanBand)
                {
                    if (_topPlanTimer <= 0f)
                    {
                        // Retried every 0.2 s. In between, the climber holds at the current height
                        // rather than climbing past the band.
                        _topPlanTimer = TopEntrySightAbove;
                        if (TryExitTop())
                        {
                            MoveRoute(frame, seconds);
                            Present(false);
                            return IsClimbing;
                        }
                    }
                    // With no top landing found, or while the planner is waiting, the body holds
                    // and the player is told that the top has no exit.
                    Hold(body.position, seconds, 0f, MaximumSpeed);
                    Notice("$cl_msg_notop");
                    Present(true);
                    return true;
                }

                // Descending onto a supported spot with room near the bottom first tries a routed
                // step-off. If that fails, the climb simply releases, and the controlled landing
                // stays on the ground.
                if (speed < 0f && body.position.y <= _run.Bottom.Y + 0.5f
                    && clearance.Supported(body.position) && clearance.HasRoom(body.position))
                {
                    if (TryBottomStepOff())
                    {
                        MoveRoute(frame, seconds);
                        Present(false);
                        return IsClimbing;
                    }
                    Release(Departure.Controlled);
                    return false;
                }

                // At the lowest hang, with no floor to step onto, descending stops and the player
                // is told there is no footing.
                if (speed < 0f && body.position.y <= lowest + 0.03f)
                {
                    Hold(body.position, seconds, 0f, MaximumSpeed);
                    Notice("$cl_msg_nofooting");
                    Present(true);
                    return true;
                }

                // The blocker is cleared first so that LastBlocker describes this move only.
                clearance.ClearBlocker();
                if (!clearance.CanMove(body.position, target))
                {
                    // A blocked descent onto a supported spot with room is handled like reaching
                    // the bottom.
                    if (speed < 0f && clearance.Supported(body.position) && clearance.HasRoom(body.position))
                    {
                        if (TryBottomStepOff())
                        {
                            MoveRoute(frame, seconds);
                            Present(false);
                            return IsClimbing;
                        }
                        Release(Departure.Controlled);
                        return false;
                    }
                    BlockerKind blocker = clearance.LastBlocker;
                    string name = clearance.LastBlockerName;
                    // When a blocked climber is within 2.2 m of the top and pressing up, a top
                    // exit is attempted, sharing the same 0.2 s throttle.
                    if (speed > 0f && body.position.y >= _run.Top.Y - TopBlockedBand && _topPlanTimer <= 0f)
                    {
                        _topPlanTimer = TopEntrySightAbove;
                        if (TryExitTop())
                        {
                            MoveRoute(frame, seconds);
                            Present(false);
                            return IsClimbing;
                        }
                    }
                    Hold(body.position, seconds, 0f, MaximumSpeed);
                    Refuse(FromBlocker(blocker), blocker, name);
                    Present(true);
                    return true;
                }

                // Records this step's gait, height and planned rise. The cost and rung credit are
                // settled on the next step.
                _ledger.Plan(gait, body.position.y, next - body.position.y);
                _plannedScale = staminaScale;
                // The walk pose receives the vertical velocity. The clamp is the larger of the
                // default and the gait's own speed, so fast gaits are not capped at 1.8 m/s.
                Hold(target, seconds, (target.y - body.position.y) / seconds,
                    Mathf.Max(MaximumSpeed, ClimbPolicy.SpeedOf(gait)));
                Present(true);
                return true;
            }
            catch (Exception exception)
            {
                Fault(exception);
                return false;
            }
        }

        // Adopts the run the hands now hold after the ladder changed. Any moved section ends the climb.
        private bool RefreshRun(Vector3 feet, LadderClearance clearance)
        {
            // The revision is marked as handled first. If adoption fails the caller ends the
            // climb, so it is not retried.
            _runRevision = LadderSegment.Revision;
            for (int i = 0; i < _segments.Count; i++)
            {
                LadderSegment part = _segments[i];
                // Null sections are skipped here, and Drive's own check then catches them on this
                // same step.
                if (part == null) continue;
                if (Vector3.Distance(part.transform.position, _positions[i]) > 0.01f
                    || Quaternion.Angle(part.transform.rotation, _rotations[i]) > 0.25f)
                    return false;
            }
            // The section that supports the hands is found from the grip height (feet plus grip)
            // against the captured spans of the old run.
            int section = ClimbControls.SupportingSection(feet.y + _gripHeight, _run.Bottom.Y, _run.Top.Y,
                _spanBottoms.ToArray(), _spanTops.ToArray());
            if (section < 0) return false;
            LadderSegment anchor = _segments[section];
            if (anchor == null || !anchor.TryGeometry(out _)) return false;
            List<LadderSegment> parts = new List<LadderSegment>();
            if (!LadderSegment.TryRun(anchor, parts, out LadderGeometry run)) return false;
            // The new run may have a different bottom, so the lowest hang is recomputed with the
            // same grip.
            float lowest = ClimbPolicy.LowestHang(run.Bottom.Y, anchor.RungPitch * 0.5f, _gripHeight);
            if (!ClimbControls.CanAdoptRun(_run, run, feet.y, lowest)) return false;
            // The run counts as changed only if its membership differs; order is ignored. An
            // unchanged run keeps its snapshots and revision.
            bool changed = parts.Count != _segments.Count;
            for (int i = 0; !changed && i < parts.Count; i++)
                changed = !_segments.Contains(parts[i]);
            if (!changed) return true;
            _segments.Clear();
            _segments.AddRange(parts);
            CaptureSegments();
            _run = run;
            _hangLowest = lowest;
            // A new geometry revision rebuilds the presenter's rung profiles and tells the
            // presenter that the geometry changed.
            _geometryRevision++;
            clearance.SetRun(_segments);
            _log($"Ladder run refreshed while climbing: {_segments.Count} section(s), {run.Height.ToString("0.00", Invariant)} m.");
            return true;
        }

        private void CaptureSegments()
        {
            _positions.Clear();
            _rotations.Clear();
            _spanBottoms.Clear();
            _spanTops.Clear();
            foreach (LadderSegment part in _segments)
            {
                _positions.Add(part.transform.position);
                _rotations.Add(part.transform.rotation);
                // Sections with no valid geometry get NaN spans, which the support search in
                // RefreshRun receives as they are.
                bool valid = part.TryGeometry(out LadderGeometry geometry);
                _spanBottoms.Add(valid ? geometry.Bottom.Y : float.NaN);
                _spanTops.Add(valid ? geometry.Top.Y : float.NaN);
            }
        }

        // Charges stamina and trains the skill for the rungs actually climbed, only while the body is
        // still where this runtime put it.
        private void SettlePending(Player player, float height, float delta)
        {
            // Nothing is planned on the first step after a commit or an exit, because both discard
            // the ledger.
            if (!_ledger.Pending) return;
            bool owner = _view != null && _view.IsValid() && _view.IsOwner();
            Rigidbody body = _body;
            // Credit counts only when the owner still holds a live, non-kinematic body within 0.25
            // m of the last held target. Otherwise it is dropped unpaid.
            bool held = body != null && !body.isKinematic && !player.IsDead()
                && Vector3.Distance(body.position, _lastControlledPosition) <= 0.25f;
            if (!owner || !held)
            {
                _ledger.Discard();
                return;
            }
            // Settle compares the planned move with the current height, and returns the stamina
            // owed and the rungs actually climbed.
            _ledger.Settle(height, _skill.LearnedLevel(player, delta), out float stamina, out int rungs);
            // Scaled by the stamina scale that was in force when the step was planned. Non-finite
            // or non-positive costs are not charged.
            float cost = stamina * _plannedScale;
            if (ClimbPolicy.Finite(cost) && cost > 0f) player.UseStamina(cost);
            if (rungs > 0) _skill.Raise(player, rungs);
        }

        private static float StaminaScale(Player player)
        {
            float drain = 1f;
            // Status effects adjust a run-drain factor that starts at 1. Any exception there
            // leaves it at 1.
            try { player.GetSEMan()?.ModifyRunStaminaDrain(1f, ref drain, Vector3.up, true); }
            catch { drain = 1f; }
            float scale = Game.m_moveStaminaRate * drain;
            // Example: a move stamina rate of 1 and a drain of 0.8 give 0.8. NaN, infinity or a
            // negative result falls back to 1.
            if (!ClimbPolicy.Finite(scale) || !(scale >= 0f)) return 1f;
            return scale;
        }

        // ------------------------------------------------------------------------- presentation

        private void Present(bool attached)
        {
            // Publishing needs a climber. When a presenter is attached, the runtime's own walk
            // pose is silenced except during exits.
            if (_player == null) return;
            if (_presenter != null && _mode != Mode.Exiting) _poseSpeed = 0f;
            Publish(_player);
        }

        private void Publish(Player player)
        {
            IClimbPresenter presenter = _presenter;
            Rigidbody body = _body;
            if (presenter == null || body == null) return;
            try
            {
                Vector3 position = body.position;
                // Travel only accumulates between two consecutive Climbing samples, so route
                // movement during mounts and exits never adds to it.
                float moved = _mode == Mode.Climbing && _lastSampleMode == Mode.Climbing ? position.y - _lastSampleY : 0f;
                // A non-finite sample is dropped before any sampling state changes.
                if (!ClimbPolicy.Finite(moved) || !LadderSegment.Finite(position)) return;
                _travel += moved;
                _lastSampleY = position.y;
                _lastSampleMode = _mode;

                PresentedMotion motion;
                switch (_mode)
                {
                    case Mode.Mounting:
                        motion = _mountAirborne ? PresentedMotion.AirCatch
                            : _mountFromTop ? PresentedMotion.TopEntry : PresentedMotion.Mount;
                        break;
                    case Mode.Exiting:
                        motion = _exitIsTop ? PresentedMotion.TopExit
                            : _exitIsBottom ? PresentedMotion.BottomExit : PresentedMotion.SideExit;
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

                bool routed = _mode == Mode.Mounting || _mode == Mode.Exiting;
                // For routed motion the destination is the last waypoint. Otherwise it is the
                // current position.
                Vector3 destination = routed && _route.Length != 0 ? _route[_route.Length - 1] : position;
                float halfPitch = _pitch * 0.5f;
                NativeActionParts native = NativeOwnership(player);
                // Profiles are rebuilt only when the geometry revision or the session differs from
                // the cached keys.
                if (_profilesRevision != _geometryRevision || _profilesSession != _session)
                {
                    _profiles = BuildProfiles();
                    _profilesRevision = _geometryRevision;
                    _profilesSession = _session;
                }
                // Each frame carries a new sample number. Progress is -1 outside routed motion,
                // and the route start falls back to the current position.
                ClimbPresentationFrame frame = new ClimbPresentationFrame(_session, _discontinuity, _geometryRevision,
                    ++_sample, Time.fixedTime, motion, _gait, _travel, moved, LadderSegment.Point(position), _run, _face,
                    _plane, halfPitch, ClimbPresentationFrame.LastRungOf(_run.Height, halfPitch, _pitch),
                    routed ? PresentedProgress(position) : -1f, LadderSegment.Point(routed ? _routeStart : position),
                    LadderSegment.Point(destination), native, player.InPlaceMode(), !GameplayFocus(player), _profiles);
                presenter.Publish(player, in frame);
            }
            catch (Exception exception) { PresenterFault(exception); }
        }

        private RungProfile[] BuildProfiles()
        {
            RungProfile[] profiles = new RungProfile[_segments.Count];
            for (int i = 0; i < _segments.Count; i++)
            {
                LadderSegment part = _segments[i];
                // A destroyed section keeps its slot with the Wood default, so indices stay
                // aligned with _segments.
                if (part == null)
                {
                    profiles[i] = RungProfile.Wood;
                    continue;
                }
                // Bottom and top are taken in world space from the section's local end points.
                float bottom = part.transform.TransformPoint(part.LocalBottom).y;
                float top = part.transform.TransformPoint(part.LocalTop).y;
                profiles[i] = new RungProfile(bottom, top, part.RungHalfHeight, part.RungHalfDepth, part.RungRadius);
            }
            return profiles;
        }

        /// <summary>
        /// Tells the presenter which parts of the native action to leave alone, from a minor action
        /// and the build tool.
        /// </summary>
        private static NativeActionParts NativeOwnership(Player player) =>
            ClimbControls.Ownership(player.InMinorAction(), HoldsBuildTool(player));

        private static bool HoldsBuildTool(Player player) => player.InPlaceMode();

        private void PresenterFault(Exception exception)
        {
            IClimbPresenter presenter = _presenter;
            // The presenter is detached before it is disposed, so later calls skip it even if
            // Dispose throws. Logging failures are swallowed as well.
            _presenter = null;
            try { presenter?.Dispose(); } catch { }
            try { _log($"Climbing presentation stopped ({SafeFailure.Brief(exception)}); climbing continues."); } catch { }
        }

        // ------------------------------------------------------------------------- jump and drop

        internal bool Jump(Character character)
        {
            // Returns true while this character climbs, even without input, so the native jump
            // never runs.
            if (!IsClimbing || _player == null || !ReferenceEquals(character, _player)) return false;
            try
            {
                if (_motor.TakesInput(_player)) JumpOff(_player);
                return true;
            }
            catch (Exception exception)
            {
                Fault(exception);
                return true;
            }
        }

        private void JumpOff(Player player, Vector3? thisTick = null)
        {
            Rigidbody body = _body;
            // Settles the last planned step before the body leaves the ladder.
            SettlePending(player, body.position.y, Time.fixedDeltaTime);
            Vector3 away = Away();
            // Controls passes the camera-relative keys of this tick. The native jump path reads
            // the motor's move direction instead.
            Vector3 input = thisTick ?? _motor.MoveDirection(player);
            ClimbPolicy.DepartureDirection(input.x, input.z, away.x, away.z, out float x, out float z);
            Vector3 direction = new Vector3(x, 0f, z);
            // If the chosen direction is not straight away, and the point 0.5 m along it and 0.3 m
            // up is blocked, the jump falls back to straight away from the ladder.
            if (direction != away && _clearance != null
                && !_clearance.CanMove(body.position, body.position + direction * 0.5f + Vector3.up * 0.3f))
                direction = away;
            // A powered jump needs no encumbrance, enough jump stamina and a status effect
            // manager. Otherwise the departure is a plain push, and the stamina bar flashes.
            bool powered = !player.IsEncumbered() && player.HaveStamina(player.m_jumpStaminaUsage) && player.GetSEMan() != null;
            if (!powered && Hud.instance != null) Hud.instance.StaminaBarEmptyFlash();
            Release(powered ? Departure.Jump : Departure.Push, direction);
        }

        private void DropOff(Player player)
        {
            // Settles the last planned step before letting go.
            SettlePending(player, _body.position.y, Time.fixedDeltaTime);
            Release(Departure.Drop);
        }

        private Vector3 Away()
        {
            // StandingSide, flattened, points away for the front face and is reversed for the rear
            // face.
            Vector3 side = new Vector3(_run.StandingSide.X, 0f, _run.StandingSide.Z);
            return _face == LadderFace.Front ? side : -side;
        }

        private Vector3 Toward() => -Away();

        // ------------------------------------------------------------------------------ exits

        private bool TryExitTop()
        {
            // Toward() is the direction the climber faces. Primary landings therefore lie past the
            // top in that direction, and line runs across the ladder.
            Vector3 away = Toward();
            Vector3 line = Vector3.Cross(Vector3.up, away);
            Vector3 stand = LadderSegment.Vector(_run.Top);
            Vector3 reference = LanePoint(_run, _laneDepth, _run.Top.Y);
            // Ten frontal candidates: laterals 0, ±0.4 and ±0.8, each at two depths. Eight side
            // candidates follow, each tried at lane height and at the top point, and finally one
            // spot 0.6 m back on the climber's side.
            float radius = _clearance.Radius;
            // Try the front and both sides in a short preference order. Only points that receive a proven
            // standing surface are staged; the route still has to be clear.
            foreach (float lateral in new[] { 0f, 0.4f, -0.4f, 0.8f, -0.8f })
            foreach (float depth in new[] { radius + 0.45f, radius + 0.85f })
                if (TryTopLanding(stand + away * depth + line * lateral)) return true;
            // Example: a 0.6 m wide run and a 0.4 m radius give a side reach of 0.85 m and 1.25 m.
            float sideReach = _run.Width * 0.5f + radius + 0.15f;
            foreach (float sign in new[] { 1f, -1f })
            foreach (float lateral in new[] { sideReach, sideReach + 0.4f })
                if (TryTopLanding(reference + line * (sign * lateral))
                    || TryTopLanding(stand + line * (sign * lateral))) return true;
            return TryTopLanding(reference + Away() * 0.6f);
        }

        // An exact standing surface near the desired point is sufficient for a side exit.
        private bool TryLandingNear(Vector3 desired)
        {
            // Resets both exit flags, so PlanExitTo and the presenter treat this as a side exit.
            _exitIsTop = false; _exitIsBottom = false;
            // Searches 1.15 m above and 0.45 m below the candidate for an exact standing surface.
            if (!_clearance.TryLandingSurface(desired, IntermediateAbove, IntermediateBelow, out Vector3 floor))
            { Landing("side", desired, "no surface"); return false; }
            return PlanExitTo(floor);
        }

        // Step off the bottom onto a surface just behind the feet, nearer first.
        private bool TryBottomStepOff()
        {
            Vector3 feet = _body.position;
            Vector3 away = Away();
            float radius = _clearance.Radius;
            // Candidates lie behind the feet on the climber's side, 0.25 m and then 0.45 m beyond
            // the collider radius. Each is searched 0.35 m above and 0.45 m below.
            foreach (float lateral in new[] { radius + 0.25f, radius + 0.45f })
            {
                _exitIsTop = false; _exitIsBottom = true;
                if (!_clearance.TryLandingSurface(feet + away * lateral, 0.35f, 0.45f, out Vector3 floor))
                    Landing("bottom", feet + away * lateral, "no surface");
                else if (PlanExitTo(floor)) return true;
            }
            // Clears the bottom flag so a later exit attempt does not inherit it.
            _exitIsBottom = false;
            return false;
        }

        private bool TryTopLanding(Vector3 desired)
        {
            // The flags are set before PlanExitTo, which reads them to choose the probe radius and
            // the log label.
            _exitIsTop = true;
            _exitIsBottom = false;
            return _clearance.TryTopSurface(desired, out Vector3 floor) && PlanExitTo(floor);
        }

        // Leaves the ladder onto the best safe surface: straight away if the feet already stand, the top
        // near the top, otherwise the side or back footprint that best matches the camera direction.
        private bool TrySafeDismount()
        {
            // Planned credit is settled before the exit route discards the ledger.
            if (_player != null) SettlePending(_player, _body.position.y, Time.fixedDeltaTime);
            Vector3 feet = _body.position;
            // Feet already standing on a supported spot with room simply release, with no route.
            if (_clearance.Supported(feet) && _clearance.HasRoom(feet))
            {
                Release(Departure.Controlled);
                return true;
            }
            // Within half a metre of the top the top exit is tried first.
            float height = feet.y;
            if (height >= _run.Top.Y - 0.5f && TryExitTop()) return true;
            Vector3 away = Away();
            Vector3 line = Vector3.Cross(Vector3.up, away);
            float radius = _clearance.Radius;
            float sideOffset = _run.Width * 0.5f + radius + 0.15f;
            // Falls back to straight away from the ladder when there is no camera. The look is
            // flattened but not normalised.
            Vector3 look = GameCamera.instance != null ? GameCamera.instance.transform.forward : away;
            look.y = 0f;
            // Eighteen side candidates (two sides, three lateral offsets, three rearward offsets)
            // and two rearward candidates, each scored by how well its direction matches the look,
            // less small distance penalties.
            var footprints = new List<(Vector3 Foot, float Cosine)>();
            float[] lateralOffsets = { sideOffset, sideOffset + 0.4f, sideOffset + 0.8f };
            foreach (float side in new[] { 1f, -1f })
            foreach (float lateral in lateralOffsets)
            foreach (float rearward in new[] { 0f, 0.4f, -0.3f })
                footprints.Add((feet + line * (side * lateral) + away * rearward,
                    Vector3.Dot(line * side, look) - lateral * 0.01f - Mathf.Abs(rearward) * 0.02f));
            float[] exitDepths = { radius + 0.45f, radius + 0.85f };
            foreach (float depth in exitDepths)
                footprints.Add((feet + away * depth, Vector3.Dot(away, look) - 0.05f - depth * 0.01f));
            // Sorted best first. List.Sort is unstable, so equal scores have no fixed order.
            footprints.Sort((a, b) => b.Cosine.CompareTo(a.Cosine));
            foreach (var candidate in footprints)
                if (TryLandingNear(candidate.Foot)) return true;

            return false;
        }

        private static bool LogLandings => ClimbTuning.LogLandingQueries;

        private void Landing(string kind, Vector3 desired, string outcome)
        {
            // Diagnostics run only when landing logging is switched on in tuning.
            if (!LogLandings) return;
            Vector3 feet = _body != null ? _body.position : Vector3.zero;
            try { _log($"Ladder landing {kind} at {desired.ToString("F2")} (feet {feet.ToString("F2")}): {outcome}"); }
            catch { /* diagnostics never decide gameplay */ }
        }

        // One decision for every exit: accept a landing the body can stand on and reach cleanly, or refuse
        // it outright.
        private bool PlanExitTo(Vector3 floor)
        {
            // The label mirrors the flags set by the caller.
            string kind = _exitIsTop ? "top" : (_exitIsBottom ? "bottom" : "side");
            // The landing needs standing room, and a supported footprint of the radius that
            // belongs to its kind of exit.
            if (!_clearance.HasRoom(floor)) { Landing(kind, floor, "refused: no standing room"); return false; }
            // A landing that will not hold would only have the player slip back down.
            if (!_clearance.SupportedFootprint(floor, _exitIsBottom ? BottomProbeRadius : SideProbeRadius,
                out string reason)) { if (LogLandings) Landing(kind, floor, $"refused: unsupported footprint ({reason})"); return false; }

            Vector3 feet = _body.position;
            Vector3 away = Away();
            // Try lifting straight over or backing off first, then lifting, before crossing to the landing.
            float[] backs = { 0f, 0.25f, 0.5f };
            float[] lifts = { 0.06f, 0.3f };
            foreach (float backOffset in backs)
            foreach (float lift in lifts)
            {
                float rise = Mathf.Max(feet.y, floor.y) + lift;
                Vector3 behind = feet + away * backOffset;
                Vector3[] route = backOffset <= 0f
                    ? new[] { new Vector3(feet.x, rise, feet.z), new Vector3(floor.x, rise, floor.z), floor }
                    : new[] { behind, new Vector3(behind.x, rise, behind.z), new Vector3(floor.x, rise, floor.z), floor };
                if (_clearance.CanFollow(feet, route))
                {
                    _route = route;
                    _routeIndex = 0;
                    BeginRoute(feet);
                    // The height to return to is kept within the climbable range, so
                    // ReturnToLadder cannot aim off the run.
                    _transferStartHeight = Mathf.Clamp(feet.y, _hangLowest, _run.Top.Y);
                    _mode = Mode.Exiting;
                    // Exit movement is not charged as climbing.
                    _ledger.Discard();
                    if (LogLandings) Landing(kind, floor, $"accepted (back {backOffset:F2}, lift {lift:F2})");
                    return true;
                }
            }
            Landing(kind, floor, "refused: no clear path");
            return false;
        }

        // Carry the grip back to the height it left. The player asked to stay on the ladder.
        private void ReturnToLadder()
        {
            Vector3 feet = _body.position;
            // Home is the lane point at the height the exit began from, reached by rising 0.06 m
            // above the higher end, crossing and settling.
            Vector3 home = LanePoint(_run, _laneDepth, _transferStartHeight);
            float rise = Mathf.Max(feet.y, home.y) + 0.06f;
            Vector3[] route =
            {
                new Vector3(feet.x, rise, feet.z), new Vector3(home.x, rise, home.z), home,
            };
            // If the way back is blocked the exit simply continues.
            if (!_clearance.CanFollow(feet, route)) return;
            // Back in Mounting, arrival switches to Climbing. It is presented as a plain mount,
            // not an air catch or top entry.
            _mode = Mode.Mounting;
            _mountAirborne = false;
            _mountFromTop = false;
            _route = route;
            _routeIndex = 0;
            BeginRoute(feet);
        }

        private float RouteSpeed()
        {
            float duration = _mode == Mode.Exiting
                ? (_exitIsTop ? TopExitSeconds : (_exitIsBottom ? BottomStepSeconds : SideExitSeconds))
                : (_mode == Mode.Mounting ? (_mountFromTop ? TopEntrySeconds : QuickSeconds) : 0f);
            // Untimed modes and routes of 1 cm or less move at the default speed.
            if (duration <= 0f || _routeLength <= 0.01f) return MaximumSpeed;
            // Example: a 0.1 m route over 0.45 s would run at 0.22 m/s and is raised to the 0.35
            // m/s floor.
            return Mathf.Clamp(_routeLength / duration, MinimumTransferSpeed,
                duration <= QuickSeconds ? QuickRouteSpeed : MaximumSpeed);
        }

        private void BeginRoute(Vector3 start)
        {
            _routeStart = start;
            float total = 0f;
            Vector3 previous = start;
            foreach (Vector3 waypoint in _route)
            {
                total += Vector3.Distance(previous, waypoint);
                previous = waypoint;
            }
            // Total path length from the start through every waypoint.
            _routeLength = total;
            float vertical = 0f;
            previous = start;
            bool? verticalMotion = null;
            bool noticeable = true;
            foreach (Vector3 waypoint in _route)
            {
                Vector3 movement = waypoint - previous;
                float horizontal = new Vector2(movement.x, movement.z).magnitude;
                // Zero-length moves are skipped without using up the small first adjustment.
                if (movement.magnitude < 0.001f) previous = waypoint;
                else if (noticeable && movement.magnitude <= 0.51f)
                {
                    // A small first adjustment counts toward the rise, whatever its direction, so it
                    // cannot decide the kind of motion that follows.
                    vertical += movement.magnitude;
                    previous = waypoint;
                    noticeable = false;
                }
                else
                {
                    // The rise then covers the following legs while they keep the same dominant
                    // direction, vertical or horizontal, and stops at the first change.
                    noticeable = false;
                    bool up = Mathf.Abs(movement.y) > horizontal;
                    if (verticalMotion.HasValue && verticalMotion.Value != up) break;
                    verticalMotion = up;
                    vertical += movement.magnitude;
                    previous = waypoint;
                }
            }
            // Example: a 0.06 m lift, a 1.2 m crossing and a 0.06 m settle give a rise of 1.26 m.
            // The lift is absorbed, the crossing sets the direction, and the vertical settle ends
            // the count.
            _routeRise = vertical;
        }

        // Exit and top-entry progress gives the first part of the route 40 % of the presented progress
        // and the rest 60 %.
        private float PresentedProgress(Vector3 position)
        {
            float actual = RouteProgress(position);
            // Plain progress is used for every other motion, and when the rise is under 0.1 m or
            // covers almost the whole route.
            if (!(_mode == Mode.Exiting || (_mode == Mode.Mounting && _mountFromTop))
                || _routeRise < 0.1f || _routeRise >= _routeLength - 0.05f)
                return actual;
            // Example: with rise 1.26 m of 1.32 m, 0.63 m travelled shows 0.2, and 1.29 m shows
            // 0.4 + 0.6 × 0.03 / 0.06 = 0.7.
            float travelled = actual * _routeLength;
            if (travelled <= _routeRise)
                return 0.40f * travelled / _routeRise;
            return 0.40f + 0.60f * (travelled - _routeRise) / (_routeLength - _routeRise);
        }

        private float RouteProgress(Vector3 position)
        {
            // An empty or negligible route counts as complete.
            if (_routeLength <= 0.001f || _route.Length == 0) return 1f;
            // Remaining distance runs from the body through every unreached waypoint. Example:
            // 0.33 m left of 1.32 m gives 0.75.
            float remaining = 0f;
            Vector3 previous = position;
            for (int i = Mathf.Min(_routeIndex, _route.Length); i < _route.Length; i++)
            {
                remaining += Vector3.Distance(previous, _route[i]);
                previous = _route[i];
            }
            return Mathf.Clamp01(1f - remaining / _routeLength);
        }

        // Arrival is positional. The final horizontal distance may be up to 0.02 m and the height
        // up to 0.08 m.
        private static bool Arrived(Vector3 body, Vector3 waypoint, bool last)
        {
            float dx = body.x - waypoint.x;
            float dz = body.z - waypoint.z;
            float horizontal = Mathf.Sqrt(dx * dx + dz * dz);
            // Intermediate waypoints use the full three-dimensional distance.
            if (!last) return Vector3.Distance(body, waypoint) < 0.02f;
            return horizontal < 0.02f
                   && Mathf.Abs(body.y - waypoint.y) <= 0.08f;
        }

        private void MoveRoute(float delta, float physicsSeconds)
        {
            Rigidbody body = _body;
            LadderClearance clearance = _clearance;
            // An exit whose landing no longer holds ends here and hands the body back.
            if (_mode == Mode.Exiting && !clearance.SupportedFootprint(_route[_route.Length - 1],
                _exitIsBottom ? BottomProbeRadius : SideProbeRadius, out string _))
            { Release(Departure.Controlled); return; }
            // Advance past every waypoint the body has already reached.
            while (_routeIndex < _route.Length
                   && Arrived(body.position, _route[_routeIndex], _routeIndex == _route.Length - 1))
                _routeIndex++;
            // Once every waypoint is reached, an exit releases as Controlled, which stays grounded
            // on a supported landing. A mount becomes Climbing and holds in place.
            if (_routeIndex >= _route.Length)
            {
                if (_mode == Mode.Exiting) { Release(Departure.Controlled); return; }
                _mode = Mode.Climbing;
                Hold(body.position, physicsSeconds, 0f, MaximumSpeed);
                return;
            }
            // The step length is the route speed multiplied by the frame time, never overshooting
            // the waypoint.
            Vector3 next = Vector3.MoveTowards(body.position, _route[_routeIndex], RouteSpeed() * delta);
            clearance.ClearBlocker();
            // A blocked step holds and shows the blocker, while the route stays as it is, so the
            // step is retried next time.
            if (!clearance.CanMove(body.position, next))
            {
                Hold(body.position, physicsSeconds, 0f, MaximumSpeed);
                Refuse(FromBlocker(clearance.LastBlocker), clearance.LastBlocker, clearance.LastBlockerName);
                return;
            }
            // The pose speed takes the sign of the vertical direction of this step.
            float magnitude = Vector3.Distance(next, body.position) / physicsSeconds;
            Hold(next, physicsSeconds, next.y < body.position.y - 0.001f ? -magnitude : magnitude,
                Mathf.Max(MaximumSpeed, RouteSpeed()));
        }

        private void Hold(Vector3 target, float delta, float poseSpeed, float maximumSpeed)
        {
            Rigidbody body = _body;
            // Throwing here reaches the caller's Fault handler, which releases the body.
            if (!LadderSegment.Finite(target) || !LadderSegment.Finite(body.position))
                throw new InvalidOperationException("The climb target was not finite.");
            // The velocity that reaches the target in one step, clamped. Example: 0.05 m in 0.02 s
            // would be 2.5 m/s and is clamped to 1.8.
            Vector3 velocity = Vector3.ClampMagnitude((target - body.position) / delta, maximumSpeed);
            // Gravity is switched off on every call, and _wrotePhysics makes sure Release later
            // restores it.
            body.useGravity = false;
            body.linearVelocity = velocity;
            _commanded = velocity;
            body.angularVelocity = Vector3.zero;
            _wrotePhysics = true;
            // Turns the body to face the ladder at up to 360 degrees per second.
            body.MoveRotation(Quaternion.RotateTowards(body.rotation, Quaternion.LookRotation(Toward()), 360f * LadderRules.FrameSeconds(delta)));
            _lastControlledHeight = body.position.y;
            // The target is recorded rather than the current position, so drift checks measure
            // against where the body was sent.
            _lastControlledPosition = target;
            // Keeps the fall reference at the current height throughout the climb.
            _motor.SetFallReference(_player, body.position.y);
            _poseSpeed = poseSpeed;
        }

        // Movement along the player's facing: forward climbs up, backward climbs down.
        private float ReadInput(Player player)
        {
            Vector3 movement = _motor.MoveDirection(player);
            Vector3 facing = player.GetLookDir();
            facing.y = 0f;
            if (!LadderSegment.Finite(movement) || !LadderSegment.Finite(facing)) return 0f;
            // A look straight up or down falls back to facing the ladder.
            if (facing.sqrMagnitude < 0.001f) facing = Toward();
            // Only the part of the movement along the flat facing counts. Sideways keys give no
            // climb input.
            return LadderRules.Input(Vector3.Dot(movement, facing.normalized), false);
        }

        /// <summary>
        /// The mount check uses attached = false, which also refuses any minor action.
        /// </summary>
        private static bool Free(Player player, bool attached = false)
        {
            // While attached, a native build action may run; every other blocker ends the climb.
            return !player.IsDead() && !player.IsTeleporting() && !player.IsAttached() && !player.InBed()
                && !player.IsRiding() && !player.InCutscene() && !player.IsDebugFlying()
                && (!player.InAttack() || (attached && BuildAction(player)))
                && !player.InDodge() && !player.IsKnockedBack() && !player.IsStaggering()
                && (attached || !player.InMinorAction());
        }

        /// <summary>
        /// A build action requires placement mode together with an attack, which is how a native
        /// placement is recognised.
        /// </summary>
        private static bool BuildAction(Player player) =>
            ClimbControls.IsNativeBuildAction(player.InPlaceMode(), HoldsBuildTool(player), player.InAttack());

        // ------------------------------------------------------------------------------ departure

        // Leaves the climb through exactly one door, so the character is never left flagged as climbing
        // without control.
        private void Release(Departure departure) => Release(departure, Vector3.zero);

        private void Release(Departure departure, Vector3 direction)
        {
            Player player = _player;
            Rigidbody body = _body;
            LadderClearance clearance = _clearance;
            Mode previous = _mode;
            // The mode is switched off first, so any call made during the release sees no climb.
            _mode = Mode.Off;
            if (previous != Mode.Off)
                try { _log($"Ladder released: {departure} from {previous} ({_gait})."); } catch { }

            // The owner is checked first, before anything below reads a value this runtime does not own.
            bool owner = false;
            // Ownership is read once, defensively, and every restoring step below depends on it.
            try { owner = _view != null && _view.IsValid() && _view.IsOwner(); } catch { }
            if (departure != Departure.External)
            {
                try
                {
                    // A dead player, a missing or kinematic body, or a body more than 0.5 m from
                    // where Hold last sent it is handed back as External. An exception while
                    // checking does the same.
                    if (body == null || body.isKinematic || player == null || player.IsDead()
                        || Vector3.Distance(body.position, _lastControlledPosition) > TakeoverDistance)
                        departure = Departure.External;
                }
                catch { departure = Departure.External; }
            }
            // Every release starts the 0.4 s mount cooldown.
            _cooldown = 0.4f;
            // Only the key-driven departures record the frame for SuppressInteract.
            if (previous != Mode.Off && departure != Departure.External && departure != Departure.Controlled)
                _departFrame = Time.frameCount;

            if (previous != Mode.Off)
            {
                // The presenter hears the end only if a climb was actually running, and EndReason
                // consumes any pending hint.
                ClimbEnd presentationEnd = EndReason(departure, player);
                IClimbPresenter presenter = _presenter;
                try { if (presenter != null) presenter.End(player, presentationEnd); }
                catch (Exception exception) { PresenterFault(exception); }
            }
            _poseSpeed = 0f;
            _gait = ClimbGait.Hold;

            // Whatever trained this climb settles against the skill as it now stands. Settling is skipped
            // for an External release, where body or player may already be gone.
            if (departure == Departure.External || !owner || player == null || body == null)
                _ledger.Discard();
            else
            {
                // Settling failures never block the release; they just drop the credit.
                try { SettlePending(player, body.position.y, Time.fixedDeltaTime); }
                catch { _ledger.Discard(); }
            }

            try
            {
                // Only the same owner with still-valid references gets its physics back.
                if (owner && body != null && (_wrotePhysics || departure == Departure.Jump
                                               || departure == Departure.Push || departure == Departure.Drop))
                {
                    // Gravity is restored only if Hold changed it.
                    if (_wrotePhysics) body.useGravity = _gravityBefore;
                    if (departure != Departure.External && player != null)
                    {
                        body.angularVelocity = Vector3.zero;
                        // The fall reference is the higher of the current and the last held
                        // height, so a body that sank slightly does not shorten the measured fall.
                        _motor.SetFallReference(player, Mathf.Max(body.position.y, _lastControlledHeight));
                        // The early returns still run the finally block below, so references are
                        // always cleared.
                        if (departure == Departure.Jump) { PoweredJump(player, body, direction); return; }
                        if (departure == Departure.Drop)
                        {
                            // Remove the part of the velocity that was the climb's own command.
                            Vector3 current = body.linearVelocity;
                            Vector3 command = _wrotePhysics && LadderSegment.Finite(_commanded)
                                ? _commanded : Vector3.zero;
                            ClimbControls.SurvivingCommand(current.x, current.y, current.z, command.x,
                                command.y, command.z, out float dropX, out float dropY, out float dropZ);
                            Vector3 inherited = current - new Vector3(dropX, dropY, dropZ);
                            if (!LadderSegment.Finite(inherited)) inherited = Vector3.zero;
                            body.linearVelocity = inherited;
                            _motor.BeginAirborne(player, inherited);
                            return;
                        }
                        // A push keeps only the departure direction as its velocity. A Controlled
                        // release starts from rest.
                        Vector3 remaining = departure == Departure.Push ? direction : Vector3.zero;
                        body.linearVelocity = remaining;
                        // A supported controlled landing stays on the ground; anything else falls natively.
                        if (departure == Departure.Controlled && clearance != null && clearance.Supported(body.position)) return;
                        _motor.BeginAirborne(player, remaining);
                    }
                }
            }
            finally
            {
                // The walk pose is cleared with a restore only for the same owner on a
                // non-External release. Everything captured at Commit is dropped.
                try { _pose.Clear(owner && departure != Departure.External); } catch { }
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
            // A hint set by Drive or Fault takes precedence and is consumed here.
            ClimbEnd refined = _endHint;
            _endHint = ClimbEnd.None;
            if (refined != ClimbEnd.None) return refined;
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
                        if (player == null || ZNetScene.instance == null) return ClimbEnd.External;
                        if (player.IsDead()) return ClimbEnd.Death;
                        if (player.IsTeleporting()) return ClimbEnd.Teleport;
                    }
                    catch { }
                    return ClimbEnd.External;
                default:
                    // Controlled releases report Landed, or Disabled when climbing was switched
                    // off.
                    return Enabled ? ClimbEnd.Landed : ClimbEnd.Disabled;
            }
        }

        // The jump is the character's own, scaled by the jump skill and pushed away from the ladder;
        // status effects may still modify it.
        private void PoweredJump(Player player, Rigidbody body, Vector3 direction)
        {
            // Example: a jump skill factor of 0.5 gives a multiplier of 1.2. A jump force of 8
            // then pushes up at 9.6, and the away part is (3.2 + forward force) × 1.2 along the
            // departure direction.
            float skill = 1f + player.GetSkillFactor(Skills.SkillType.Jump) * 0.4f;
            Vector3 impulse = Vector3.up * (player.m_jumpForce * skill)
                + direction * ((JumpAwaySpeed + player.m_jumpForceForward) * skill);
            player.GetSEMan().ApplyStatusEffectJumpMods(ref impulse);
            // A non-finite impulse after status effects becomes a plain fall from rest.
            if (!LadderSegment.Finite(impulse))
            {
                body.linearVelocity = Vector3.zero;
                _motor.BeginAirborne(player, Vector3.zero);
                return;
            }

            // The jump skill is raised only for a jump that actually happens.
            player.RaiseSkill(Skills.SkillType.Jump, 1f);
            player.ForceJump(impulse, true);
            // The motor is told the jump velocity as the walk velocity.
            _motor.SetWalkVelocity(player, impulse);
            _log($"Ladder jump: up {impulse.y.ToString("0.0", Invariant)} m/s, away {new Vector2(impulse.x, impulse.z).magnitude.ToString("0.0", Invariant)} m/s.");
        }

        // An exception inside traversal hands the character back rather than leaving a held body under
        // a runtime that has stopped running. The reason is logged briefly.
        private void Fault(Exception exception)
        {
            // The hint makes the presenter report a fault rather than an ordinary external end.
            _endHint = ClimbEnd.Fault;
            try { Release(Departure.External); }
            catch { _mode = Mode.Off; _player = null; _body = null; }
            try { _log($"Ladder traversal stopped ({SafeFailure.Brief(exception)}). Normal control was released."); } catch { }
        }

        // --------------------------------------------------------------------------- diagnostics

        private void Refuse(ClimbRefusal refusal, LadderClearance clearance) =>
            Refuse(refusal, clearance.LastBlocker, clearance.LastBlockerName);

        private void Refuse(ClimbRefusal refusal, BlockerKind blocker, string name)
        {
            switch (refusal)
            {
                case ClimbRefusal.OutOfReach: Notice("$cl_msg_reach"); break;
                case ClimbRefusal.Unavailable: Notice("$cl_msg_unavailable"); break;
                case ClimbRefusal.Building:
                    // The blocking building's name is appended only when the blocker really was a
                    // building and the name is not empty.
                    Notice(blocker == BlockerKind.Building && name.Length > 0 ? "$cl_msg_building " + name : "$cl_msg_building");
                    break;
                case ClimbRefusal.OwnLadder: Notice("$cl_msg_ownladder"); break;
                case ClimbRefusal.Terrain: Notice("$cl_msg_terrain"); break;
                case ClimbRefusal.Actor: Notice("$cl_msg_actor"); break;
                case ClimbRefusal.Unchecked: Notice("$cl_msg_unchecked"); break;
                case ClimbRefusal.NoLanding: Notice("$cl_msg_nolanding"); break;
                default: Notice("$cl_msg_obstacle"); break;
            }
        }

        private void Notice(string message)
        {
            // The same message is not repeated within two seconds. A different message is shown at
            // once and restarts the cooldown.
            if (message == _lastNotice && _noticeCooldown > 0f) return;
            _lastNotice = message;
            _noticeCooldown = 2f;
            MessageHud hud = MessageHud.instance;
            // Without a HUD, the message is still recorded, so the repeat cooldown applies.
            if (hud == null) return;
            string text = Localization.instance != null ? Localization.instance.Localize(message) : message;
            hud.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
        }

        public void Dispose()
        {
            // Release runs even when no climb is active; it then only starts the cooldown and
            // clears state. The motor is disposed regardless.
            try { Release(Departure.Controlled); }
            finally
            {
                _motor.Dispose();
                // Current is cleared only when it is this instance, so disposing another runtime
                // never clears the installed one.
                if (ReferenceEquals(Current, this)) Current = null;
            }
        }
    }
}
