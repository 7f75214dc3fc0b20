namespace RenroNor.ConcernedLadders.Domain.Animation;

// A point on a rung: the run's point at that height, moved onto the rung plane on the
// standing side, then outward off it and toward the actor's right.
internal static class OriginalRungSurface
{
    /// <summary>
    /// face is ±1 and flips only the outward and right directions; rungPlane always offsets along
    /// StandingSide.
    /// </summary>
    internal static RenroNor.Ladders.ClimbPoint At(in RenroNor.Ladders.LadderGeometry run, LadderFace face, float rungPlane, float worldY, float outwardOffset, float actorRightOffset)
    {
        RenroNor.Ladders.ClimbPoint point = run.PointAt(worldY - run.Bottom.Y);
        float sign = (int)face;
        // Right is outward turned a quarter turn about the vertical: (-outZ, outX).
        float outX = run.StandingSide.X * sign, outZ = run.StandingSide.Z * sign;
        return new RenroNor.Ladders.ClimbPoint(
            point.X + run.StandingSide.X * rungPlane + outX * outwardOffset - outZ * actorRightOffset,
            worldY,
            point.Z + run.StandingSide.Z * rungPlane + outZ * outwardOffset + outX * actorRightOffset);
    }
}
