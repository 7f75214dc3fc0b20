using System;
using System.Collections.Generic;
using UnityEngine;
using RenroNor.ConcernedLadders.Domain.Doors;
using RenroNor.Diagnostics;

namespace RenroNor.ConcernedLadders.Runtime
{
    /// <summary>
    /// The two leaves of a cellar door. Each side is a hinge that wears its `leaf_*_box` collider as a
    /// child, and the swing angle is the hinge's local rotation. The open state is read from the ZDO,
    /// and every client animates the leaves towards it on its own.
    /// </summary>
    internal sealed class CellarLeaves : MonoBehaviour, ICellarLeafOccupancy
    {
        /// <summary>
        /// Rest geometry of one leaf, captured while its hinge is at identity rotation. The box
        /// pose is kept in hinge space so a probe can be built at any angle without turning the
        /// real hinge.
        /// </summary>
        private sealed class Pivot
        {
            internal Pivot(Transform hinge, BoxCollider box, float sign)
            {
                Hinge = hinge;
                Space = hinge.parent;
                Local = hinge.localPosition;
                Sign = sign;
                BoxCentre = hinge.InverseTransformPoint(box.transform.TransformPoint(box.center));
                BoxRotation = Quaternion.Inverse(hinge.rotation) * box.transform.rotation;
                // Half extents in world scale, shrunk by 0.01 on each side so a leaf resting
                // against its neighbours does not find them. They never go below 0.005. Example:
                // size (1, 0.1, 2) at unit scale gives (0.5, 0.05, 1) and then (0.49, 0.04, 0.99).
                Vector3 full = Vector3.Scale(box.size, box.transform.lossyScale) * 0.5f;
                float inset = 0.01f;
                HalfExtents = new Vector3(
                    Mathf.Max(0.005f, full.x - inset),
                    Mathf.Max(0.005f, full.y - inset),
                    Mathf.Max(0.005f, full.z - inset));
            }

            internal Transform Hinge { get; }
            internal Transform Space { get; }
            internal Vector3 Local { get; }
            internal float Sign { get; }
            internal Vector3 BoxCentre { get; }
            internal Quaternion BoxRotation { get; }
            internal Vector3 HalfExtents { get; }
        }

        /// <summary>
        /// The same box probe, counting only things that move. This lets the first settle tell
        /// movers apart from fixed blockers.
        /// </summary>
        private readonly struct Movers : ICellarLeafOccupancy
        {
            private readonly CellarLeaves _leaves;
            internal Movers(CellarLeaves leaves) { _leaves = leaves; }
            public bool Occupied(CellarLeaf leaf, float angleDegrees)
            {
                return _leaves.Query(leaf, angleDegrees, true);
            }
        }

        /// <summary>
        /// Shared by every door. Each query clears the slots it filled before it returns.
        /// </summary>
        private static readonly Collider[] Overlaps = new Collider[32];
        private static readonly string[] MoverLayers = new[]
        {
            "character", "character_net", "character_ghost", "character_noenv", "hitbox", "item", "vehicle",
        };
        internal static Action<string> Log;
        private static readonly List<CellarLeaves> Live = new List<CellarLeaves>();
        /// <summary>
        /// Static, so only the first fault across all doors is logged.
        /// </summary>
        private static bool _faultLogged;
        /// <summary>
        /// Zero means not yet resolved. Once resolved it holds at least one layer bit.
        /// </summary>
        private static int _moverMask;

        /// <summary>Whether any leaves are live in the scene.</summary>
        internal static bool Any { get { return Live.Count > 0; } }

        /// <summary>True when a live door's leaves shut a route that crosses its frame between the given heights.</summary>
        internal static bool RouteShut(Vector3 at, float radius, float low, float high)
        {
            for (int i = 0; i < Live.Count; i++)
            {
                CellarLeaves leaves = Live[i];
                // A destroyed door, or one whose ZDO is not valid, never shuts a route.
                if (leaves == null || leaves._view == null || !leaves._view.IsValid()) continue;
                Transform transform = leaves.transform;
                Vector3 local = transform.InverseTransformPoint(at);
                float rise = transform.position.y;
                // Heights are taken relative to the door's base, and x and z are in the door's
                // local space. Example: a door at y 30 and a route low of 31 test at 1.
                bool over = CellarLadder.Crosses(local.x, local.z, radius, low - rise, high - rise);
                // One door refusing is enough to shut the route, so the first refusal returns.
                if (!HatchLadder.AllowsRoute(over, over && leaves.Passage)) return true;
            }
            return false;
        }

