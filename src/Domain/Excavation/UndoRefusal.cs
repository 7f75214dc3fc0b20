namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    /// <summary>
    /// Why the last hole may not be filled back in. None is zero and means the fill goes ahead.
    /// </summary>
    internal enum UndoRefusal
    {
        None,
        Nothing,
        Unloaded,
        Changed,
        PieceInside,
        Busy,
        UnknownGround
    }
}
