/*
 * Treats the pair of cellar leaves as occupied at an angle when either the left or the right leaf
 * reports occupation there.
 */
namespace RenroNor.ConcernedLadders.Domain.Doors
{
    /// <summary>Occupancy of both leaves.</summary>
    internal readonly struct CellarPairOccupancy<TLeaves> : IHatchOccupancy
        where TLeaves : ICellarLeafOccupancy
    {
        private readonly TLeaves _leaves;

        internal CellarPairOccupancy(TLeaves leaves) => _leaves = leaves;

        public bool Occupied(float angleDegrees) =>
            _leaves.Occupied(CellarLeaf.Left, angleDegrees) || _leaves.Occupied(CellarLeaf.Right, angleDegrees);
    }
}
