namespace RenroNor.ConcernedLadders.Domain;

/// <summary>
/// A ladder section's footprint in its own coordinates: half width along X,
/// back and front depth along Z.
/// </summary>
internal readonly struct LadderFootprint(float halfWidth, float back, float front)
{
    internal static LadderFootprint Section => new(LadderStyle.OuterHalfWidth, 0.08f, 0.24f);

    internal float HalfWidth { get; } = halfWidth;
    internal float Back { get; } = back;
    internal float Front { get; } = front;

    /// <summary>
    /// A depth of zero or less is rejected, as is a width or depth of a metre or more.
    /// </summary>
    internal bool IsValid =>
        LadderRules.Finite(HalfWidth) && LadderRules.Finite(Back) && LadderRules.Finite(Front)
        && HalfWidth > 0.05f && HalfWidth < 1f
        && Front > Back && Front - Back < 1f;
}

/// <summary>Where an edge snap puts the previewed ladder.</summary>
internal readonly struct LadderEdgePlacement(
    Ladders.ClimbPoint origin,
    float facingX,
    float facingZ,
    float normalX,
    float normalZ,
    Ladders.ClimbPoint joint,
    float turnDegrees,
    bool onFloor
)
{
    internal Ladders.ClimbPoint Origin { get; } = origin;
    internal float FacingX { get; } = facingX;
    internal float FacingZ { get; } = facingZ;
    /// <summary>The raw outward normal of the snapped edge, before any turning policy.</summary>
    internal float NormalX { get; } = normalX;
    internal float NormalZ { get; } = normalZ;
    internal Ladders.ClimbPoint Joint { get; } = joint;

    /// <summary>Degrees turned from the raw normal.</summary>
    internal float TurnDegrees { get; } = turnDegrees;
    internal bool OnFloor { get; } = onFloor;
}
