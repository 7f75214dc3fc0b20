namespace RenroNor.ConcernedLadders.Domain.Doors
{
    /// <summary>
    /// The two leaves of a cellar door. Right hinges at +x, so geometry mirrors on it.
    /// </summary>
    internal enum CellarLeaf { Left, Right }
}
