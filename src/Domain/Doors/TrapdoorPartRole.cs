namespace RenroNor.ConcernedLadders.Domain.Doors
{
    /// <summary>
    /// What a blueprint part becomes on the prefab: something drawn, something that collides, or
    /// a hinge strap.
    /// </summary>
    internal enum TrapdoorPartRole { FrameVisual, FrameCollider, LidVisual, LidCollider, HingeStrap }
}
