/*
 * Maps a local point to a snap mode by matching it against four fixed reference points, each
 * accepted within Match of its position.
 */
using RenroNor.Ladders;

namespace RenroNor.ConcernedLadders.Domain;

internal static class LadderSnapPoints
{
    internal const float Match = 0.01f;

    internal static readonly ClimbPoint Bottom = new(0, 0, 0);
    internal static readonly ClimbPoint Top = new(0, 2, 0);
    internal static readonly ClimbPoint LeftSide = new(0, -100f, 0);
    internal static readonly ClimbPoint RightSide = new(0, -200f, 0);

    internal static bool IsSide(LadderSnapMode mode) => mode is LadderSnapMode.LeftSide or LadderSnapMode.RightSide;

    internal static bool TryModeOf(ClimbPoint local, out LadderSnapMode mode)
    {
        // Non-finite points return false with mode Auto; otherwise Bottom, Top, LeftSide and
        // RightSide are tried in that order and the first match wins.
        mode = LadderSnapMode.Auto;
        if (!local.IsFinite)
        {
            return false;
        }

        if (Near(local, Bottom))
        {
            mode = LadderSnapMode.Bottom;
            return true;
        }

        if (Near(local, Top))
        {
            mode = LadderSnapMode.Top;
            return true;
        }

        if (Near(local, LeftSide))
        {
            mode = LadderSnapMode.LeftSide;
            return true;
        }

        if (Near(local, RightSide))
        {
            mode = LadderSnapMode.RightSide;
            return true;
        }

        return false;
    }

    private static bool Near(ClimbPoint a, ClimbPoint b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        var dz = a.Z - b.Z;
        // Compares squared distances, so the test is a sphere of radius Match without a square
        // root.
        return dx * dx + dy * dy + dz * dz <= Match * Match;
    }
}
