/*
 * Rounds a world coordinate to the nearest vertex index, with halves rounding up: -0.5 gives 0 and
 * 1.5 gives 2.
 */
using System;

namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    internal static class ExcavationGeometry
    {
        internal const float VertexSpacing = 1f;

        internal static int SnapToVertex(float world)
        {
            return (int)Math.Floor(world / VertexSpacing + 0.5f);
        }
    }
}
