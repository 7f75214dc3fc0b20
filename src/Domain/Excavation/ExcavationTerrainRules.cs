/*
 * Checks that a terrain tile has the lattice the dig code assumes, and merges the readings of a
 * vertex that more than one tile holds. ExpectedCopies says how many tiles share a vertex.
 * ExcavationVertexRead then takes one Add per copy and, through WriteTo, stores either one agreed
 * height or an unloaded mark in DigSamples.
 */
using System;

namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    internal static class ExcavationTerrainRules
    {
        internal const float LatticeTolerance = 0.0001f;
        internal const float OriginTolerance = 0.001f;

        internal const float EngineClamp = 8f;
        internal const float FinalClampMargin = 0.01f;
        internal const int TileWidth = 64;

        internal static bool LatticeSupported(int width, float scale, float originX, float originZ)
        {
            // Only 64-wide tiles at a scale of 1 (within 0.0001) with whole-metre origins (within
            // 0.001) pass.
            if (width != TileWidth)
            {
                return false;
            }

            if (!LadderRules.Finite(scale) || Math.Abs(scale - 1f) > LatticeTolerance)
            {
                return false;
            }

            return WholeMetre(originX) && WholeMetre(originZ);
        }

        /// <summary>
        /// Recovers the base height before level and smooth edits by subtracting both deltas. For
        /// example, a height of 5 with a level delta of -2 and a smooth delta of 0.5 gives 5 -
        /// (-1.5) = 6.5.
        /// </summary>
        internal static float LimitBase(float height, float levelDelta, float smoothDelta)
        {
            if (!LadderRules.Finite(height) || !LadderRules.Finite(levelDelta) || !LadderRules.Finite(smoothDelta))
            {
                return float.NaN;
            }

            float awayFromDatum = levelDelta + smoothDelta;

            // A combined delta within FinalClampMargin of EngineClamp, that is 7.99 or more either
            // way, gives NaN, as do non-finite inputs.
            if (Math.Abs(awayFromDatum) >= EngineClamp - FinalClampMargin)
            {
                return float.NaN;
            }

            return height - awayFromDatum;
        }

        internal static int ExpectedCopies(int x, int z)
        {
            // Tile edges fall where value + 32 is a multiple of 64. A vertex at x = 32, z = 32
            // sits on both edges and is held by 4 tiles; x = 32, z = 0 is held by 2.
            return (OnTileEdge(x) ? 2 : 1) * (OnTileEdge(z) ? 2 : 1);
        }

        private static bool OnTileEdge(int value)
        {
            const int Half = TileWidth / 2;

            // The double modulo keeps negative coordinates working: -96 + 32 = -64 still counts as
            // an edge.
            return ((value + Half) % TileWidth + TileWidth) % TileWidth == 0;
        }

        private static bool WholeMetre(float value)
        {
            return LadderRules.Finite(value)
                && Math.Abs(value - Math.Round(value)) <= OriginTolerance;
        }
    }

    /// <summary>
    /// This is a mutable struct, so Add must be called on a stored variable; calling it on a copy
    /// leaves the original count unchanged.
    /// </summary>
    internal struct ExcavationVertexRead
    {
        private int _copies;
        private float _height;
        private float _limitBase;
        private bool _disagree;
        private bool _heightsDiffer;

        internal int Copies { get { return _copies; } }

        /// <summary>
        /// No copies, or any disagreement, yields NaN rather than a partial height.
        /// </summary>
        internal float Height { get { return _copies == 0 || _disagree ? float.NaN : _height; } }

        internal float LimitBase { get { return _copies == 0 || _disagree ? float.NaN : _limitBase; } }

        internal bool HeightsDiffer { get { return _heightsDiffer; } }

        internal void Add(float height, float limitBase)
        {
            // A non-finite copy still counts toward Copies, so it can satisfy the expected count
            // while the reading stays NaN.
            if (!LadderRules.Finite(height) || !LadderRules.Finite(limitBase))
            {
                _disagree = true;
            }
            else if (_copies == 0)
            {
                _height = height;
                _limitBase = limitBase;
            }
            else
            {
                // Copies more than LevelTolerance (0.02) apart mark the vertex as disagreeing and
                // set HeightsDiffer. The limit base keeps the highest value across copies.
                if (Math.Abs(height - _height) > ExcavationPlanner.LevelTolerance)
                {
                    _disagree = true;
                    _heightsDiffer = true;
                }

                if (limitBase > _limitBase)
                {
                    _limitBase = limitBase;
                }
            }

            _copies++;
        }

        internal void WriteTo(DigSamples samples, int x, int z, int expectedCopies = 1)
        {
            if (samples == null)
            {
                throw new ArgumentNullException("samples");
            }

            // A vertex with fewer copies than its tiles should give, for example 1 of 2 on an
            // edge, is marked unloaded. A vertex with disagreeing copies is still written, with
            // NaN values.
            if (_copies == 0 || _copies < expectedCopies)
            {
                samples.SetUnloaded(x, z);
                return;
            }

            samples.Set(x, z, Height, LimitBase);
        }
    }
}
