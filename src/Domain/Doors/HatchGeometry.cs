using System;
using System.Collections.Generic;
using RenroNor.Ladders;

namespace RenroNor.ConcernedLadders.Domain.Doors
{
    // The whole footprint of the hatch. The plane is the floor.
    //
    // A square frame one module across stands on the plane around the opening. One lid
    // is hinged along the rear timber's top edge and swings up until it stands straight;
    // closed it lies across the opening.
    internal static class HatchGeometry
    {
        /// <summary>
        /// HalfModule less HalfAperture is 0.2, the same as FrameWidth. The frame boxes below use
        /// HalfModule and HalfAperture directly, so change these values together.
        /// </summary>
        internal const float Module = 2f;
        internal const float HalfModule = Module / 2f;

        // The plane: the floor the footprint sits on.
        internal const float SnapPlaneY = 0f;

        // The frame's top edge, which is where the lid hinges.
        internal const float TopY = 0.096845f;

        // The lowest point of the frame, a little below the plane.
        internal const float FrameBottomY = -0.032905005f;

        // The depth of a frame timber.
        internal const float FrameWidth = 0.2f;

        // Half the opening between the frame's timbers.
        internal const float HalfAperture = 0.8f;

        // The lid stops this short of the opening's edge.
        internal const float LidGap = 0.01f;
        /// <summary>
        /// 0.8 - 0.01 = 0.79, so the lid is 1.58 long and leaves a 0.01 gap at each edge of the 1.6
        /// opening.
        /// </summary>
        internal const float HalfLid = HalfAperture - LidGap;

        // The lid's length back from the hinge, and its thickness.
        internal const float LidLength = HalfLid * 2f;
        internal const float LidThickness = 0.08f;

        /// <summary>
        /// The hinge is on the rear edge at z 0.79, and the closed lid reaches back to z -0.79.
        /// </summary>
        internal const float HingeY = TopY;
        internal const float HingeZ = HalfLid;

        // Straight up.
        internal const float OpenAngleDegrees = 90f;

        // The clear space under the hatch, front to back.
        internal const float ClearRearZ = 0.71000004f;
        /// <summary>
        /// The front clearance is the front timber's inner face. The rear clearance, 0.71, stops
        /// 0.09 short of the rear timber's face at 0.8.
        /// </summary>
        internal const float ClearFrontZ = -HalfAperture;

        internal const string CornerSnapToken = "$hud_snappoint_corner";

        // The lid's centre and size at the given angle.
        internal static LidPose Lid(float angleDegrees)
        {
            // A NaN angle reads as closed. Other angles are held to 0..90.
            float angle = Clamp(angleDegrees);
            double radians = angle * Math.PI / 180.0;
            float cos = (float)Math.Cos(radians);
            float sin = (float)Math.Sin(radians);

            // This is the offset from the hinge to the lid's centre, rotated about x. At 0° it is
            // (-0.04, -0.79), so the centre is at z 0 just below TopY. At 90° it is (0.79, -0.04),
            // so the lid stands above the hinge.
            float relativeY = (-LidThickness / 2f) * cos - (-HalfLid) * sin;
            float relativeZ = (-LidThickness / 2f) * sin + (-HalfLid) * cos;

            // The size is the lid's own size and is not rotated with the pose.
            return new LidPose(
                angle,
                new ClimbPoint(0f, HingeY + relativeY, HingeZ + relativeZ),
                new ClimbPoint(LidLength, LidThickness, LidLength));
        }

