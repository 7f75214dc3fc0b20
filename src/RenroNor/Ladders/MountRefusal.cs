namespace RenroNor.Ladders
{
    /// <summary>
    /// Why a mount was refused. Some prove the climber already left the grab
    /// band; a cooldown proves nothing.
    /// </summary>
    internal enum MountRefusal
    {
        None,
        Cooldown,
        Ungrounded,
        MidDash,
        Blocking,
        InAir,
        NoLink,
        Occupied
    }
}
