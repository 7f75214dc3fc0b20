namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    /// <summary>
    /// What became of a dig or undo in flight. Every value but Waiting ends the flight.
    /// </summary>
    internal enum ExcavationOutcome
    {
        Waiting,
        Complete,
        Overshot,
        Unreadable,
        TimedOut
    }
}
