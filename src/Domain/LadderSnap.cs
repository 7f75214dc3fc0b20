using System;
using RenroNor.Ladders;

namespace RenroNor.ConcernedLadders.Domain;

/// <summary>Stacking and column extension of ladder sections. Y is up and a
/// section is two metres tall.</summary>
internal static class LadderSnap
{
    internal const float Coincident = 0.01f;
    internal const float SectionHeight = 2f;

    /// <summary>Aligns the ghost onto a partner section when one of the
    /// ghost's ends coincides with the opposite end of the partner.</summary>
    internal static bool TryAlignStack(ClimbPoint ghostBottom, ClimbPoint ghostTop,
        ClimbPoint partnerBottom, ClimbPoint partnerTop,
        out ClimbPoint alignedOrigin, out bool above)
    {
        alignedOrigin = default;
        above = false;
        // Checked first, so if both ends coincide the ghost goes above.
        if (Distance(ghostBottom, partnerTop) <= Coincident) { alignedOrigin = partnerTop; above = true; return true; }
        if (Distance(ghostTop, partnerBottom) <= Coincident)
        {
            // The origin is the ghost's bottom, two metres under the partner's bottom.
            alignedOrigin = new ClimbPoint(partnerBottom.X, partnerBottom.Y - SectionHeight, partnerBottom.Z);
            return true;
        }
        return false;
    }

    /// <summary>Extends a run by one section above its top or below its
    /// bottom.</summary>
    internal static bool TryExtendColumn(float aimHeight, ClimbPoint runBottom, ClimbPoint runTop,
        Extend extend, bool standsOnSomething,
        out ClimbPoint alignedOrigin, out bool above)
    {
        alignedOrigin = default; above = false;
        // The run must be at least one section (1.99) tall.
        if (float.IsNaN(aimHeight) || float.IsInfinity(aimHeight) || runTop.Y - runBottom.Y < SectionHeight - .01f) return false;
        // Nearest goes above when standing on something or when aiming at or above the middle. For
        // a run from 0 to 4, aiming at 1.9 goes below and 2 goes above.
        above = extend == Extend.Above || (extend == Extend.Nearest && (standsOnSomething || aimHeight >= (runBottom.Y + runTop.Y) * 0.5f));
        alignedOrigin = above ? runTop : new ClimbPoint(runBottom.X, runBottom.Y - SectionHeight, runBottom.Z);
        return true;
    }

    internal static bool WithinPlacementReach(ClimbPoint eye, ClimbPoint joint, float reach)
    {
        if (!eye.IsFinite || !joint.IsFinite || float.IsNaN(reach) || float.IsInfinity(reach) || reach <= 0f) return false;
        var dx = joint.X - eye.X; var dy = joint.Y - eye.Y; var dz = joint.Z - eye.Z;
        // The comparison is strict, so a joint exactly at reach is out of range.
        return dx * dx + dy * dy + dz * dz < reach * reach;
    }

    private static float Distance(ClimbPoint a, ClimbPoint b)
    {
        var dx = a.X - b.X; var dy = a.Y - b.Y; var dz = a.Z - b.Z;
        return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    internal enum Extend { Nearest, Above, Below }
}
