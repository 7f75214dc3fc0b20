namespace RenroNor.ConcernedLadders.Domain.Railings
{
    /// <summary>
    /// The railing shapes, in piece order. The lower-cased names go into prefab ids and tokens, so
    /// renaming one breaks saved pieces.
    /// </summary>
    internal enum RailingAngle
    {
        Short,
        Level,
        Stair,
        Steep,
        Newel
    }
}
