namespace RenroNor.ConcernedLadders.Domain.Doors
{
    /// <summary>
    /// Which part of a hatch a contact lies on, so only the moving cover depends on its swing
    /// when a climber lands.
    /// </summary>
    internal enum HatchPart { None, Frame, Lid }
}
