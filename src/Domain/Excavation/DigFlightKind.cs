namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    /// <summary>
    /// Whether a change in flight lowers the ground or raises it back, which picks the terrain op.
    /// </summary>
    internal enum DigFlightKind
    {
        Dig,
        Undo
    }
}
