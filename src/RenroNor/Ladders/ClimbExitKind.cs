namespace RenroNor.Ladders
{
    /// <summary>
    /// How a climb ended. Only the first two are the climber's own doing;
    /// the rest end it without the controller knowing.
    /// </summary>
    internal enum ClimbExitKind
    {
        JumpedOff,
        LetGo,
        TopTimeout,
        TerrainStall,
        CeilingSeat,
        Reconcile
    }
}
