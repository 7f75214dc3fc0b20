namespace RenroNor.ConcernedLadders.Domain.Doors
{
    /// <summary>
    /// How a leaf is carved, so each family's cover reads like its donor door.
    /// </summary>
    internal enum LeafLook { Solid, Planked, Gate, Poles, Bars, Strapped, Panelled, Plated }

    /// <summary>
    /// The role of one carved piece; it picks the piece's material and texture region.
    /// </summary>
    internal enum LeafPieceRole { Board, Rail, Strap }
}