        /// <summary>
        /// The higher floor a rung offers over the leaves of a door whose frame the step crosses, or
        /// negative infinity where nothing crosses and the real ground serves.
        /// </summary>
        internal static float OverPanel(Vector3 inside, Vector3 outside)
        {
            float over = float.NegativeInfinity;
            for (int i = 0; i < Live.Count; i++)
            {
                CellarLeaves leaves = Live[i];
                if (leaves == null || leaves._view == null || !leaves._view.IsValid()) continue;
                Transform transform = leaves.transform;
                Vector3 local = transform.InverseTransformPoint(inside);
                Vector3 outer = transform.InverseTransformPoint(outside);
                float rise = transform.position.y;
                if (!CellarLadder.LeavesOverFrame(local.x, inside.y - rise, local.z,
                        outer.x, outside.y - rise, outer.z)) continue;
                // The highest of all crossed doors wins. OverPanelY is measured from the door's
                // base.
                over = Mathf.Max(over, rise + CellarLadder.OverPanelY);
            }
            return over;
        }

        /// <summary>
        /// Whether a surface found by a survey may be landed on. Always yes for a collider that belongs
        /// to no leaves.
        /// </summary>
        internal static bool MayLandOn(Collider collider)
        {
            CellarLeaves leaves = collider != null ? collider.GetComponentInParent<CellarLeaves>() : null;
            if (leaves == null) return true;
            // An unsettled hinge means the find cannot be owned; old behaviour then.
            HatchPart part = leaves._leftPart == null || leaves._rightPart == null ? HatchPart.None
                : collider.transform.IsChildOf(leaves._leftPart) || collider.transform.IsChildOf(leaves._rightPart)
                    ? HatchPart.Lid : HatchPart.Frame;
            // Landing is consulted only for a leaf.
            return HatchLadder.IsLandingSurface(part, part == HatchPart.Lid && leaves.Landing);
        }

        public float SwingSeconds = 0.5f;
        private ZNetView _view;
        private Pivot _left;
        private Pivot _right;
        private Transform _leftPart;
        private Transform _rightPart;
        private Collider[] _own;
        private CellarPairOccupancy<CellarLeaves> _pair;
        private CellarPairOccupancy<Movers> _movers;
        private float _progress;
        private float _appliedAngle = float.NaN;
        private bool _settled;

        private void Awake()
        {
            // Registered before validation, so a door disabled below still appears to route and
            // floor queries. Its Passage and Landing then read false.
            Live.Add(this);
            _view = GetComponent<ZNetView>();
            Transform slope = transform.Find("slope");
            Transform left = slope != null ? slope.Find(CellarBlueprint.Hinge(CellarLeaf.Left)) : null;
            Transform right = slope != null ? slope.Find(CellarBlueprint.Hinge(CellarLeaf.Right)) : null;
            _leftPart = left;
            _rightPart = right;
            BoxCollider leftBox = LeafBox(left, CellarLeaf.Left);
            BoxCollider rightBox = LeafBox(right, CellarLeaf.Right);
            Collider[] own = OwnColliders();
            if (_view == null || left == null || right == null || leftBox == null || rightBox == null
                || own == null || !TrapdoorLid.ResolveLayers() || !ResolveMoverLayers())
            {
                // Without both sides nothing is settled either way: stay closed and present no floor.
                enabled = false;
                return;
            }
            // The hinges must be at rest before Pivot captures them. Otherwise an already turned
            // leaf would bake its angle into the stored box pose.
            left.localRotation = Quaternion.identity;
            right.localRotation = Quaternion.identity;
            _left = new Pivot(left, leftBox, CellarGeometry.HingeRotationSign(CellarLeaf.Left));
            _right = new Pivot(right, rightBox, CellarGeometry.HingeRotationSign(CellarLeaf.Right));
            _own = own;
            _pair = new CellarPairOccupancy<CellarLeaves>(this);
            _movers = new CellarPairOccupancy<Movers>(new Movers(this));
            // The negated comparisons also reset NaN, which fails both ordinary comparisons.
            if (!(SwingSeconds >= 0.1f) || !(SwingSeconds <= 5f)) SwingSeconds = 0.5f;
        }

