/*
 * Pairs a segment id with its geometry as the input that TryBuildRun orders into runs.
 */
using RenroNor.Ladders;

namespace RenroNor.ConcernedLadders.Domain;

internal readonly struct LadderSample
{
    internal LadderSample(int id, LadderGeometry geometry)
    {
        Id = id;
        Geometry = geometry;
    }

    internal int Id { get; }
    internal LadderGeometry Geometry { get; }
}
