/*
 * A ladder-piece component that keeps a static registry of enabled instances. Revision is bumped
 * on every enable, disable and destroy, so callers can notice that the set changed. It supplies
 * hover text and hands interaction to LadderRuntime.Current. TryGeometry checks the piece's
 * world-space endpoints and turns them into a LadderGeometry. The static queries scan the registry
 * to build a connected run around an anchor, find the segment and face a player stands at, find a
 * stacking partner for a placement ghost, or find a segment whose bottom sits at a point. Every
 * scan gives up with false or null once more than 2048 segments are registered.
 */
using System;
using System.Collections.Generic;
using RenroNor.ConcernedLadders.Domain;
using RenroNor.Ladders;
using UnityEngine;

namespace RenroNor.ConcernedLadders.Runtime
{
    /// <summary>
    /// A ZNetView-owned vertical ladder. The fields are serialized position and size state;
    /// registration only tracks all live instances for runtime queries.
    /// </summary>
    internal sealed class LadderSegment : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// A HashSet keeps a repeated enable from adding a duplicate. Its iteration order is
        /// unspecified, so the "first match" scans below have no defined priority between segments.
        /// </summary>
        private static readonly HashSet<LadderSegment> Registered = new();
        internal static int Revision { get; private set; }

        /// <summary>
        /// These are local-space values. The default bottom-to-top span of 2 matches the world
        /// height that TryGeometry requires within ±0.05, so a transform scale that changes this
        /// height makes the segment unusable.
        /// </summary>
        public Vector3 LocalBottom = Vector3.zero;
        public Vector3 LocalTop = new(0f, 2f, 0f);
        public Vector3 LocalOutward = Vector3.forward;
        public float Width = 0.8f;
        public float RungPitch = 0.33333334f;
        public float FrontFaceDepth = 0.24f;
        public float BackFaceDepth = 0.08f;
        public string DisplayName = "Vertical Ladder";
        public float RungHalfHeight = 0.04f;
        public float RungHalfDepth = 0.06f;
        public float RungHalfLength = 0.31f;
        public float RailCentre = 0.34f;
        public float RailWidth = 0.12f;
        public float RungRadius;
        /// <summary>
        /// FindLane tries the faces in this order, so Front wins when both faces fit.
        /// </summary>
        private static readonly LadderFace[] Faces = { LadderFace.Front, LadderFace.Rear };
        private ZNetView _view;

        /// <summary>
        /// The ZNetView lookup is cached once found. While none exists, GetComponent runs on every
        /// read. A segment is live only when its view also has a ZDO.
        /// </summary>
        internal bool IsLive
        {
            get
            {
                if (_view == null) _view = GetComponent<ZNetView>();
                return _view != null && _view.GetZDO() != null;
            }
        }

        private void OnEnable()
        {
            Registered.Add(this);
            Revision++;
        }

        private void OnDisable()
        {
            Registered.Remove(this);
            Revision++;
        }

        /// <summary>
        /// Removing an instance that is already removed is harmless for a HashSet, but Revision
        /// still increments.
        /// </summary>
        private void OnDestroy()
        {
            Registered.Remove(this);
            Revision++;
        }

        public string GetHoverName() => Localization.instance == null ? DisplayName : Localization.instance.Localize(DisplayName);

        /// <summary>
        /// There are three prompts. While climbing it lists the dismount, jump and drop keys. When
        /// a runtime exists and reports this ladder out of reach, it shows the reach message. In
        /// every other case, including when there is no runtime, it shows the climb prompt. The $
        /// tokens are resolved by the single Localize call at the end.
        /// </summary>
        public string GetHoverText()
        {
            var runtime = LadderRuntime.Current;
            var text = runtime != null && runtime.IsClimbing
                ? GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $cl_ladder_dismount" +
                  "\n[<color=yellow><b>$KEY_Jump</b></color>] $cl_ladder_jump" +
                  "\n[<color=yellow><b>$KEY_Crouch</b></color>] $cl_ladder_drop"
                : runtime != null && !runtime.InReach(this)
                    ? GetHoverName() + "\n$cl_hover_reach"
            : GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $cl_ladder_climb";
            return Localization.instance == null ? text : Localization.instance.Localize(text);
        }

