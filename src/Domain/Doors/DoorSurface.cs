/*
 * Describes where a trapdoor's leaf and frame take their texture: either a rectangle inside the
 * unit UV square or a tiling that scales metres into UV. Map turns a point's two face coordinates
 * into UV for one region.
 */
using System;

namespace RenroNor.ConcernedLadders.Domain.Doors
{
    /// <summary>
    /// A UV rectangle inside the unit square, or the tiling that maps metres straight to UV.
    /// </summary>
    internal readonly struct UvRegion
    {
        internal const float UvMetres = 2f;
        internal static UvRegion Tiling => new(true, 0f, 0f, 1f, 1f);
        internal static UvRegion Rect(float u0, float v0, float u1, float v1)
        {
            // The test is negated so that NaN bounds also fail; zero-area and reversed rectangles
            // are rejected.
            if (!(u0 >= 0f && v0 >= 0f && u1 <= 1f && v1 <= 1f && u1 > u0 && v1 > v0))
                throw new ArgumentException("A UV region lies inside the unit square and has an area.");
            return new UvRegion(false, u0, v0, u1, v1);
        }
        private UvRegion(bool tiles, float u0, float v0, float u1, float v1)
        {
            Tiles = tiles; U0 = u0; V0 = v0; U1 = u1; V1 = v1;
        }
        internal bool Tiles { get; }
        internal float U0 { get; }
        internal float V0 { get; }
        internal float U1 { get; }
        internal float V1 { get; }
        internal string Key => !Tiles ? System.FormattableString.Invariant($"{U0:0.####}_{V0:0.####}_{U1:0.####}_{V1:0.####}") : "tile";
        internal CellarUv Map(float a, float b, float minA, float maxA, float minB, float maxB)
        {
            // Tiling ignores the bounds: 2 metres span one UV unit, so a = 3 gives u = 1.5.
            if (Tiles) return new CellarUv(a / UvMetres, b / UvMetres);
            // A zero or reversed range maps to the middle, 0.5.
            float fa = maxA > minA ? (a - minA) / (maxA - minA) : 0.5f;
            float fb = maxB > minB ? (b - minB) / (maxB - minB) : 0.5f;
            // Puts the longer input span on the rectangle's longer side. Example: region
            // (0,0)-(0.2,0.8), a = 0.5 in 0..2 and b = 0.05 in 0..0.1 give fa 0.25 and fb 0.5.
            // Both flags are true, so the result is UV (0.1, 0.2).
            bool spanA = maxA - minA >= maxB - minB;
            bool heightV = V1 - V0 >= U1 - U0;
            float u = spanA == heightV ? fb : fa;
            float v = spanA == heightV ? fa : fb;
            return new CellarUv(U0 + u * (U1 - U0), V0 + v * (V1 - V0));
        }
    }

    internal readonly struct DoorSurface
    {
        internal DoorSurface(UvRegion leaf, UvRegion frame) { Leaf = leaf; Frame = frame; }
        internal UvRegion Leaf { get; }
        internal UvRegion Frame { get; }
    }
}
