namespace RenroNor.ConcernedLadders.Domain.Railings
{
    /// <summary>
    /// What a railing part is, so the mesh builder knows which shape to give it.
    /// </summary>
    internal enum RailingPartKind
    {
        Handrail,
        BottomRail,
        Baluster,
        Knuckle,
        Post,
        Finial,
        PostCap,
        Scroll
    }
}
