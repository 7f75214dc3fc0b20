namespace RenroNor.ConcernedLadders.Domain.Families
{
    /// <summary>
    /// How much ornament a family's railings carry: bare bars, copper knuckles, or iron scrolls and
    /// finials.
    /// </summary>
    internal enum RailingStyle
    {
        Plain,
        Decorated,
        Detailed
    }
}
