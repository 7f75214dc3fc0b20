namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    /// <summary>
    /// Why a dig or an undo may not go ahead. None is zero so a default reads as no refusal; each
    /// value has its own sentence in DigText.Refusal.
    /// </summary>
    internal enum ExcavationCommitRefusal
    {
        None,
        Disabled,
        Unavailable,
        NotRegistered,
        TerrainOpsDisabled,
        Busy,
        TerrainUnreadable,
        TargetOutOfRange,
        PlanRefused,
        NothingToDig,
        Protected,
        NoBuildArea,
        ScanOverflow,
        Obstructed,
        SpawnRefused,
        NoShovel,
        NotReady,
        ShovelWorn,
        NotEnoughStamina,
        OnLadder,
        NotAimed,
        NoPreview,
        PreviewChanged
    }
}
