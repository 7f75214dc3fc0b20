/*
 * Immutable result of planning one footprint: its status, a refusal reason with the count of
 * vertices behind it, the datum and derived floor, the number and volume of lowering, wall height,
 * water depth and the tile range it touches. Refused plans carry zeros, a NaN wall height and,
 * when refused for unloaded or non-finite samples, a NaN datum.
 */
namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    // Ready carries every observed number; only Ready may be sent.
    internal readonly struct DigPlan
    {
        internal DigPlan(
            DigFootprint footprint,
            ExcavationStatus status,
            DigRefusal refusal,
            int refusalVertices,
            float datum,
            int loweredVertices,
            float loweredVolume,
            int alreadyLower,
            float maxLowering,
            float minWallHeight,
            float waterDepth,
            int firstTileX,
            int tileCountX,
            int firstTileZ,
            int tileCountZ)
        {
            this.Footprint = footprint;
            this.Status = status;
            this.Refusal = refusal;
            this.RefusalVertices = refusalVertices;
            this.Datum = datum;
            this.LoweredVertices = loweredVertices;
            this.LoweredVolume = loweredVolume;
            this.AlreadyLower = alreadyLower;
            this.MaxLowering = maxLowering;
            this.MinWallHeight = minWallHeight;
            this.WaterDepth = waterDepth;
            this.FirstTileX = firstTileX;
            this.TileCountX = tileCountX;
            this.FirstTileZ = firstTileZ;
            this.TileCountZ = tileCountZ;
        }

        internal DigFootprint Footprint { get; }
        internal ExcavationStatus Status { get; }
        internal DigRefusal Refusal { get; }
        internal int RefusalVertices { get; }
        internal float Datum { get; }
        /// <summary>
        /// The floor height; for example datum 10 and depth 2 give 8.
        /// </summary>
        internal float Bottom => this.Datum - this.Footprint.Depth;
        internal int LoweredVertices { get; }
        internal float LoweredVolume { get; }
        internal int AlreadyLower { get; }
        internal float MaxLowering { get; }
        internal float MinWallHeight { get; }
        internal float WaterDepth { get; }
        /// <summary>
        /// Strictly positive, so water exactly at the floor does not count as flooding, and refused
        /// plans, which carry 0, never flood.
        /// </summary>
        internal bool Floods => this.WaterDepth > 0f;
        internal int FirstTileX { get; }
        internal int TileCountX { get; }
        internal int FirstTileZ { get; }
        internal int TileCountZ { get; }
        /// <summary>
        /// Number of tiles in the X by Z range, so 2 by 3 gives 6.
        /// </summary>
        internal int TileCount => this.TileCountX * this.TileCountZ;
    }
}
