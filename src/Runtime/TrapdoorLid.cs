using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using RenroNor.Diagnostics;
using RenroNor.ConcernedLadders.Domain.Doors;
using UnityEngine;

namespace RenroNor.ConcernedLadders.Runtime
{
    // Swings a trapdoor's lid to match its networked open state, holding the swing while
    // something occupies the space the lid would move through.
    internal sealed class TrapdoorLid : MonoBehaviour, IHatchOccupancy
    {
        /// <summary>
        /// This may stay null; log calls are skipped then.
        /// </summary>
        internal static System.Action<string> Log;

        public float SwingSeconds = 0.5f;

        private static readonly List<TrapdoorLid> Live = new List<TrapdoorLid>();
        // Layers whose colliders always block the swing.
        private static readonly string[] BlockingLayers = new[]
        {
            "character", "character_net", "character_ghost", "character_noenv",
            "hitbox", "vehicle", "item", "piece", "piece_nonsolid"
        };
        // Further layers that are queried; their colliders block only when they move freely.
        private static readonly string[] GeneralLayers = new[] { "Default", "Default_small" };
        private static bool _layersResolved;
        private static int _queryMask;
        private static int _blockingMask;
        /// <summary>
        /// This buffer is shared by every lid. A probe that fills all 32 slots counts as blocked.
        /// </summary>
        private static readonly Collider[] Overlaps = new Collider[32];

        private ZNetView _view;
        private Transform _hinge;
        private Transform _hingePart;
        private Vector3 _hingeLocal;
        private Vector3 _boxCentreInHinge;
        private Quaternion _boxRotationInHinge = Quaternion.identity;
        private Vector3 _boxHalfExtents;
        private float _progress;
        private float _appliedAngle = float.NaN;
        private bool _settled;

        // Layer names are resolved once into masks; any unresolved layer leaves the lid disabled.
        [SuppressMessage("Globalization", "CA1303:Do not pass literals as localized parameters",
            Justification = "Valheim's stock physics layer masks use these exact English layer names.")]
        internal static bool ResolveLayers()
        {
            // On failure nothing is cached, so the next Awake tries again.
            if (_layersResolved) return true;
            int blocking = 0;
            int general = 0;
            foreach (string name in BlockingLayers)
            {
                int bit = LayerMask.NameToLayer(name);
                if (bit < 0) return false;
                blocking |= 1 << bit;
            }
            foreach (string name in GeneralLayers)
            {
                int bit = LayerMask.NameToLayer(name);
                if (bit < 0) return false;
                general |= 1 << bit;
            }
            _blockingMask = blocking;
            _queryMask = blocking | general;
            _layersResolved = true;
            return true;
        }

        private void Awake()
        {
            // The lid is listed before validation, so even a disabled lid counts for Any and
            // RouteShut until destroyed.
            Live.Add(this);
            _view = GetComponent<ZNetView>();
            Transform hinge = transform.Find("lid_hinge");
            _hingePart = hinge;
            Transform part = hinge != null ? hinge.Find(TrapdoorBlueprint.LidCollider.Name) : null;
            BoxCollider box = part != null ? part.GetComponent<BoxCollider>() : null;
            if (_view == null || hinge == null || box == null || !ResolveLayers())
            {
                enabled = false;
                return;
            }
            _hinge = hinge;
            _hingeLocal = hinge.localPosition;
            // The lid box is stored in the hinge's frame so it can be posed at any swing angle.
            hinge.localRotation = Quaternion.identity;
            _boxCentreInHinge = hinge.InverseTransformPoint(part.transform.TransformPoint(box.center));
            _boxRotationInHinge = Quaternion.Inverse(hinge.rotation) * part.transform.rotation;
            Vector3 half = Vector3.Scale(box.size, part.transform.lossyScale) * 0.5f;
            // The probe box is shrunk by a small margin.
            const float ContactMargin = 0.01f;
            // Each half extent keeps a floor of 0.005. For example, a half size of 0.01 minus the
            // margin gives 0, raised to 0.005.
            _boxHalfExtents = new Vector3(
                Mathf.Max(0.005f, half.x - ContactMargin),
                Mathf.Max(0.005f, half.y - ContactMargin),
                Mathf.Max(0.005f, half.z - ContactMargin));
            // The negated tests also catch NaN, resetting it to 0.5 s.
            if (!(SwingSeconds >= 0.1f) || !(SwingSeconds <= 5f))
                SwingSeconds = 0.5f;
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
                if (!_settled)
                {
                    TrySettle();
                    return;
                }
                ZNetView view = _view;
                if (view == null || !view.IsValid() || _hinge == null) return;
                bool open = HatchMotion.IsOpenState(view.GetZDO().GetInt(ZDOVars.s_state, 0));
                // A lid at rest in its target state needs no work.
                if (!HatchMotion.IsMoving(_progress, open)) return;
                // Passing this lets Step hold the swing while Occupied reports a block.
                _progress = HatchMotion.Step(_progress, open, Time.deltaTime, SwingSeconds, this);
                Apply();
            }
            catch (Exception exception) { Stop(exception); }
        }

