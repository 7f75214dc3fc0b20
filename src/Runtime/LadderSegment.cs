/*
 * Keeps a static registry of enabled ladder sections, bumping Revision on every add or remove, and
 * answers hover and use prompts by deferring to LadderRuntime.Current. TryGeometry maps the local
 * end points into world space and accepts only an upright section of about two metres before
 * measuring it. The static finders and the run builder walk that registry and skip sections whose
 * network object has no ZDO. They refuse to search at all once the registry holds more than
 * LadderRules.MaximumRegisteredSegments. Point and Vector convert between Unity vectors and the
 * domain ClimbPoint.
 */
using System;
using System.Collections.Generic;
using RenroNor.ConcernedLadders.Domain;
using RenroNor.Ladders;
using UnityEngine;

namespace RenroNor.ConcernedLadders.Runtime
{
    internal sealed class LadderSegment : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// A HashSet keeps repeated enables from duplicating a section. Revision counts events, not
        /// changes to the set: OnDisable followed by OnDestroy bumps it twice even though the
        /// second Remove finds nothing.
        /// </summary>
        private static readonly HashSet<LadderSegment> Registered = new HashSet<LadderSegment>();
        internal static int Revision { get; private set; }

        /// <summary>
        /// The defaults put the top two units above the bottom, which is inside the 1.95 to 2.05
        /// height window that TryGeometry requires.
        /// </summary>
        public Vector3 LocalBottom = Vector3.zero;
        public Vector3 LocalTop = new Vector3(0f, 2f, 0f);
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
        private ZNetView _view;

        /// <summary>
        /// The ZNetView is looked up lazily and looked up again while it is still null. A section
        /// counts as live only once that view has a ZDO.
        /// </summary>
        internal bool IsLive
        {
            get
            {
                if (_view == null) _view = GetComponent<ZNetView>();
                return _view != null && _view.GetZDO() != null;
            }
        }

        private void OnEnable() { Registered.Add(this); Revision++; }
        private void OnDisable() { Registered.Remove(this); Revision++; }
        private void OnDestroy() { Registered.Remove(this); Revision++; }

        public string GetHoverName()
        {
            return Localization.instance == null ? DisplayName : Localization.instance.Localize(DisplayName);
        }

        /// <summary>
        /// If the runtime reports climbing, the prompt lists the dismount, jump and drop keys. If a
        /// climber exists but this section is out of reach, only a reach hint is shown. Otherwise,
        /// including when there is no climber, the climb prompt is shown.
        /// </summary>
        public string GetHoverText()
        {
            LadderRuntime climber = LadderRuntime.Current;
            string text;
            if (climber != null && climber.IsClimbing)
            {
                text = GetHoverName()
                    + "\n[<color=yellow><b>$KEY_Use</b></color>] $cl_ladder_dismount"
                    + "\n[<color=yellow><b>$KEY_Jump</b></color>] $cl_ladder_jump"
                    + "\n[<color=yellow><b>$KEY_Crouch</b></color>] $cl_ladder_drop";
            }
            else if (climber != null && !climber.InReach(this))
                text = GetHoverName() + "\n$cl_hover_reach";
            else text = GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $cl_ladder_climb";
            // Without a Localization instance the raw tokens are returned unchanged.
            return Localization.instance == null ? text : Localization.instance.Localize(text);
        }