        /// <summary>
        /// Resolves the layers of everything that moves (characters, items, vehicles) into one mask,
        /// once. False when any of those layers is missing.
        /// </summary>
        private static bool ResolveMoverLayers()
        {
            if (_moverMask != 0) return true;
            int mask = 0;
            string[] names = MoverLayers;
            for (int i = 0; i < names.Length; i++)
            {
                int layer = LayerMask.NameToLayer(names[i]);
                // Any missing layer fails the whole door rather than probing with a partial mask.
                if (layer < 0) return false;
                mask |= 1 << layer;
            }
            _moverMask = mask;
            return true;
        }

        private static BoxCollider LeafBox(Transform hinge, CellarLeaf leaf)
        {
            Transform box = hinge != null ? hinge.Find(CellarBlueprint.LeafCollider(leaf).Name) : null;
            return box != null ? box.GetComponent<BoxCollider>() : null;
        }

        /// <summary>
        /// The door's own colliders that the leaf probes ignore. Null when any of them is missing.
        /// </summary>
        private Collider[] OwnColliders()
        {
            // Same order as QueryIgnores.
            Collider[] own = new Collider[CellarBlueprint.QueryIgnores.Count];
            for (int i = 0; i < own.Length; i++)
            {
                Transform owned = transform.Find(CellarBlueprint.QueryIgnores[i]);
                Collider collider = owned != null ? owned.GetComponent<Collider>() : null;
                if (collider == null) return null; // a missing child disables the door, not the wait
                own[i] = collider;
            }
            return own;
        }

        private void Start()
        {
            try { TrySettle(); }
            catch (Exception exception) { Stop(exception); }
        }

        private void Update()
        {
            try
            {
                // Settling waits until the ZDO is valid. The frame that settles does not also
                // step.
                if (!_settled) { TrySettle(); return; }
                ZNetView view = _view;
                if (view == null || !view.IsValid() || _left == null) return;
                bool open = HatchMotion.IsOpenState(view.GetZDO().GetInt(ZDOVars.s_state, 0));
                // At rest for the current state there is nothing to step or apply.
                if (!HatchMotion.IsMoving(_progress, open)) return;
                // Step receives the pair probe so the swing can wait while a leaf's box is
                // occupied.
                _progress = HatchMotion.Step(_progress, open, Time.deltaTime, SwingSeconds, _pair);
                Apply();
            }
            catch (Exception exception) { Stop(exception); }
        }

