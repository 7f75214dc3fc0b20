namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    /// <summary>
    /// Why the terrain could not be read. Rebuilding and TilesDisagree pass with time, so a dig in
    /// flight waits on them; the others fail it.
    /// </summary>
    internal enum ExcavationReadFault
    {
        None,
        Rebuilding,
        TilesDisagree,
        UnsupportedLattice,
        LegacyTerrainModifier,
        CompilerUnreadable
    }
}
