namespace RenroNor.ConcernedLadders.Domain.Doors
{
    /// <summary>
    /// Asked by the swing before each pose, so a lid or a pair of leaves waits instead of
    /// passing through whatever stands in its way.
    /// </summary>
    internal interface IHatchOccupancy
    {
        /// <summary>True when the cover posed at this angle would overlap something.</summary>
        bool Occupied(float angleDegrees);
    }
}
