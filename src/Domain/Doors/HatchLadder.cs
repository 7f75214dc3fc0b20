using RenroNor.ConcernedLadders.Domain;
using RenroNor.Ladders;

namespace RenroNor.ConcernedLadders.Domain.Doors
{
    // The ladder under the hatch: where it is anchored, where the room below is probed,
    // and whether a leg crosses the hatch's opening.
    internal static class HatchLadder
    {
        internal const float RoomProbeBelowFrame = 0.05f;
        internal const float RoomProbeDepth = 1.8f;
        internal const float ContactSlack = 0.02f;
        // The runtime's default lifts, for a step that needs no panel lift: a clear lift of at
        // least Lift, then the comfortable one.
        internal const float Lift = 0.06f;
        internal const float ComfortLift = 0.3f;

        // Whether this snap mode uses the hatch's anchor.
        internal static bool UsesAnchor(LadderSnapMode mode) { return mode == LadderSnapMode.Auto || mode == LadderSnapMode.Top; }

        // Where the ladder meets the frame: the front edge of the opening, on the plane.
        internal static ClimbPoint AnchorJoint
        {
            // x 0 on the plane at z -0.8, the inner face of the front timber.
            get { return new ClimbPoint(0f, HatchGeometry.SnapPlaneY, HatchGeometry.ClearFrontZ); }
        }

        internal static LadderEdgePlacement Anchor
        {
            get
            {
                return new LadderEdgePlacement(
                    HatchGeometry.LadderOrigin,
                    0f,
                    1f,
                    0f,
                    1f,
                    AnchorJoint,
                    0f,
                    true);
            }
        }

        internal static ClimbPoint RoomProbe
        {
            get
            {
                LadderFootprint footprint = LadderFootprint.Section;
                // The probe starts 0.05 under the frame's lowest point, at y -0.0829. It sits
                // midway between the ladder section's back and front.
                return new ClimbPoint(
                    0f,
                    HatchGeometry.FrameBottomY - RoomProbeBelowFrame,
                    HatchGeometry.LadderOrigin.Z + (footprint.Back + footprint.Front) * 0.5f);
            }
        }

        /// <summary>
        /// An input that is not finite, or a negative radius, counts as a crossing, so AllowsRoute
        /// refuses it unless the lid is a passage.
        /// </summary>
        internal static bool Crosses(float x, float z, float radius, float low, float high)
        {
            if (!Finite(x) || !Finite(z) || !Finite(radius) || !Finite(low) || !Finite(high) || radius < 0f)
                return true;

            // Inside the opening and overlapping the frame's height, less the contact slack.
            float aperture = HatchGeometry.HalfAperture + radius;
            // The opening is tested as a square widened by the radius on both axes.
            bool inAperture = System.Math.Abs(x) < aperture && System.Math.Abs(z) < aperture;
            // Both ends of the frame's height move inward by 0.02, so a leg that only touches the
            // frame's top or bottom does not cross.
            float frameTop = HatchGeometry.TopY - ContactSlack;
            float frameBottom = HatchGeometry.FrameBottomY + ContactSlack;
            // The two heights may come in either order.
            bool inVertical = System.Math.Min(low, high) < frameTop
                && System.Math.Max(low, high) > frameBottom;

            return inAperture && inVertical;
        }

        // The vertical span a capsule sweeps moving between two heights.
        internal static void LegSpan(
            float fromY, float toY, float capsuleHeight, out float low, out float high)
        {
            low = System.Math.Min(fromY, toY);
            high = System.Math.Max(fromY, toY);
            // Only the top grows. Moving from 1 to 0 with height 1.8 gives 0..2.8.
            high += capsuleHeight;
        }

        internal static bool AllowsRoute(bool crosses, bool lidIsPassage)
        {
            return !crosses || lidIsPassage;
        }

        // The frame always carries; the lid only when it is a landing.
        internal static bool IsLandingSurface(HatchPart part, bool lidIsLanding)
        {
            switch (part)
            {
                // A contact on no hatch part carries. An unknown part never does.
                case HatchPart.None:  return true;
                case HatchPart.Frame: return true;
                case HatchPart.Lid:   return lidIsLanding;
                default:              return false;
            }
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
