namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    /// <summary>
    /// The outline's colour, so the player sees at a glance whether a dig would go ahead.
    /// </summary>
    internal enum DigTone
    {
        Idle,
        Ready,
        Refused,
        Water
    }
}