        public float GetHoverOffset() { return 0f; }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a tap from the local player is handled. The method returns false whether or not
            // Use was called.
            if (hold || user != Player.m_localPlayer) return false;
            LadderRuntime climber = LadderRuntime.Current;
            if (climber != null) climber.Use(this);
            return false;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        internal bool TryGeometry(out LadderGeometry geometry)
        {
            geometry = default(LadderGeometry);
            // The `this == null` test uses Unity's overloaded equality, so a destroyed component
            // fails here.
            if (this == null || !isActiveAndEnabled || !gameObject.activeInHierarchy) return false;
            // Unlike IsLive, this looks for the ZNetView on parents as well as this object.
            ZNetView view = GetComponentInParent<ZNetView>();
            if (view == null || !view.IsValid()) return false;
            Vector3 bottom = transform.TransformPoint(LocalBottom);
            Vector3 top = transform.TransformPoint(LocalTop);
            Vector3 outward = transform.TransformDirection(LocalOutward);
            if (!Finite(bottom) || !Finite(top) || !Finite(outward)) return false;
            // Example: with an unscaled transform and the default LocalTop, the height is 2 and
            // passes; a vertical scale of 1.1 gives 2.2 and is rejected. The ends may drift at
            // most 0.02 horizontally, the outward vector must be level to within 0.01, and the
            // back depth must be strictly less than the front depth (defaults 0.08 and 0.24).
            float height = top.y - bottom.y;
            // Only the full-height model is climbable.
            if (height < 1.95f || height > 2.05f ||
                Math.Abs(top.x - bottom.x) > 0.02f || Math.Abs(top.z - bottom.z) > 0.02f ||
                Math.Abs(outward.y) > 0.01f || !LadderRules.Finite(Width) || !LadderRules.Finite(RungPitch) ||
                !LadderRules.Finite(FrontFaceDepth) || FrontFaceDepth < 0f || FrontFaceDepth > 0.5f ||
                !LadderRules.Finite(BackFaceDepth) || BackFaceDepth < -0.5f || BackFaceDepth >= FrontFaceDepth)
                return false;
            // Only the horizontal part of the outward direction sets the heading.
            return LadderGeometry.TryMeasure(Point(bottom), Point(top), ClimbHeading.FromXz(outward.x, outward.z), Width, RungPitch, out geometry);
        }

        /// <summary>
        /// Returns false with an empty list when the registry is over the cap. Otherwise it returns
        /// true, even with nothing measured, and silently drops dead sections or sections that fail
        /// TryGeometry.
        /// </summary>
        internal static bool TryCopyWorkerSections(out List<WorkerLadderSection> measured)
        {
            measured = new List<WorkerLadderSection>();
            if (Registered.Count > LadderRules.MaximumRegisteredSegments) return false;
            foreach (LadderSegment segment in Registered)
            {
                if (segment == null || !segment.IsLive) continue;
                LadderGeometry geometry;
                if (segment.TryGeometry(out geometry))
                    measured.Add(new WorkerLadderSection(
                        segment.GetInstanceID(), geometry, segment.FrontFaceDepth, segment.BackFaceDepth));
            }
            return true;
        }

        internal static bool TryRun(LadderSegment anchor, List<LadderSegment> segments, out LadderGeometry run)
        {
            // The output list is cleared first, so it is empty whenever this returns false.
            segments.Clear(); run = default(LadderGeometry);
            if (Registered.Count > LadderRules.MaximumRegisteredSegments) return false;
            List<LadderSample> samples = new List<LadderSample>();
            // Maps instance ids back to components, because the domain run builder works only with
            // ids.
            Dictionary<int, LadderSegment> owners = new Dictionary<int, LadderSegment>();
            foreach (LadderSegment segment in Registered)
            {
                LadderGeometry geometry;
                if (segment == null || !segment.IsLive || !segment.TryGeometry(out geometry)) continue;
                int id = segment.GetInstanceID();
                samples.Add(new LadderSample(id, geometry));
                owners[id] = segment;
            }
            List<int> ids;
            // The anchor's id is passed even if the anchor itself was filtered out above;
            // LadderRules decides what happens then.
            if (!LadderRules.TryBuildRun(samples, anchor.GetInstanceID(), out ids, out run)) return false;
            foreach (int id in ids) segments.Add(owners[id]);
            return true;
        }

