/*
 * Describes one railing piece as a build family paired with an angle, and derives its asset names,
 * display name, icon camera and build cost from those two values. Family details come from
 * BuildFamilies.Of and display degrees from RailingGeometry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using RenroNor.ConcernedLadders.Domain.Families;

namespace RenroNor.ConcernedLadders.Domain.Railings;

internal sealed class RailingPiece
{
    internal RailingPiece(BuildFamily family, RailingAngle angle)
    {
        Family = BuildFamilies.Of(family);
        Angle = angle;
    }

    internal BuildFamilyInfo Family { get; }
    internal RailingAngle Angle { get; }
    internal RailingStyle Style => Family.Style;

    /// <summary>
    /// The angle name is lower-cased with the invariant culture so the strings are the same on
    /// every locale.
    /// </summary>
    internal string Prefab => "tcc_railing_" + Family.Word + "_" + Angle.ToString().ToLower(CultureInfo.InvariantCulture);
    internal string Token => "cl_railing_" + Family.Word + "_" + Angle.ToString().ToLower(CultureInfo.InvariantCulture);

    internal string English
    {
        get
        {
            switch (Angle)
            {
                case RailingAngle.Level: return Family.Name + " Railing";
                case RailingAngle.Short: return "Half " + Family.Name + " Railing";
                case RailingAngle.Stair:
                case RailingAngle.Steep:
                    return DegreesLabel(Angle) + " " + Family.Name + " Stair Railing";
                // Newel and any other angle fall back to the newel post name.
                default: return Family.Name + " Newel Post";
            }
        }
    }

    /// <summary>
    /// Rounds to the nearest whole degree for display.
    /// </summary>
    internal static string DegreesLabel(RailingAngle angle) => ((int)Math.Round(RailingGeometry.Degrees(angle))).ToString(CultureInfo.InvariantCulture);

    /// <summary>Angle-appropriate icon camera. The stair copies use the
    /// inclined inspection; the other pieces use an elevation that keeps the
    /// whole bar within frame.</summary>
    internal (float Azimuth, float Elevation) IconView
    {
        get
        {
            switch (Angle)
            {
                case RailingAngle.Stair:
                case RailingAngle.Steep: return (18f, 55f);
                default: return (8f, 90f);
            }
        }
    }

    internal IReadOnlyList<RailingCostLine>? Costs
    {
        get
        {
            // Families that follow a donor have no cost list of their own and return null.
            if (Family.FollowsDonor) return null;
            var level = (Angle == RailingAngle.Level || Angle == RailingAngle.Newel);
            var half = (Angle == RailingAngle.Short);
            switch (Family.Family)
            {
                case BuildFamily.Wood:
                    // Example for wood: Short costs 1, Level and Newel 2, Stair and Steep 3.
                    return new[] { new RailingCostLine("Wood", half ? 1 : (level ? 2 : 3)) };
                case BuildFamily.Copper:
                    return new[] { new RailingCostLine("Copper", 1), new RailingCostLine("Wood", 1) };
                default:
                    // Every family other than wood and copper pays one iron and one wood.
                    return new[] { new RailingCostLine("Iron", 1), new RailingCostLine("Wood", 1) };
            }
        }
    }
}
