using System;
using RenroNor.Ladders;

namespace RenroNor.ConcernedLadders.Domain;

// The placement-alignment rules, decided from world positions alone.
internal static class LadderSnap
{
    internal enum Extend { Nearest, Above, Below }
    internal const float Coincident = 0.01f;
    internal const float SectionHeight = 2f;

    // Aligns a ghost with a partner run when the ghost's bottom meets the
    // partner's top (above) or the ghost's top meets the partner's bottom
    // (below).
    internal static bool TryAlignStack(
        ClimbPoint ghostBottom, ClimbPoint ghostTop,
        ClimbPoint partnerBottom, ClimbPoint partnerTop,
        out ClimbPoint alignedOrigin, out bool above)
    {
        alignedOrigin = default;
        above = false;
        // The above match is tested first, so when both joints coincide the ghost is placed above.
        if (Distance(ghostBottom, partnerTop) <= Coincident)
        {
            alignedOrigin = partnerTop;
            above = true;
            return true;
        }

        if (Distance(ghostTop, partnerBottom) <= Coincident)
        {
            // Placing below sets the origin one 2-unit section under the partner's bottom, e.g.
            // bottom Y 10 gives origin Y 8.
            alignedOrigin = new ClimbPoint(
                partnerBottom.X, partnerBottom.Y - SectionHeight,
                partnerBottom.Z);
            return true;
        }

        return false;
    }

    // The column extension rule: a run at least one section tall is extended
    // above its top or below its bottom. Nearest picks above when the player
    // stands on something or aims at the run's upper half.
    internal static bool TryExtendColumn(
        float aimHeight, ClimbPoint runBottom, ClimbPoint runTop,
        Extend extend, bool standsOnSomething,
        out ClimbPoint alignedOrigin, out bool above)
    {
        alignedOrigin = default;
        above = false;
        // Runs shorter than 1.99 are rejected; the 0.01 slack admits a single section with float
        // error.
        if (float.IsNaN(aimHeight) || float.IsInfinity(aimHeight) ||
            runTop.Y - runBottom.Y < SectionHeight - 0.01f) return false;

        // Below Nearest picks above at aim heights at or over the midpoint, e.g. bottom 0 and top
        // 4 give midpoint 2.
        above = extend == Extend.Above ||
            (extend == Extend.Nearest &&
                (standsOnSomething || aimHeight >= (runBottom.Y + runTop.Y) * 0.5f));
        alignedOrigin = above
            ? runTop
            : new ClimbPoint(runBottom.X, runBottom.Y - SectionHeight, runBottom.Z);
        return true;
    }

    // Whether a joint lies strictly within reach of the player's eye, over all
    // three coordinates. False on non-finite inputs.
    internal static bool WithinPlacementReach(
        ClimbPoint eye, ClimbPoint joint, float reach)
    {
        if (!eye.IsFinite || !joint.IsFinite ||
            float.IsNaN(reach) || float.IsInfinity(reach) || reach <= 0f)
        {
            return false;
        }

        float dx = joint.X - eye.X;
        float dy = joint.Y - eye.Y;
        float dz = joint.Z - eye.Z;
        // Squared distances are compared to avoid a square root; a joint exactly at reach is
        // outside.
        return dx * dx + dy * dy + dz * dz < reach * reach;
    }

    private static float Distance(ClimbPoint a, ClimbPoint b)
    {
        float dx = a.X - b.X;
        float dy = a.Y - b.Y;
        float dz = a.Z - b.Z;
        return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }
}