        // Returns the first section whose lane depth and facing match the given feet position
        // and heading, and reports which face the player is on.
        internal static LadderSegment FindLane(Vector3 feet, Vector3 forward, float radius, out LadderFace face)
        {
            face = LadderFace.Front;
            // The radius must lie between 0.05 and 1, and any NaN or infinite input fails the
            // Finite checks, so null is returned.
            if (!Finite(feet) || !Finite(forward) || !LadderRules.Finite(radius) || radius < 0.05f || radius > 1f || Registered.Count > LadderRules.MaximumRegisteredSegments) return null;
            ClimbPoint point = Point(feet);
            foreach (LadderSegment segment in Registered)
            {
                LadderGeometry geometry;
                if (segment == null || !segment.IsLive || !segment.TryGeometry(out geometry)) continue;
                // Example: for a section from y 10 to y 12, feet between 8.4 and 12.1 are
                // considered, and only within 0.25 sideways of the ladder line.
                if (feet.y < geometry.Bottom.Y - 1.6f || feet.y > geometry.Top.Y + 0.1f || geometry.SidewaysOffsetOf(point) > 0.25f) continue;
                float depth = geometry.ReachFrom(point);
                // Front is tried before Rear, so when both lane depths fit within 0.15 and the
                // heading suits both, Front is reported.
                foreach (LadderFace candidate in Faces)
                {
                    float expected = ClimbPolicy.LaneDepth(candidate, radius, segment.BackFaceDepth, segment.FrontFaceDepth);
                    if (Math.Abs(depth - expected) > 0.15f) continue;
                    // The face's integer value, negated, scales the standing-side direction. The
                    // horizontal part of forward, which is not normalised here, must reach 0.85
                    // along it, so the player must face nearly that way.
                    float outward = -(float)(int)candidate;
                    if (forward.x * geometry.StandingSide.X * outward +
                        forward.z * geometry.StandingSide.Z * outward >= 0.85f)
                    {
                        face = candidate;
                        return segment;
                    }
                }
            }
            return null;
        }

        // A neighbour counts only when its top meets the ghost's bottom or its bottom meets the
        // ghost's top within `tolerance`. Returns the single partner or null, and reports whether
        // the ghost sits above the partner.
        internal static LadderSegment FindStackPartner(Vector3 ghostBottom, Vector3 ghostTop, float tolerance, out bool above)
        {
            // `join` means an existing top meets the ghost's bottom, so the ghost sits above;
            // `extend` means an existing bottom meets the ghost's top.
            above = false;
            if (!Finite(ghostBottom) || !Finite(ghostTop) || Registered.Count > LadderRules.MaximumRegisteredSegments) return null;
            LadderSegment best = null;
            foreach (LadderSegment segment in Registered)
            {
                // Raw transform points are used here, not TryGeometry, so a live section that
                // fails the shape check can still be a partner.
                if (segment == null || !segment.IsLive) continue;
                Transform transform = segment.transform;
                Vector3 bottom = transform.TransformPoint(segment.LocalBottom);
                Vector3 top = transform.TransformPoint(segment.LocalTop);
                bool join = Vector3.Distance(top, ghostBottom) <= tolerance;
                bool extend = Vector3.Distance(bottom, ghostTop) <= tolerance;
                if (!join && !extend) continue;
                // A second match, or one section matching at both ends, returns null. On that null
                // return, `above` keeps any value set by an earlier match.
                if (best != null || (join && extend)) return null;
                best = segment;
                above = join;
            }
            return best;
        }

        // Returns a live section whose bottom lies within `tolerance` of the given point.
        internal static LadderSegment FindOverlapping(Vector3 bottom, float tolerance)
        {
            // Returns the first match in HashSet iteration order, which is not specified.
            if (!Finite(bottom) || Registered.Count > LadderRules.MaximumRegisteredSegments) return null;
            foreach (LadderSegment segment in Registered)
            {
                if (segment == null || !segment.IsLive) continue;
                if (Vector3.Distance(segment.transform.TransformPoint(segment.LocalBottom), bottom) <= tolerance) return segment;
            }
            return null;
        }
        internal static ClimbPoint Point(Vector3 point) { return new ClimbPoint(point.x, point.y, point.z); }
        internal static Vector3 Vector(ClimbPoint point) { return new Vector3(point.X, point.Y, point.Z); }
        internal static bool Finite(Vector3 point)
        {
            return LadderRules.Finite(point.x) && LadderRules.Finite(point.y) && LadderRules.Finite(point.z);
        }
        /// <summary>
        /// The order of this array sets the face priority in FindLane.
        /// </summary>
        private static readonly LadderFace[] Faces = new LadderFace[] { LadderFace.Front, LadderFace.Rear };
    }
}