        public float GetHoverOffset() => 0f;

        /// <summary>
        /// Held presses and every user other than the local player are ignored. The method returns
        /// false in every case, including after handing the ladder to the runtime.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || user != Player.m_localPlayer) return false;
            LadderRuntime.Current?.Use(this);
            return false;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        /// <summary>
        /// Fails unless the piece is active and has a valid ZNetView on itself or a parent. The
        /// world-space endpoints must be finite, the rise must be 2 ± 0.05, and x and z must each
        /// differ by no more than 0.02. Outward must be horizontal within 0.01. FrontFaceDepth must
        /// be within 0..0.5, and BackFaceDepth must be at least -0.5 and below it. For example, a
        /// bottom y of 10 passes with a top y of 12.04 and fails at 12.06.
        /// LadderGeometry.TryMeasure can still reject the piece after that.
        /// </summary>
        internal bool TryGeometry(out LadderGeometry geometry)
        {
            geometry = default;
            // "this == null" uses Unity's overloaded equality, which is true for a destroyed
            // component.
            if (this == null || !isActiveAndEnabled || !gameObject.activeInHierarchy) return false;
            var view = GetComponentInParent<ZNetView>();
            if (view == null || !view.IsValid()) return false;
            var bottom = transform.TransformPoint(LocalBottom);
            var top = transform.TransformPoint(LocalTop);
            var outward = transform.TransformDirection(LocalOutward);
            const float requiredHeight = 2f;
            const float heightTolerance = 0.05f;
            const float verticalTolerance = 0.01f;
            const float alignmentTolerance = 0.02f;
            if (!Finite(bottom) || !Finite(top) || !Finite(outward) ||
                top.y - bottom.y < requiredHeight - heightTolerance ||
                top.y - bottom.y > requiredHeight + heightTolerance ||
                Math.Abs(top.x - bottom.x) > alignmentTolerance ||
                Math.Abs(top.z - bottom.z) > alignmentTolerance ||
                Math.Abs(outward.y) > verticalTolerance ||
                !LadderRules.Finite(Width) || !LadderRules.Finite(RungPitch) ||
                !LadderRules.Finite(FrontFaceDepth) || FrontFaceDepth < 0f || FrontFaceDepth > 0.5f ||
                !LadderRules.Finite(BackFaceDepth) || BackFaceDepth < -0.5f ||
                BackFaceDepth >= FrontFaceDepth)
            {
                return false;
            }

            return LadderGeometry.TryMeasure(
                Point(bottom),
                Point(top),
                ClimbHeading.FromXz(outward.x, outward.z),
                Width,
                RungPitch,
                out geometry);
        }

        /// <summary>
        /// The list is cleared first, so it is empty whenever this returns false. The geometry of
        /// every live segment is collected, keyed by instance ID. LadderRules.TryBuildRun then
        /// picks the IDs that form the run containing the anchor, and those IDs are mapped back to
        /// components in its order.
        /// </summary>
        internal static bool TryRun(
            LadderSegment anchor,
            List<LadderSegment> segments,
            out LadderGeometry run)
        {
            segments.Clear();
            run = default;
            if (Registered.Count > 2048) return false;
            var samples = new List<LadderSample>();
            var byId = new Dictionary<int, LadderSegment>();
            foreach (var segment in Registered)
            {
                if (segment == null || !segment.IsLive) continue;
                if (!segment.TryGeometry(out var geometry)) continue;
                int id = segment.GetInstanceID();
                samples.Add(new LadderSample(id, geometry));
                byId[id] = segment;
            }

            if (!LadderRules.TryBuildRun(
                samples,
                anchor.GetInstanceID(),
                out var ids,
                out run))
            {
                return false;
            }

            foreach (var id in ids) segments.Add(byId[id]);
            return true;
        }

