/*
 * Defines the fixed geometry of a sloped cellar hatch: a frame outline, two hinged leaves that lie
 * on the slope, and the clear opening a climber passes through. Points are built in a slope frame
 * and converted to piece space by ToPiece. In that frame, u runs across, v runs up the slope from
 * SlopeOrigin, and w runs out of the slope. SlopeCorner rotates a leaf corner about its hinge for
 * a clamped angle, and the sweep boxes bound the leaf's whole swing. The margin methods report how
 * much room a climber of a given radius has inside the aperture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenroNor.Ladders;

namespace RenroNor.ConcernedLadders.Domain.Doors
{
    /// <summary>
    /// All cellar-family specific geometry lives here, rather than polluting <see cref="ClimbPolicy"/>
    /// with a third profile.
    /// </summary>
    internal static class CellarGeometry
    {
        internal const float Module = 2f;
        internal const float HalfModule = 1f;
        internal const float SnapPlaneY = 0f;

        internal const float FloorTopY = 0.096845f;
        internal const float FrameBottomY = -0.032905005f;
        internal const float FrontHeight = 0.05f;
        internal const float SlopeTangent = 0.85625f;
        internal const float FrontTopY = 0.146845f;
        /// <summary>
        /// Equals TopAt(HalfModule): 0.146845 + 2 × 0.85625 = 1.859345, so the profiles meet the
        /// slope exactly at the rear edge.
        /// </summary>
        internal const float RearTopY = 1.859345f;
        internal const float CheekWidth = 0.15f;
        internal const float FrontPanelDepth = CheekWidth;
        internal const float RearHeaderDepth = 0.2f;
        internal const float RearBeamHeight = 0.3f;

        /// <summary>
        /// The opening spans ±0.85 in x but only z -0.85 to 0.8. The front panel fills z -1..-0.85
        /// (0.15 deep) and the rear header fills z 0.8..1 (0.2 deep).
        /// </summary>
        internal const float HalfAperture = 0.85f;
        internal const float ApertureFrontZ = -HalfAperture;
        internal const float ApertureRearZ = 0.8f;

        internal const float LeafGap = 0.01f;
        internal const float SeamGap = 0.01f;
        internal const float LeafThickness = 0.06f;
        /// <summary>
        /// With HingeU 0.84 and LeafWidth 0.835, a closed leaf spans |u| 0.005..0.84, leaving 0.01
        /// between the leaves' inner edges.
        /// </summary>
        internal const float HingeU = 0.84000003f;
        internal const float LeafWidth = 0.83500004f;
        internal const float OpenAngleDegrees = 90f;
        internal const float ClearHalfWidth = 0.78000003f;
        internal const string CornerSnapToken = "$hud_snappoint_corner";

        /// <summary>
        /// About 40.6°; its cosine and sine (about 0.760 and 0.650) drive every slope-to-piece
        /// conversion.
        /// </summary>
        internal static readonly float SlopeDegrees = (float)(Math.Atan(SlopeTangent) * 180.0 / Math.PI);
        private static readonly float SlopeCos = (float)Math.Cos(Math.Atan(SlopeTangent));
        private static readonly float SlopeSin = (float)Math.Sin(Math.Atan(SlopeTangent));

        /// <summary>
        /// Places the leaf's start edge at z = -1 + 0.16 = -0.84, just behind ApertureFrontZ.
        /// </summary>
        internal static readonly float LeafStartV = 0.16000001f / SlopeCos;
        /// <summary>
        /// Places the underside of the end edge (w = -LeafThickness) at z = -1 + 1.79 = 0.79, just
        /// short of ApertureRearZ; the leaf then spans v of about 0.21..2.31.
        /// </summary>
        internal static readonly float LeafEndV = (1.79f - LeafThickness * SlopeSin) / SlopeCos;
        internal static readonly float LeafLength = LeafEndV - LeafStartV;
        /// <summary>
        /// Diagonal of the leaf's cross-section (about 0.837), the farthest any leaf edge gets from
        /// the hinge line during the swing.
        /// </summary>
        internal static readonly float LeafReach = (float)Math.Sqrt(LeafWidth * LeafWidth + LeafThickness * LeafThickness);

        /// <summary>
        /// Slope top at the rear aperture edge minus the beam height: 0.146845 + 1.8 × 0.85625 −
        /// 0.3 ≈ 1.388.
        /// </summary>
        internal static readonly float RearBeamBottomY = TopAt(ApertureRearZ) - RearBeamHeight;

        /// <summary>The two cheeks, the front panel and the rear header.</summary>
        internal static readonly IReadOnlyList<CellarPrism> Frame = new[]
        {
            new CellarPrism("cheek_left", -HalfModule, -HalfAperture, Cheek()),
            new CellarPrism("cheek_right", HalfAperture, HalfModule, Cheek()),
            new CellarPrism("front_panel", -HalfAperture, HalfAperture, new[]
                {
                    new ProfilePoint(-HalfModule, FrameBottomY), new ProfilePoint(-HalfAperture, FrameBottomY),
                    new ProfilePoint(-HalfAperture, TopAt(-HalfAperture)), new ProfilePoint(-HalfModule, FrontTopY)
                }),
            new CellarPrism("rear_header", -HalfAperture, HalfAperture, new[]
                {
                    new ProfilePoint(ApertureRearZ, RearBeamBottomY),
                    new ProfilePoint(HalfModule, RearBeamBottomY), new ProfilePoint(HalfModule, RearTopY),
                    new ProfilePoint(ApertureRearZ, TopAt(ApertureRearZ))
                }),
        };

        internal static IReadOnlyList<ClimbPoint> CornerSnaps => HatchGeometry.CornerSnaps;
        internal static ClimbPoint SlopeOrigin => new(0f, FrontTopY, -HalfModule);

        /// <summary>
        /// Linear and unclamped, so z outside -1..1 extrapolates. For example, TopAt(-0.85) =
        /// 0.146845 + 0.15 × 0.85625 ≈ 0.275.
        /// </summary>
        internal static float TopAt(float z) => FrontTopY + (z + HalfModule) * SlopeTangent;

        /// <summary>
        /// x is u; growing v climbs the slope, and growing w raises y and pulls z toward the front
        /// along the slope's outward normal.
        /// </summary>
        internal static ClimbPoint ToPiece(float u, float w, float v) =>
            new(u, FrontTopY + v * SlopeSin + w * SlopeCos,
                -HalfModule + v * SlopeCos - w * SlopeSin);

        internal static ClimbPoint HingeInSlope(CellarLeaf leaf) => new(
            leaf == CellarLeaf.Right ? HingeU : -HingeU, 0f, (LeafStartV + LeafEndV) / 2f);

        internal static float HingeRotationSign(CellarLeaf leaf) => leaf == CellarLeaf.Right ? -1f : 1f;

        /// <summary>
        /// Moves from the hinge half the width toward the centre line and half the thickness below
        /// the slope; v stays 0 because the hinge sits at mid-length.
        /// </summary>
        internal static ClimbPoint LeafCentreInHinge(CellarLeaf leaf)
        {
            float centre = LeafWidth / 2f;
            return new(leaf == CellarLeaf.Right ? -centre : centre, -LeafThickness / 2f, 0f);
        }

        internal static ClimbPoint LeafSize => new(LeafWidth, LeafThickness, LeafLength);

        internal static ClimbPoint LeafCorner(CellarLeaf leaf, float angleDegrees, int index)
        {
            SlopeCorner(leaf, angleDegrees, index, out float u, out float w, out float v);
            return ToPiece(u, w, v);
        }

        /// <summary>
        /// Index bits pick the corner: bit 1 selects the end edge in v, bit 2 the underside, and
        /// bit 4 the edge far from the hinge. The corner is rotated about the hinge, then u is
        /// mirrored for the left leaf. At 90°, the right leaf's index 4 corner gets u 0.84 and w
        /// 0.835, standing straight out of the slope.
        /// </summary>
        internal static void SlopeCorner(CellarLeaf leaf, float angleDegrees, int index,
            out float u, out float w, out float v)
        {
            double radians = Clamp(angleDegrees) * Math.PI / 180.0;
            float cos = (float)Math.Cos(radians);
            float sin = (float)Math.Sin(radians);
            float x = (index & 4) == 0 ? 0f : -LeafWidth;
            float y = (index & 2) == 0 ? 0f : -LeafThickness;
            float hinge = HingeU + x * cos + y * sin;
            w = -x * sin + y * cos;
            v = (index & 1) == 0 ? LeafStartV : LeafEndV;
            u = leaf == CellarLeaf.Right ? hinge : -hinge;
        }

        internal static ClimbPoint[] LeafCorners(CellarLeaf leaf, float angleDegrees)
        {
            ClimbPoint[] corners = new ClimbPoint[8];
            for (int i = 0; i < corners.Length; i++) corners[i] = LeafCorner(leaf, angleDegrees, i);
            return corners;
        }

        /// <summary>
        /// Bounds the 0..90° swing: u reaches inward to HingeU − LeafReach (about 0.003), w spans
        /// from the closed underside to the raised width, and v covers the leaf length.
        /// </summary>
        internal static HatchBox SweepInSlope(CellarLeaf leaf)
        {
            float openU = HingeU - LeafReach;
            if (leaf == CellarLeaf.Right)
                return new(new(openU, -LeafThickness, LeafStartV), new(HingeU, LeafWidth, LeafEndV));
            return new(new(-HingeU, -LeafThickness, LeafStartV), new(-openU, LeafWidth, LeafEndV));
        }

        /// <summary>
        /// Transforms all eight corners and keeps the extremes, so the result encloses the tilted
        /// box and is larger than it. The bit order here differs from SlopeCorner's, which is
        /// harmless because every corner is visited.
        /// </summary>
        internal static HatchBox SweepInPiece(CellarLeaf leaf)
        {
            HatchBox slope = SweepInSlope(leaf);
            float xMin = float.PositiveInfinity, yMin = float.PositiveInfinity, zMin = float.PositiveInfinity;
            float xMax = float.NegativeInfinity, yMax = float.NegativeInfinity, zMax = float.NegativeInfinity;
            for (int index = 0; index < 8; index++)
            {
                ClimbPoint p = ToPiece((index & 1) == 0 ? slope.Min.X : slope.Max.X,
                    (index & 2) == 0 ? slope.Min.Y : slope.Max.Y,
                    (index & 4) == 0 ? slope.Min.Z : slope.Max.Z);
                xMin = Math.Min(xMin, p.X); yMin = Math.Min(yMin, p.Y); zMin = Math.Min(zMin, p.Z);
                xMax = Math.Max(xMax, p.X); yMax = Math.Max(yMax, p.Y); zMax = Math.Max(zMax, p.Z);
            }
            return new(new(xMin, yMin, zMin), new(xMax, yMax, zMax));
        }

        internal static HatchBox ClearColumn(float bottomY, float topY) =>
            new(new(-ClearHalfWidth, bottomY, ApertureFrontZ), new(ClearHalfWidth, topY, ApertureRearZ));

        /// <summary>
        /// The radius must be finite and within 0.05..1; otherwise this returns
        /// false with both margins at negative infinity. With radius 0.3, side is 0.48 and travel
        /// is 1.65 - 0.6 = 1.05.
        /// </summary>
        internal static bool PassageMargins(float radius, out float side, out float travel)
        {
            side = travel = float.NegativeInfinity;
            if (!Finite(radius) || radius < 0.05f || radius > 1f) return false;
            side = ClearHalfWidth - radius;
            travel = (ApertureRearZ - ApertureFrontZ) - 2f * radius;
            return true;
        }

        internal static ClimbPoint PlannedLadderOrigin => new(0f, -2f, -0.92f);

        /// <summary>
        /// Same radius rule as PassageMargins. The climber's centre z is -0.92 plus ClimbPolicy's
        /// lane depth; a negative front or rear margin means the climber's circle overlaps that
        /// aperture edge.
        /// </summary>
        internal static bool ClimberMargins(float radius, out float front, out float rear, out float side)
        {
            front = rear = side = float.NegativeInfinity;
            if (!Finite(radius) || radius < 0.05f || radius > 1f) return false;
            LadderFootprint section = LadderFootprint.Section;
            float origin = PlannedLadderOrigin.Z + ClimbPolicy.LaneDepth(LadderFace.Front, radius, section.Back, section.Front);
            front = (origin - radius) - ApertureFrontZ;
            rear = ApertureRearZ - (origin + radius);
            side = ClearHalfWidth - radius;
            return true;
        }

        /// <summary>
        /// Outline in (z, y) across the full module depth: a flat bottom at FrameBottomY and a top
        /// edge following the slope.
        /// </summary>
        private static ProfilePoint[] Cheek() => new[]
        {
            new ProfilePoint(-HalfModule, FrameBottomY), new ProfilePoint(HalfModule, FrameBottomY),
            new ProfilePoint(HalfModule, RearTopY), new ProfilePoint(-HalfModule, FrontTopY)
        };

        /// <summary>
        /// NaN becomes 0; infinities clamp to 0 or 90.
        /// </summary>
        private static float Clamp(float angleDegrees) =>
            float.IsNaN(angleDegrees) ? 0f : Math.Max(0f, Math.Min(OpenAngleDegrees, angleDegrees));

        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
