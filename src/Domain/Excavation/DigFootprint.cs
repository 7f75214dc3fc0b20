/*
 * An axis-aligned rectangle of terrain vertices with a dig depth, built from two corner points
 * with each side and the depth clamped to fixed ranges. FromCorners and WithDepth are the only
 * ways to build one, so every instance has sides of 1 to 8 grid steps and a depth of 1 to 7. Min
 * and Max are vertex coordinates and both are inclusive, so a side of Width steps spans Width + 1
 * vertices.
 */
namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    using System;

    internal readonly struct DigFootprint : IEquatable<DigFootprint>
    {
        internal const int MinimumSide = 1;
        internal const int MaximumSide = 8;
        internal const int MinimumDepth = 1;
        internal const int MaximumDepth = 7;
        internal const int DefaultDepth = 2;

        private DigFootprint(int minX, int minZ, int maxX, int maxZ, int depth)
        {
            this.MinX = minX;
            this.MinZ = minZ;
            this.MaxX = maxX;
            this.MaxZ = maxZ;
            this.Depth = depth;
        }

        internal int MinX { get; }
        internal int MinZ { get; }
        internal int MaxX { get; }
        internal int MaxZ { get; }
        internal int Depth { get; }

        internal int Width => this.MaxX - this.MinX;
        internal int Length => this.MaxZ - this.MinZ;
        internal int VerticesX => this.Width + 1;
        internal int VerticesZ => this.Length + 1;
        internal int FloorVertices => this.VerticesX * this.VerticesZ;

        internal static DigFootprint FromCorners(
            int anchorX, int anchorZ, int aimX, int aimZ, int depth)
        {
            Side(anchorX, aimX, out int minX, out int maxX);
            Side(anchorZ, aimZ, out int minZ, out int maxZ);
            return new DigFootprint(minX, minZ, maxX, maxZ, ClampDepth(depth));
        }

        internal DigFootprint WithDepth(int depth)
        {
            return new DigFootprint(this.MinX, this.MinZ, this.MaxX, this.MaxZ, ClampDepth(depth));
        }

        /// <summary>
        /// Clamps into 1..7, so for example 0 becomes 1 and 12 becomes 7.
        /// </summary>
        internal static int ClampDepth(int depth)
        {
            return Math.Max(MinimumDepth, Math.Min(MaximumDepth, depth));
        }

        /// <summary>
        /// Inclusive on both edges, matching the vertex ranges the planner walks over the floor.
        /// </summary>
        internal bool ContainsFloor(int x, int z)
        {
            return x >= this.MinX && x <= this.MaxX && z >= this.MinZ && z <= this.MaxZ;
        }

        public bool Equals(DigFootprint other)
        {
            return this.MinX == other.MinX && this.MinZ == other.MinZ && this.MaxX == other.MaxX
                && this.MaxZ == other.MaxZ && this.Depth == other.Depth;
        }

        public override bool Equals(object obj)
        {
            return obj is DigFootprint other && this.Equals(other);
        }

        public override int GetHashCode()
        {
            // Unchecked so the multiply-and-xor chain wraps on overflow instead of throwing in a
            // checked build.
            unchecked
            {
                int hash = this.MinX;
                hash = (hash * 397) ^ this.MinZ;
                hash = (hash * 397) ^ this.MaxX;
                hash = (hash * 397) ^ this.MaxZ;
                return (hash * 397) ^ this.Depth;
            }
        }

        private static void Side(int anchor, int aim, out int min, out int max)
        {
            // The side is the distance from anchor to aim clamped to 1..8, and the rectangle grows
            // from the anchor toward the aim. For example anchor 5 and aim 2 give span 3, min 2,
            // max 5; anchor 5 and aim 5 give span 1, min 5, max 6; anchor 0 and aim 20 give 0 to
            // 8.
            int span = Math.Max(MinimumSide, Math.Min(MaximumSide, Math.Abs(aim - anchor)));
            if (aim < anchor)
            {
                min = anchor - span;
                max = anchor;
            }
            else
            {
                min = anchor;
                max = anchor + span;
            }
        }
    }
}
