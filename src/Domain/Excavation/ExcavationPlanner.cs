/*
 * Holds the tolerances and depth limits the dig code shares, and maps a vertex range to the
 * 64-wide terrain tiles that cover it. Tile edges fall at multiples of 64 offset by 32.
 */
using System;

namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    internal static class ExcavationPlanner
    {
        internal const float LevelTolerance = ExcavationGeometry.VertexSpacing * 0.02f;

        internal const float MaximumDigBelowBase = 8f;
        internal const float DigLimitMargin = 0.01f;

        private const int TileSize = 64;
        private const int TileHalf = 32;

        /// <summary>
        /// A vertex exactly on a tile edge belongs to the tile below as well, so first steps back
        /// one. For example, min 32 gives 64 / 64 = 1 with remainder 0, so first is 0; max 40 gives
        /// 72 / 64 = 1, so count is 2.
        /// </summary>
        internal static void TileRange(int min, int max, out int first, out int count)
        {
            first = FloorDiv(min + TileHalf, TileSize);
            if (Modulo(min + TileHalf, TileSize) == 0)
            {
                first -= 1;
            }

            int last = FloorDiv(max + TileHalf, TileSize);
            count = last - first + 1;
        }

        private static int FloorDiv(int value, int divisor)
        {
            return (int)Math.Floor((double)value / divisor);
        }

        private static int Modulo(int value, int divisor)
        {
            // Adding the divisor before the second remainder keeps the result in 0..divisor-1 for
            // negative values, where the % operator alone would give a negative remainder.
            return ((value % divisor) + divisor) % divisor;
        }
    }
}
