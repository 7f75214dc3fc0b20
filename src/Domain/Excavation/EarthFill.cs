/*
 * Plans earth fill blocks that line the outside rim of a dig and recognises such blocks when they
 * are found later. FillCell is an integer grid cell with value equality, so it works in sets.
 * FillBlock is a column of fill in one cell, from a bottom height up to a top height. Plan walks
 * the ring of cells just outside the footprint and takes the highest readable ground at each
 * cell's corners off the dig floor. It then adds a block from the dig bottom up to that height
 * when the block is tall enough. The other helpers map cells to world positions and measure how
 * far a terrain operation clears.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    internal readonly struct FillCell : IEquatable<FillCell>
    {
        internal FillCell(int x, int z)
        {
            X = x;
            Z = z;
        }

        internal int X { get; }
        internal int Z { get; }

        public bool Equals(FillCell other)
        {
            return X == other.X && Z == other.Z;
        }

        public override bool Equals(object obj)
        {
            return obj is FillCell && Equals((FillCell)obj);
        }

        public override int GetHashCode()
        {
            // The 397 multiplier keeps mirrored cells such as (1, 0) and (0, 1) from hashing
            // alike.
            return (X * 397) ^ Z;
        }

        public override string ToString()
        {
            return "(" + X.ToString(CultureInfo.InvariantCulture) + ", " + Z.ToString(CultureInfo.InvariantCulture) + ")";
        }
    }

    internal readonly struct FillBlock
    {
        internal FillBlock(FillCell cell, float bottom, float top)
        {
            Cell = cell;
            Bottom = bottom;
            Top = top;
        }

        internal FillCell Cell { get; }
        internal float Bottom { get; }
        internal float Top { get; }

        internal float Height { get { return Top - Bottom; } }

        /// <summary>
        /// Two blocks are the same when their cells are equal and both the bottom and the top are
        /// within MatchTolerance (0.05), so small float drift between a planned block and a found
        /// block still matches.
        /// </summary>
        internal bool Same(in FillBlock other)
        {
            return Cell.Equals(other.Cell)
                && Math.Abs(Bottom - other.Bottom) <= EarthFill.MatchTolerance
                && Math.Abs(Top - other.Top) <= EarthFill.MatchTolerance;
        }
    }

    internal static class EarthFill
    {
        internal const string Prefab = "tcc_earth_fill";
        internal const string NameToken = "cl_earth_fill";
        internal const string EnglishName = "Earth";

        internal const float MinimumHeight = 0.25f;
        internal const int TerrainCliffSlice = 4;
        internal const float TopShare = 0.01f;
        internal const float MatchTolerance = 0.05f;

        internal const string OwnOperationPrefix = "tcc_excavate_";

        internal const float ClearMargin = ExcavationGeometry.VertexSpacing / 4f;
        internal const float PickaxeHealth = 1f;

        /// <summary>
        /// The test is half-open: cell x covers vertices x to x + 1, so a footprint from MinX to
        /// MaxX spans MaxX - MinX cells, and a cell at MaxX lies outside.
        /// </summary>
        internal static bool Inside(DigFootprint footprint, FillCell cell)
        {
            return cell.X >= footprint.MinX && cell.X < footprint.MaxX
                && cell.Z >= footprint.MinZ && cell.Z < footprint.MaxZ;
        }

        /// <summary>
        /// A found block is taken out when it sits inside the footprint, or when its bottom is
        /// above the new floor by more than the tolerance. For example, with a new bottom of -2, a
        /// block whose bottom is at -1 is removed, since -1 &gt; -1.95.
        /// </summary>
        internal static bool TakesOut(DigFootprint footprint, float bottom, in FillBlock found)
        {
            return Inside(footprint, found.Cell) || found.Bottom > bottom + MatchTolerance;
        }

        /// <summary>
        /// Yields the one-cell border around the footprint, corners included. A footprint from 0 to
        /// 2 on both axes visits 4 × 4 cells, skips the 4 inside and yields 12.
        /// </summary>
        internal static IEnumerable<FillCell> Ring(DigFootprint footprint)
        {
            for (int x = footprint.MinX - 1; x <= footprint.MaxX; x++)
            {
                for (int z = footprint.MinZ - 1; z <= footprint.MaxZ; z++)
                {
                    FillCell cell = new FillCell(x, z);

                    if (!Inside(footprint, cell))
                    {
                        yield return cell;
                    }
                }
            }
        }

        internal static void Plan(DigFootprint footprint, float bottom, Func<int, int, float?> ground, ICollection<FillCell> occupied, List<FillBlock> into)
        {
            // The output list is reused and always cleared first, so a non-finite bottom leaves it
            // empty.
            into.Clear();

            if (!LadderRules.Finite(bottom))
            {
                return;
            }

            foreach (FillCell cell in Ring(footprint))
            {
                // Cells the caller already marks as occupied get no new block.
                if (occupied.Contains(cell))
                {
                    continue;
                }

                float top = float.NegativeInfinity;
                bool whole = true;

                // Each cell's four corner vertices are visited. An unreadable corner breaks the
                // inner loop and the whole flag ends the outer one, so that cell is skipped.
                for (int dx = 0; dx <= 1 && whole; dx++)
                {
                    for (int dz = 0; dz <= 1; dz++)
                    {
                        int x = cell.X + dx;
                        int z = cell.Z + dz;

                        // Unlike Inside, this test includes MaxX and MaxZ, because those boundary
                        // vertices lie on the lowered floor. Skipping them means the top comes
                        // only from ground outside the dig.
                        if (OnFloor(footprint, x, z))
                        {
                            continue;
                        }

                        float? height = ground(x, z);

                        if (!height.HasValue || !LadderRules.Finite(height.Value))
                        {
                            whole = false;
                            break;
                        }

                        // Every ring cell has at least two corners off the floor, so top is always
                        // set from real ground once the cell is whole.
                        top = Math.Max(top, height.Value);
                    }
                }

                // Columns shorter than MinimumHeight (0.25 m) are dropped; with a bottom of -2 and
                // a top of -1.9 the 0.1 m block is skipped.
                if (!whole || top - bottom < MinimumHeight)
                {
                    continue;
                }

                into.Add(new FillBlock(cell, bottom, top));
            }
        }

        /// <summary>
        /// Returns how far a terrain operation reaches, for clearing fill. Operations whose prefab
        /// starts with OwnOperationPrefix give 0. Otherwise the result is the largest finite radius
        /// among the enabled level, raise and smooth settings, or 0 when none qualifies; a NaN
        /// radius is ignored.
        /// </summary>
        internal static float ClearRadius(
            string prefab,
            bool level,
            float levelRadius,
            bool raise,
            float raiseRadius,
            bool smooth,
            float smoothRadius)
        {
            if (prefab != null && prefab.StartsWith(OwnOperationPrefix, StringComparison.Ordinal))
            {
                return 0f;
            }

            float radius = 0f;

            if (level && LadderRules.Finite(levelRadius))
            {
                radius = Math.Max(radius, levelRadius);
            }

            if (raise && LadderRules.Finite(raiseRadius))
            {
                radius = Math.Max(radius, raiseRadius);
            }

            if (smooth && LadderRules.Finite(smoothRadius))
            {
                radius = Math.Max(radius, smoothRadius);
            }

            return radius;
        }

        /// <summary>
        /// The aim vertex is the cell's lower corner, the vertex with the same indices as the cell.
        /// </summary>
        internal static (int x, int z) AimVertex(in FillBlock block)
        {
            return (block.Cell.X, block.Cell.Z);
        }

        internal static FillCell CellAt(float x, float z)
        {
            const float Pitch = ExcavationGeometry.VertexSpacing;

            // Flooring maps each world position to the cell whose square contains it: x = 2.7
            // gives cell 2, and x = -0.5 gives cell -1, not 0.
            return new FillCell((int)Math.Floor(x / Pitch), (int)Math.Floor(z / Pitch));
        }

        internal static (float x, float y, float z) Origin(in FillBlock block)
        {
            // The origin is the cell's horizontal centre at the block's bottom; cell (3, 4) with
            // bottom -2 gives (3.5, -2, 4.5).
            return ((block.Cell.X + 0.5f) * ExcavationGeometry.VertexSpacing,
                block.Bottom,
                (block.Cell.Z + 0.5f) * ExcavationGeometry.VertexSpacing);
        }

        private static bool OnFloor(DigFootprint footprint, int x, int z)
        {
            return x >= footprint.MinX && x <= footprint.MaxX
                && z >= footprint.MinZ && z <= footprint.MaxZ;
        }
    }
}
