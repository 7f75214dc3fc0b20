/*
 * Stores height, limit base and a loaded flag per vertex of a rectangle in flat arrays reused
 * across plans. Begin sizes the rectangle from a footprint and marks every cell unloaded, a reader
 * fills cells with Set or SetUnloaded, and DigPlanner reads them back.
 */
namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    using System;

    // The footprint's vertices plus a one-vertex ring around them.
    internal sealed class DigSamples
    {
        /// <summary>
        /// The largest side of 8 steps spans 9 vertices; one ring vertex on each side gives 11.
        /// </summary>
        internal const int Capacity = 11;
        private readonly float[] _height = new float[Capacity * Capacity];
        private readonly float[] _limitBase = new float[Capacity * Capacity];
        private readonly bool[] _loaded = new bool[Capacity * Capacity];

        internal int OriginX { get; private set; }
        internal int OriginZ { get; private set; }
        internal int SideX { get; private set; }
        internal int SideZ { get; private set; }

        internal void Begin(DigFootprint footprint)
        {
            this.OriginX = footprint.MinX - 1;
            this.OriginZ = footprint.MinZ - 1;
            this.SideX = footprint.VerticesX + 2;
            this.SideZ = footprint.VerticesZ + 2;
            // Only the loaded flags are cleared; heights from an earlier rectangle remain but read
            // as unloaded until Set.
            Array.Clear(this._loaded, 0, this._loaded.Length);
        }

        internal bool Covers(int x, int z)
        {
            return x >= this.OriginX && x < this.OriginX + this.SideX
                && z >= this.OriginZ && z < this.OriginZ + this.SideZ;
        }

        internal void Set(int x, int z, float height, float limitBase)
        {
            int index = this.Index(x, z);
            this._height[index] = height;
            this._limitBase[index] = limitBase;
            this._loaded[index] = true;
        }

        internal void SetUnloaded(int x, int z)
        {
            this._loaded[this.Index(x, z)] = false;
        }

        internal bool IsLoaded(int x, int z)
        {
            return this._loaded[this.Index(x, z)];
        }

        internal float Height(int x, int z)
        {
            return this._height[this.Index(x, z)];
        }

        internal float LimitBase(int x, int z)
        {
            return this._limitBase[this.Index(x, z)];
        }

        /// <summary>
        /// Any access outside the current rectangle throws. Rows use Capacity as their stride
        /// whatever SideX is, so offset (2, 3) lands at 3 × 11 + 2 = 35.
        /// </summary>
        private int Index(int x, int z)
        {
            if (!this.Covers(x, z))
            {
                throw new ArgumentOutOfRangeException("x", "Vertex outside the sampled rectangle.");
            }

            return ((z - this.OriginZ) * Capacity) + (x - this.OriginX);
        }
    }
}
