namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    /// <summary>
    /// What a dig plan came to. Only a Ready plan may be sent.
    /// </summary>
    internal enum ExcavationStatus
    {
        Ready,
        NothingToDig,
        Refused
    }
}
