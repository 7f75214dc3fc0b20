/*
 * Each style holds the rail and rung cross-section sizes of one ladder material, and three preset
 * styles are provided. Rail positions come from the shared OuterHalfWidth and RailPlane. Rung
 * heights follow a fixed pitch of a third of a metre, starting half a pitch up: index 0 sits at
 * 1/6 m and index 5 at 11/6 ≈ 1.83 m.
 */
namespace RenroNor.ConcernedLadders.Domain;

/// <summary>The rail and rung sizes of one ladder material.</summary>
internal readonly struct LadderStyle(
    LadderProfile railProfile,
    float railWidth,
    float railDepth,
    LadderProfile rungProfile,
    float rungHalfHeight,
    float rungHalfDepth,
    float rungHalfLength
)
{
    /// <summary>
    /// Distance from the centreline to the rails' outer edge. LadderFootprint.Section also uses it
    /// as its half width.
    /// </summary>
    internal const float OuterHalfWidth = 0.4f;
    internal const float RailPlane = 0.16f;

    internal static LadderStyle Wood => new(LadderProfile.Box, 0.12f, 0.14f, LadderProfile.Box, 0.04f, 0.06f, 0.31f);
    internal static LadderStyle Copper => new(LadderProfile.Stadium, 0.05f, 0.16f, LadderProfile.Round, 0.025f, 0.025f, 0.375f);
    internal static LadderStyle Iron => new(LadderProfile.Box, 0.04f, 0.16f, LadderProfile.Round, 0.02f, 0.02f, 0.38f);

    internal LadderProfile RailProfile { get; } = railProfile;
    internal float RailWidth { get; } = railWidth;
    internal float RailDepth { get; } = railDepth;
    internal LadderProfile RungProfile { get; } = rungProfile;
    internal float RungHalfHeight { get; } = rungHalfHeight;
    internal float RungHalfDepth { get; } = rungHalfDepth;
    internal float RungHalfLength { get; } = rungHalfLength;

    /// <summary>Round rungs' radius; 0 for box rungs.</summary>
    internal float RungRadius => RungProfile == LadderProfile.Round ? RungHalfHeight : 0f;

    /// <summary>
    /// Example for Wood: the rail centre is 0.4 - 0.06 = 0.34, the back is 0.16 - 0.07 = 0.09 and
    /// the front is 0.23.
    /// </summary>
    internal float RailCentre => OuterHalfWidth - RailWidth * 0.5f;
    internal float RailBack => RailPlane - RailDepth * 0.5f;
    internal float RailFront => RailPlane + RailDepth * 0.5f;

    /// <summary>Height of a rung's centre above the section bottom, three rungs per metre.</summary>
    internal static float RungHeight(int index) => (index + 0.5f) * (1f / 3f);
}
