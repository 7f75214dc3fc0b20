namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    /// <summary>
    /// Why a dig or an undo may not go ahead, which DigText.Refusal tells the player. None is zero
    /// so a default reads as no refusal.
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
