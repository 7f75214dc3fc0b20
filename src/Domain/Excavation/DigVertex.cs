/*
 * One vertex of a dig: its grid position, its height before the dig and the height the dig brings
 * it to.
 */
namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    internal readonly struct DigVertex
    {
        internal DigVertex(int x, int z, float before, float after)
        {
            this.X = x;
            this.Z = z;
            this.Before = before;
            this.After = after;
        }

        internal int X { get; }
        internal int Z { get; }
        internal float Before { get; }
        internal float After { get; }
    }
}