        /// <summary>
        /// A segment is considered only when the feet are between 1.6 below its bottom and 0.1
        /// above its top, and within 0.25 sideways. Each face then has an expected standing depth
        /// from ClimbPolicy.LaneDepth, and the measured reach must lie within 0.15 of it. Finally,
        /// the horizontal forward vector, multiplied with StandingSide and signed by the face's
        /// enum value, must reach at least 0.85. The radius must be within 0.05..1.
        /// </summary>
        internal static LadderSegment FindLane(
            Vector3 feet,
            Vector3 forward,
            float radius,
            out LadderFace face)
        {
            face = LadderFace.Front;
            const float radiusTolerance = 0.15f;
            const float faceAlignment = 0.85f;
            if (!Finite(feet) || !Finite(forward) ||
                !LadderRules.Finite(radius) || radius < 0.05f || radius > 1f ||
                Registered.Count > 2048) return null;
            var player = Point(feet);
            foreach (var segment in Registered)
            {
                if (segment == null || !segment.IsLive ||
                    !segment.TryGeometry(out var g) ||
                    feet.y < g.Bottom.Y - 1.6f || feet.y > g.Top.Y + 0.1f ||
                    g.SidewaysOffsetOf(player) > 0.25f)
                    continue;
                float reach = g.ReachFrom(player);
                foreach (var candidate in Faces)
                {
                    float expected = ClimbPolicy.LaneDepth(
                        candidate,
                        radius,
                        segment.BackFaceDepth,
                        segment.FrontFaceDepth);
                    if (Math.Abs(reach - expected) > radiusTolerance) continue;
                    float intent = -(int)candidate;
                    if (forward.x * g.StandingSide.X * intent +
                        forward.z * g.StandingSide.Z * intent < faceAlignment) continue;
                    face = candidate;
                    return segment;
                }
            }
            return null;
        }

        /// <summary>
        /// "top" means this segment's top meets the ghost's bottom, so the ghost stacks above it,
        /// and "above" reports that. A segment matching both ends, or a second matching segment,
        /// makes the result ambiguous and returns null.
        /// </summary>
        internal static LadderSegment FindStackPartner(
            Vector3 ghostBottom,
            Vector3 ghostTop,
            float tolerance,
            out bool above)
        {
            above = false;
            if (!Finite(ghostBottom) || !Finite(ghostTop) || Registered.Count > 2048) return null;
            LadderSegment found = null;
            foreach (var segment in Registered)
            {
                if (segment == null || !segment.IsLive) continue;
                var t = segment.transform;
                bool top = Vector3.Distance(t.TransformPoint(segment.LocalTop), ghostBottom) <= tolerance;
                bool bottom = Vector3.Distance(t.TransformPoint(segment.LocalBottom), ghostTop) <= tolerance;
                if (!top && !bottom) continue;
                if (found != null || (top && bottom)) return null;
                found = segment;
                above = top;
            }
            return found;
        }

        /// <summary>
        /// Returns the first live segment, in registry order, whose world bottom lies within the
        /// tolerance of the given point.
        /// </summary>
        internal static LadderSegment FindOverlapping(Vector3 bottom, float tolerance)
        {
            if (!Finite(bottom) || Registered.Count > 2048) return null;
            foreach (var segment in Registered)
            {
                if (segment == null || !segment.IsLive) continue;
                if (Vector3.Distance(
                        segment.transform.TransformPoint(segment.LocalBottom), bottom) <= tolerance)
                    return segment;
            }
            return null;
        }

        /// <summary>
        /// Point and Vector convert between Unity vectors and the domain ClimbPoint one component
        /// at a time.
        /// </summary>
        internal static ClimbPoint Point(Vector3 point) =>
            new(point.x, point.y, point.z);

        internal static Vector3 Vector(ClimbPoint point) =>
            new(point.X, point.Y, point.Z);

        /// <summary>
        /// Every component must pass LadderRules.Finite before a vector is used in geometry.
        /// </summary>
        internal static bool Finite(Vector3 point) =>
            LadderRules.Finite(point.x) &&
            LadderRules.Finite(point.y) &&
            LadderRules.Finite(point.z);
    }
}