        // Once the ZDO is readable the lid is aligned to the stored state without a swing.
        private void TrySettle()
        {
            ZNetView view = _view;
            if (view == null || !view.IsValid() || _hinge == null) return;
            bool open = HatchMotion.IsOpenState(view.GetZDO().GetInt(ZDOVars.s_state, 0));
            // Settling happens once. If Settle throws, Stop disables the lid.
            _settled = true;
            _progress = HatchMotion.Settle(open, this);
            Apply();
        }

        private void Stop(Exception exception)
        {
            enabled = false;
            // The flag is static, so only one failure is logged across all lids.
            if (_faultLogged) return; _faultLogged = true;
            // A throwing logger is ignored so Stop itself cannot fail.
            try { if (Log != null) Log("Trapdoor lid stopped (" + SafeFailure.Brief(exception) + "); it stays where it is."); }
            catch (Exception) { }
        }
        // Only the first lid failure is logged.
        private static bool _faultLogged;
        private void OnDestroy() { Live.Remove(this); }

        internal static bool Any { get { return Live.Count > 0; } }
        internal bool Passage
        {
            get
            {
                bool open;
                return TryReadOpen(out open) && HatchMotion.IsPassage(_progress, open);
            }
        }
        internal bool Landing
        {
            get
            {
                bool open;
                return TryReadOpen(out open) && HatchMotion.IsLanding(_progress, open);
            }
        }
        private bool TryReadOpen(out bool open)
        {
            open = false;
            ZNetView view = _view;
            // A disabled or unsettled lid offers neither passage nor landing.
            if (!enabled || !_settled || view == null || !view.IsValid() || _hinge == null) return false;
            open = HatchMotion.IsOpenState(view.GetZDO().GetInt(ZDOVars.s_state, 0));
            return true;
        }

        // True when a route at the given point and height band crosses a trapdoor that does not let it pass.
        internal static bool RouteShut(Vector3 at, float radius, float low, float high)
        {
            // Any single lid that rejects the route shuts it. Lids without a valid view are
            // ignored.
            for (int i = 0; i < Live.Count; i++)
            {
                var lid = Live[i];
                if (lid == null || lid._view == null || !lid._view.IsValid()) continue;
                Transform lidTransform = lid.transform;
                Vector3 local = lidTransform.InverseTransformPoint(at);
                // Heights are made relative to the lid's origin, and x and z come from its local
                // frame.
                float groundY = lidTransform.position.y;
                bool crosses = HatchLadder.Crosses(local.x, local.z, radius, low - groundY, high - groundY);
                if (!HatchLadder.AllowsRoute(crosses, crosses && lid.Passage)) return true;
            }
            return false;
        }

        // Whether a body may land on this collider; colliders outside any trapdoor always may.
        internal static bool MayLandOn(Collider collider)
        {
            var lid = collider != null ? collider.GetComponentInParent<TrapdoorLid>() : null;
            if (lid == null) return true;
            // Without a hinge the whole piece counts as None. Colliders under the hinge are Lid;
            // the rest are Frame.
            HatchPart part = lid._hingePart == null ? HatchPart.None :
                collider.transform.IsChildOf(lid._hingePart) ? HatchPart.Lid : HatchPart.Frame;
            return HatchLadder.IsLandingSurface(part, part == HatchPart.Lid && lid.Landing);
        }

        private void Apply()
        {
            float angle = HatchMotion.Angle(_progress);
            // _appliedAngle starts as NaN, so the first Apply always writes the rotation.
            if (angle == _appliedAngle) return;
            _appliedAngle = angle;
            _hinge.localRotation = Quaternion.Euler(angle, 0f, 0f);
        }

        // Occupancy probe: overlap of the lid collider's world box posed at the given angle about
        // the hinge. A full result buffer counts as blocked.
        public bool Occupied(float angleDegrees)
        {
            // This uses the same X-axis rotation as Apply, so the probe matches the swung lid.
            Quaternion rotation = Quaternion.Euler(angleDegrees, 0f, 0f);
            Vector3 centre = transform.TransformPoint(_hingeLocal + rotation * _boxCentreInHinge);
            Quaternion orientation = transform.rotation * rotation * _boxRotationInHinge;
            int found = Physics.OverlapBoxNonAlloc(
                centre, _boxHalfExtents, Overlaps, orientation, _queryMask, QueryTriggerInteraction.Ignore);
            // A full buffer may hide further hits, so it counts as blocked.
            bool blocked = found >= Overlaps.Length;
            for (int i = 0; i < found && !blocked; i++) blocked = Blocks(Overlaps[i]);
            // Clear the used slots so the shared buffer keeps no references between probes.
            Array.Clear(Overlaps, 0, Mathf.Min(found, Overlaps.Length));
            return blocked;
        }

        // The lid's own hierarchy and triggers never block.
        private bool Blocks(Collider collider)
        {
            if (collider == null || collider.isTrigger || collider.transform.IsChildOf(transform))
                return false;
            return BlocksByKind(collider);
        }

        // Colliders on a blocking layer, or with a non-kinematic rigidbody, block.
        internal static bool BlocksByKind(Collider collider)
        {
            // Default layers reach this only through the rigidbody test.
            return (_blockingMask & (1 << collider.gameObject.layer)) != 0 ||
                (collider.attachedRigidbody != null && !collider.attachedRigidbody.isKinematic);
        }

        internal static int QueryMask { get { return _queryMask; } }
    }
}
