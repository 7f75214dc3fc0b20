namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    /// <summary>
    /// How far the terrain has come towards a planned change, read back after it was sent.
    /// </summary>
    internal enum ExcavationProgress
    {
        Pending,
        Complete,
        Overshot,
        Unreadable
    }
}
