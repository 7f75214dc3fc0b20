namespace RenroNor.ConcernedLadders.Domain.Doors
{
    /// <summary>
    /// Why a door-like donor did or did not become a trapdoor family.
    /// </summary>
    internal enum DoorDonorClass { Family, SpecialSemantics, WindowCovering, NoDoorState, NotBuildable }
}
