namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    /// <summary>
    /// What a button press asks for. Undo needs a second press, so the first only arms it.
    /// </summary>
    internal enum DigAction
    {
        None,
        Dig,
        UndoArmed,
        Undo
    }
}