        private void Stop(Exception exception)
        {
            // Disables only this door, and its leaves keep their last angle.
            enabled = false;
            if (_faultLogged) return;
            _faultLogged = true;
            try
            {
                // The logger itself may throw. That is swallowed so Stop never throws out of
                // Update or Start.
                Log?.Invoke("Cellar door leaves stopped (" + SafeFailure.Brief(exception) + "); they stay where they are.");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Settles once the ZDO is valid: reads the open state and lets the first settle choose where
        /// the leaves start.
        /// </summary>
        private void TrySettle()
        {
            ZNetView view = _view;
            if (view == null || !view.IsValid() || _left == null) return;
            bool open = HatchMotion.IsOpenState(view.GetZDO().GetInt(ZDOVars.s_state, 0));
            // Marked settled before First runs, so a throw there goes to Stop and is not retried
            // every frame.
            _settled = true;
            // The first settle gets both the full blocker probe and the movers-only probe.
            _progress = CellarSettle.First(open, _pair, _movers);
            Apply();
        }

        private void OnDestroy() { Live.Remove(this); }

        /// <summary>
        /// True while the leaves' motion lets a route pass. False until the ZDO state has settled.
        /// </summary>
        internal bool Passage
        {
            get
            {
                bool open;
                // The open state is read fresh from the ZDO on every call, while _progress lags
                // behind it during a swing.
                return TryReadOpen(out open) && HatchMotion.IsPassage(_progress, open);
            }
        }

        /// <summary>
        /// True while the leaves can be landed on. False until the ZDO state has settled.
        /// </summary>
        internal bool Landing
        {
            get
            {
                bool open;
                return TryReadOpen(out open) && HatchMotion.IsLanding(_progress, open);
            }
        }

        /// <summary>Once settled, the same truth the leaves animate by. False before any settle.</summary>
        private bool TryReadOpen(out bool open)
        {
            open = false;
            ZNetView view = _view;
            // Disabled after Stop or a failed Awake, the door answers false.
            if (!enabled || !_settled || view == null || !view.IsValid() || _left == null) return false;
            open = HatchMotion.IsOpenState(view.GetZDO().GetInt(ZDOVars.s_state, 0));
            return true;
        }

        /// <summary>
        /// Turns both hinges to the angle of the current progress.
        /// </summary>
        private void Apply()
        {
            float angle = HatchMotion.Angle(_progress);
            // Exact comparison. The NaN start never compares equal, so the first Apply always
            // writes.
            if (angle == _appliedAngle) return;
            _appliedAngle = angle;
            // Both leaves turn about local z, and the sign mirrors one against the other.
            _left.Hinge.localRotation = Quaternion.Euler(0f, 0f, _left.Sign * angle);
            _right.Hinge.localRotation = Quaternion.Euler(0f, 0f, _right.Sign * angle);
        }

        /// <summary>
        /// Whether anything blocks the leaf's box at the given angle.
        /// </summary>
        public bool Occupied(CellarLeaf leaf, float angleDegrees)
        {
            return Query(leaf, angleDegrees, false);
        }

        private bool Query(CellarLeaf leaf, float angleDegrees, bool moversOnly)
        {
            Pivot side = leaf == CellarLeaf.Left ? _left : _right;
            // Rebuilds the box pose at the asked angle from rest geometry. This must match Apply's
            // axis and sign, or probes would test where the leaf is not.
            Quaternion tilt = Quaternion.Euler(0f, 0f, side.Sign * angleDegrees);
            Vector3 centre = side.Space.TransformPoint(side.Local + tilt * side.BoxCentre);
            Quaternion rotation = side.Space.rotation * tilt * side.BoxRotation;
            int found = Physics.OverlapBoxNonAlloc(centre, side.HalfExtents, Overlaps, rotation,
                TrapdoorLid.QueryMask, QueryTriggerInteraction.Ignore);
            // A full buffer may hide more hits: treat it as occupied.
            bool occupied = found >= Overlaps.Length;
            for (int i = 0; i < found && !occupied; i++)
            {
                occupied = moversOnly ? Moves(Overlaps[i]) : Blocks(Overlaps[i]);
            }
            // Leaves the shared buffer holding no colliders from this query.
            Array.Clear(Overlaps, 0, Math.Min(found, Overlaps.Length));
            return occupied;
        }

        private bool Blocks(Collider collider)
        {
            if (collider == null || collider.isTrigger || IsOwn(collider)) return false;
            return TrapdoorLid.BlocksByKind(collider); // a mover, a piece or a free body, as for a trapdoor lid
        }

        private bool Moves(Collider collider)
        {
            if (collider == null || collider.isTrigger || IsOwn(collider)) return false;
            // Layer bit test against the mover mask.
            if ((_moverMask & (1 << collider.gameObject.layer)) != 0) return true;
            // Any other body moved by physics counts as a mover too.
            Rigidbody body = collider.attachedRigidbody;
            return body != null && !body.isKinematic;
        }

        private bool IsOwn(Collider collider)
        {
            for (int i = 0; i < _own.Length; i++)
            {
                if (_own[i] == collider) return true;
            }
            return false;
        }
    }
}
