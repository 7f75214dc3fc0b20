namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    /// <summary>
    /// Why the planner refused a dig. None is zero so a plan that was not refused needs no value.
    /// </summary>
    internal enum DigRefusal
    {
        None,
        Unloaded,
        NotFinite,
        DigLimit,
        UndoLimit
    }
}
