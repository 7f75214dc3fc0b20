/*
 * Turns an aimed vertex and a size into a footprint by flooring the aim onto a grid whose cell is
 * the size's side.
 */
namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    using System;
    using System.Collections.Generic;

    // Snaps to the grid of the most recent dig within one size of the aim, otherwise to
    // the grid anchored at the world origin.
    internal static class DigSnap
    {
        internal static DigFootprint Place(int x, int z, DigSize size, IReadOnlyList<DigFootprint> dug)
        {
            int originX = 0;
            int originZ = 0;
            // Scans from the last entry back; a footprint counts when the aim lies inside it grown
            // by one side length on every edge.
            for (int index = dug.Count - 1; index >= 0; index--)
            {
                DigFootprint footprint = dug[index];
                if (x >= footprint.MinX - size.Side && x <= footprint.MaxX + size.Side
                    && z >= footprint.MinZ - size.Side && z <= footprint.MaxZ + size.Side)
                {
                    originX = footprint.MinX;
                    originZ = footprint.MinZ;
                    break;
                }
            }

            int minX = originX + (FloorDiv(x - originX, size.Side) * size.Side);
            int minZ = originZ + (FloorDiv(z - originZ, size.Side) * size.Side);
            return DigFootprint.FromCorners(minX, minZ, minX + size.Side, minZ + size.Side, size.Depth);
        }

        private static int FloorDiv(int value, int divisor)
        {
            // Floors rather than truncates: -3 / 4 gives -1, so with side 4 an aim at x = -3 snaps
            // to minX -4 where integer division would give 0.
            return (int)Math.Floor((double)value / divisor);
        }
    }
}
