namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    /// <summary>
    /// What the aim ray found, so the player is told why there is no outline.
    /// </summary>
    internal enum ExcavationAim
    {
        Ok,
        NoPlayer,
        NoGround,
        TooFar,
        Blocked
    }
}
