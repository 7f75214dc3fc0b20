namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    /// <summary>
    /// Which part of the texture a shovel part takes: the wooden shaft or the iron blade.
    /// </summary>
    internal enum ShovelPartMaterial
    {
        Wood,
        Iron
    }
}