        // One of the lid's eight corners at the given angle, rotated about the hinge.
        internal static ClimbPoint LidCorner(float angleDegrees, int index)
        {
            double radians = Clamp(angleDegrees) * Math.PI / 180.0;
            float cos = (float)Math.Cos(radians);
            float sin = (float)Math.Sin(radians);

            // Bit 0 picks the side. Bit 1 picks the top face or the underside. Bit 2 picks the
            // hinge edge or the free edge. The pose is the same rotation that Lid uses.
            float u = (index & 1) == 0 ? -HalfLid : HalfLid;
            float v = (index & 2) == 0 ? 0f : -LidThickness;
            float w = (index & 4) == 0 ? 0f : -LidLength;

            return new ClimbPoint(
                u,
                HingeY + v * cos - w * sin,
                HingeZ + v * sin + w * cos);
        }

        internal static ClimbPoint[] LidCorners(float angleDegrees)
        {
            ClimbPoint[] corners = new ClimbPoint[8];
            for (int index = 0; index < corners.Length; index++)
                corners[index] = LidCorner(angleDegrees, index);
            return corners;
        }

        // The frame's four corners on the plane.
        internal static readonly IReadOnlyList<ClimbPoint> CornerSnaps = new[]
        {
            new ClimbPoint( HalfModule, SnapPlaneY, -HalfModule),
            new ClimbPoint(-HalfModule, SnapPlaneY, -HalfModule),
            new ClimbPoint( HalfModule, SnapPlaneY,  HalfModule),
            new ClimbPoint(-HalfModule, SnapPlaneY,  HalfModule),
        };

        // Where the ladder stands: one module below the plane, in front of the opening.
        internal static ClimbPoint LadderOrigin =>
            new ClimbPoint(0f, -Module, -0.87f);

        internal static float ClimberCentreZ(LadderFace face, float radius)
        {
            LadderFootprint footprint = LadderFootprint.Section;
            return LadderOrigin.Z + ClimbPolicy.LaneDepth(face, radius, footprint.Back, footprint.Front);
        }

        /// <summary>
        /// A radius that is not finite or lies outside 0.05..1 returns false and leaves every
        /// margin at negative infinity. A negative margin means the climber overlaps that edge. For
        /// example, radius 0.3 gives a side margin of 0.5.
        /// </summary>
        internal static bool ClimberMargins(
            float radius, out float front, out float rear, out float side)
        {
            front = rear = side = float.NegativeInfinity;
            if (!Finite(radius) || radius < 0.05f
                || radius > 1f) return false;
            float centre = ClimberCentreZ(LadderFace.Front, radius);
            front = centre - radius - ClearFrontZ;
            rear = ClearRearZ - (centre + radius);
            side = HalfAperture - radius;
            return true;
        }

        /// <summary>
        /// The tightest of the three margins. A rejected radius gives negative infinity, so any
        /// clearance test against it fails.
        /// </summary>
        internal static float ClimberMargin(float radius)
        {
            float front, rear, side;
            return ClimberMargins(radius, out front, out rear, out side)
                ? Math.Min(front, Math.Min(rear, side))
                : float.NegativeInfinity;
        }

        private static float Clamp(float angleDegrees)
        {
            return float.IsNaN(angleDegrees) ? 0f : Math.Max(0f, Math.Min(OpenAngleDegrees, angleDegrees));
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        // The frame's four timbers around the opening.
        internal static readonly IReadOnlyList<HatchBox> Frame = new[]
        {
            // Front and rear timbers, the full width of the hatch.
            new HatchBox(new ClimbPoint(-HalfModule, FrameBottomY, -HalfModule),
                         new ClimbPoint( HalfModule, TopY,         -HalfAperture)),
            new HatchBox(new ClimbPoint(-HalfModule, FrameBottomY, HalfAperture),
                         new ClimbPoint( HalfModule, TopY,          HalfModule)),

            // Left and right timbers between them.
            new HatchBox(new ClimbPoint(-HalfModule, FrameBottomY, -HalfAperture),
                         new ClimbPoint(-HalfAperture, TopY, HalfAperture)),
            new HatchBox(new ClimbPoint( HalfAperture, FrameBottomY, -HalfAperture),
                         new ClimbPoint( HalfModule, TopY, HalfAperture)),
        };
    }
}
