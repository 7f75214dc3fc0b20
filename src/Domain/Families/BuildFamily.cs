namespace RenroNor.ConcernedLadders.Domain.Families
{
    /// <summary>
    /// The material families pieces are built in. The names go into prefab ids and tokens, so
    /// renaming one breaks saved pieces.
    /// </summary>
    internal enum BuildFamily
    {
        Wood,
        Copper,
        Iron,
        Darkwood,
        Ashwood,
        Flametal,
        Dvergr,
        Log
    }
}
