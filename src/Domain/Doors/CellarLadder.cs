using RenroNor.Ladders;

namespace RenroNor.ConcernedLadders.Domain.Doors
{
    /// <summary>
    /// Pure support/room predicates. Unity supplies sampled ray hit heights; this class does not sample a
    /// terrain or own presentation heuristics.
    /// </summary>
    internal static class CellarLadder
    {
        internal const float RoomProbeDepth = 1.8f;
        internal const float PanelClearance = 0.05f;
        /// <summary>
        /// The front panel's top at the aperture edge plus clearance: ≈ 0.275 + 0.05 = 0.325.
        /// </summary>
        internal static readonly float OverPanelY = CellarGeometry.TopAt(CellarGeometry.ApertureFrontZ) + PanelClearance;

        internal static bool UsesAnchor(LadderSnapMode mode) => HatchLadder.UsesAnchor(mode);
        internal static ClimbPoint AnchorJoint => new(0f, 0f, CellarGeometry.ApertureFrontZ);
        internal static LadderEdgePlacement Anchor => new(CellarGeometry.PlannedLadderOrigin, 0f, 1f, 0f, 1f,
            AnchorJoint, 0f, true);

        /// <summary>
        /// y is PanelClearance below FrameBottomY (-0.0329 - 0.05). z is the middle of the ladder
        /// section's depth.
        /// </summary>
        internal static ClimbPoint RoomProbe => new(0f, -0.08290501f,
            CellarGeometry.PlannedLadderOrigin.Z + (LadderFootprint.Section.Back + LadderFootprint.Section.Front) / 2f);

        internal static bool Crosses(float x, float z, float radius, float low, float high)
        {
            // Non-finite input or a negative radius counts as crossing, so a bad sample never
            // reports the frame as clear.
            if (!Finite(x) || !Finite(z) || !Finite(radius) || !Finite(low) || !Finite(high) || radius < 0f) return true;
            // Anything outside the aperture grown by radius on every side never crosses.
            if (System.Math.Abs(x) >= CellarGeometry.HalfAperture + radius ||
                z <= CellarGeometry.ApertureFrontZ - radius || z >= CellarGeometry.ApertureRearZ + radius) return false;
            // A point in the radius margin outside the aperture takes the slope height at the
            // nearest aperture edge.
            float apertureZ = System.Math.Max(CellarGeometry.ApertureFrontZ,
                System.Math.Min(CellarGeometry.ApertureRearZ, z));
            float floorTop = CellarGeometry.TopAt(apertureZ);
            // low and high may come in either order. The span crosses when it overlaps the band
            // from FrameBottomY to the slope top, with each end of the band shrunk by
            // ContactSlack.
            return System.Math.Min(low, high) < floorTop - HatchLadder.ContactSlack &&
                System.Math.Max(low, high) > CellarGeometry.FrameBottomY + HatchLadder.ContactSlack;
        }

        /// <summary>
        /// All bounds are strict, so a point exactly on an aperture edge or at OverPanelY is
        /// outside.
        /// </summary>
        internal static bool InOpening(float x, float y, float z) => Finite(x) && Finite(y) && Finite(z) &&
            InOpeningPlan(x, z) && y > -CellarGeometry.Module && y < OverPanelY;

        /// <summary>True only when the climber leaves the opening's footprint while still above the frame's bottom.</summary>
        internal static bool LeavesOverFrame(float inX, float inY, float inZ, float outX, float outY, float outZ) =>
            InOpening(inX, inY, inZ) && Finite(outX) && Finite(outY) && Finite(outZ) &&
            !InOpeningPlan(outX, outZ) && outY > CellarGeometry.FrameBottomY;

        internal static bool TryPanelLift(float baseY, float overPanelY, out float lift)
        {
            // For example, baseY 0 against OverPanelY ≈ 0.325 gives a lift of 0.325. If no lift is
            // needed, this returns false with a lift of 0.
            lift = overPanelY - baseY;
            if (!Finite(lift) || lift <= 0f) {
                lift = 0f;
                return false;
            }
            return true;
        }

        /// <summary>Below the comfort lift: a clear lift of at least the minimum, then the comfort lift. Otherwise the panel lift alone.</summary>
        internal static float[] Lifts(float panelLift)
        {
            // A non-finite lift yields no candidates at all.
            if (!Finite(panelLift)) return System.Array.Empty<float>();
            return panelLift >= HatchLadder.ComfortLift
                ? new[] { panelLift }
                : new[] { System.Math.Max(HatchLadder.Lift, panelLift), HatchLadder.ComfortLift };
        }

        private static bool InOpeningPlan(float x, float z) =>
            System.Math.Abs(x) < CellarGeometry.HalfAperture &&
            z > CellarGeometry.ApertureFrontZ && z < CellarGeometry.ApertureRearZ;

        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }

    internal readonly struct DoorCost
    {
        internal DoorCost(string item, int amount) { Item = item; Amount = amount; }
        internal string Item { get; }
        internal int Amount { get; }
    }
}
