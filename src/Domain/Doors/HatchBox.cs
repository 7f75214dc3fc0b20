using RenroNor.Ladders;

namespace RenroNor.ConcernedLadders.Domain.Doors
{
    /// <summary>An axis-aligned box given by its minimum and maximum corners.</summary>
    internal readonly struct HatchBox
    {
        /// <summary>
        /// The corner order is not enforced, so swapped corners give a negative Size. SweepInPiece
        /// always builds Min ≤ Max.
        /// </summary>
        internal HatchBox(ClimbPoint min, ClimbPoint max) { Min = min; Max = max; }
        internal ClimbPoint Min { get; }
        internal ClimbPoint Max { get; }
        internal ClimbPoint Centre => new((Min.X + Max.X) / 2f, (Min.Y + Max.Y) / 2f, (Min.Z + Max.Z) / 2f);
        internal ClimbPoint Size => new(Max.X - Min.X, Max.Y - Min.Y, Max.Z - Min.Z);
    }

    /// <summary>A leaf's angle together with its centre and size.</summary>
    internal readonly struct LidPose
    {
        internal LidPose(float angleDegrees, ClimbPoint centre, ClimbPoint size) { AngleDegrees = angleDegrees; Centre = centre; Size = size; }
        internal float AngleDegrees { get; }
        internal ClimbPoint Centre { get; }
        internal ClimbPoint Size { get; }
    }
}
