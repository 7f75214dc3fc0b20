namespace RenroNor.ConcernedLadders.Domain.Doors
{
    /// <summary>
    /// A donor's structural material. The numbers are the game's WearNTear.MaterialType values,
    /// because the donor check compares them as integers.
    /// </summary>
    internal enum DonorMaterial
    {
        Wood = 0,
        Iron = 2,
        HardWood = 3,
    }
}
