namespace RenroNor.ConcernedLadders.Domain.Doors
{
    /// <summary>
    /// Occupancy of one cellar leaf, so the pair can be asked leaf by leaf.
    /// </summary>
    internal interface ICellarLeafOccupancy
    {
        /// <summary>True when this leaf posed at this angle would overlap something.</summary>
        bool Occupied(CellarLeaf leaf, float angleDegrees);
    }
}
