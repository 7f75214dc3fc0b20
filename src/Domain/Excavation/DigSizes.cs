/*
 * The selectable sizes in cycling order; DefaultIndex 2 picks side 2, depth 2.
 */
namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    internal static class DigSizes
    {
        internal const int DefaultIndex = 2;

        internal static readonly DigSize[] All =
        {
            new DigSize(1, 1),
            new DigSize(2, 1),
            new DigSize(2, 2),
            new DigSize(4, 1),
            new DigSize(4, 2),
            new DigSize(4, 4),
        };
    }
}
