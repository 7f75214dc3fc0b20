namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    /// <summary>
    /// Which shovel button was pressed this frame; both or neither is None.
    /// </summary>
    internal enum ExcavationPress
    {
        None,
        Primary,
        Secondary
    }
}
