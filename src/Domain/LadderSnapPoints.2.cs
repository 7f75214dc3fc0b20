/*
 * Four marker points in a section's local space stand for the snap modes. TryModeOf maps a local
 * point back to a mode by testing Bottom, Top, LeftSide and RightSide in that order. The test is
 * Near, within a squared distance of 0.0001, which is a distance of 0.01, the same as Match. A
 * point near no marker returns false with the mode set to Auto.
 */
namespace RenroNor.ConcernedLadders.Domain;

/// <summary>The four snap markers of a ladder section.</summary>
internal static class LadderSnapPoints
{
    internal const float Match = 0.01f;

    internal static readonly Ladders.ClimbPoint Bottom = new(0f, 0f, 0f);
    internal static readonly Ladders.ClimbPoint Top = new(0f, 2f, 0f);
    /// <summary>
    /// The side markers sit far from Bottom, Top and each other, so no point within the tolerance
    /// can match two markers.
    /// </summary>
    internal static readonly Ladders.ClimbPoint LeftSide = new(0f, -100f, 0f);
    internal static readonly Ladders.ClimbPoint RightSide = new(0f, -200f, 0f);

    internal static bool IsSide(LadderSnapMode mode) =>
        mode == LadderSnapMode.LeftSide || mode == LadderSnapMode.RightSide;

    internal static bool TryModeOf(Ladders.ClimbPoint local, out LadderSnapMode mode)
    {
        mode = LadderSnapMode.Auto;
        if (!local.IsFinite)
        {
            return false;
        }

        if (Near(local, Bottom)) { mode = LadderSnapMode.Bottom; return true; }
        if (Near(local, Top)) { mode = LadderSnapMode.Top; return true; }
        if (Near(local, LeftSide)) { mode = LadderSnapMode.LeftSide; return true; }
        if (Near(local, RightSide)) { mode = LadderSnapMode.RightSide; return true; }
        return false;
    }

    static bool Near(Ladders.ClimbPoint a, Ladders.ClimbPoint b) =>
        (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z) <= 0.0001f;
}
