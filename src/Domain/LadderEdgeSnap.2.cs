/*
 * Places a ladder section against a block outlined by corner points. If both horizontal extents
 * are at least MinimumEdge, the block is a floor and the nearest face to the aim picks the outward
 * normal. Otherwise it is a wall, and the viewer's side picks the normal. The chest plane comes
 * from the outermost corner, possibly pushed out by the aim or body. Turn supplies the facing, and
 * the section's footprint is set Gap beyond the plane and slid along the edge by snap mode. The
 * first overload wraps the second with the standard section footprint. Any invalid input returns
 * false.
 */
namespace RenroNor.ConcernedLadders.Domain;

/// <summary>
/// Edge-to-edge ladder placement: floors snap to the edge nearest the aim,
/// walls attach at their bottom or top facing the viewer, and the aim, the
/// body and the player's facing settle depth and turn.
/// </summary>
internal static class LadderEdgeSnap
{
    /// <summary>
    /// Placements that hang below a top surface lower the origin by this height.
    /// </summary>
    internal const float SectionHeight = 2f;
    internal const float RailBack = 0.08f;

    /// <summary>
    /// The section's innermost point sits this far beyond the chest plane.
    /// </summary>
    internal const float Gap = LadderSnapPoints.Match;
    internal const float MinimumEdge = 1.5f;
    internal const float MinimumWallHeight = 0.9f;
    /// <summary>
    /// The aim or body moves the chest plane outward only while within this distance of the
    /// outermost corner.
    /// </summary>
    internal const float MaximumBodyOverhang = 0.6f;
    internal const float SquareDegrees = 0.5f;

    /// <summary>Places a standard section and returns its origin, facing and joint.</summary>
    internal static bool TryPlace(
        System.Collections.Generic.IReadOnlyList<Ladders.ClimbPoint> corners,
        Ladders.ClimbPoint aim,
        Ladders.ClimbPoint viewer,
        LadderSnapMode mode,
        out Ladders.ClimbPoint origin,
        out float facingX,
        out float facingZ,
        out Ladders.ClimbPoint joint
    )
    {
        var request = new LadderEdgeRequest
        {
            Corners = corners,
            Aim = aim,
            Viewer = viewer,
            Mode = mode,
            Footprint = LadderFootprint.Section,
        };
        var placed = TryPlace(request, out var placement);
        origin = placement.Origin;
        facingX = placed ? placement.FacingX : 0f;
        // On failure the facing falls back to (0, 1), and the origin and joint keep their default
        // values.
        facingZ = placed ? placement.FacingZ : 1f;
        joint = placement.Joint;
        return placed;
    }

    internal static bool TryPlace(in LadderEdgeRequest request, out LadderEdgePlacement placement)
    {
        placement = default;
        var corners = request.Corners;
        // At least four corners are needed. Any extra corners also count toward the bounds and
        // projections.
        if (corners == null || corners.Count < 4 || !request.Aim.IsFinite || !request.Viewer.IsFinite
            || !request.Footprint.IsValid)
        {
            return false;
        }

        if (request.HasBody && (!request.BodyMin.IsFinite || !request.BodyMax.IsFinite))
        {
            return false;
        }

        // Any non-finite corner rejects the whole placement.
        float minX = float.MaxValue, maxX = float.MinValue;
        float minY = float.MaxValue, maxY = float.MinValue;
        float minZ = float.MaxValue, maxZ = float.MinValue;
        foreach (var p in corners)
        {
            if (!p.IsFinite)
            {
                return false;
            }

            minX = Math.Min(minX, p.X);
            maxX = Math.Max(maxX, p.X);
            minY = Math.Min(minY, p.Y);
            maxY = Math.Max(maxY, p.Y);
            minZ = Math.Min(minZ, p.Z);
            maxZ = Math.Max(maxZ, p.Z);
        }

        var extentX = maxX - minX;
        var extentZ = maxZ - minZ;
        var centreX = (minX + maxX) * 0.5f;
        var centreZ = (minZ + maxZ) * 0.5f;

        // A floor snaps to the edge nearest the aim; a wall faces the viewer.
        bool onFloor;
        float normalX, normalZ, topY, planeY;
        if (extentX >= MinimumEdge && extentZ >= MinimumEdge)
        {
            onFloor = true;
            var aim2 = request.Aim;
            // Distances from the aim to the minX, maxX, minZ and maxZ faces, in that order. A tie
            // keeps the earlier face. Example: box 0..2 on both axes with aim (1.9, 1) gives 1.9,
            // 0.1, 1, 1, which picks maxX and the normal (1, 0).
            var faces = new[]
            {
                Math.Abs(aim2.X - minX), Math.Abs(aim2.X - maxX),
                Math.Abs(aim2.Z - minZ), Math.Abs(aim2.Z - maxZ),
            };
            var nearest = 0;
            for (var i = 1; i < 4; i++)
            {
                if (faces[i] < faces[nearest])
                {
                    nearest = i;
                }
            }

            normalX = nearest == 0 ? -1f : nearest == 1 ? 1f : 0f;
            normalZ = nearest == 2 ? -1f : nearest == 3 ? 1f : 0f;
            topY = maxY;
            // Bottom mode or StandOnFloorEdge stands the origin on the top surface. Otherwise the
            // section hangs SectionHeight below it.
            planeY = request.Mode == LadderSnapMode.Bottom || request.StandOnFloorEdge ? maxY : maxY - SectionHeight;
        }
        else
        {
            // The longer horizontal side, if at least MinimumEdge, runs along the wall, and the
            // normal crosses the short side toward the viewer. A wall lower than MinimumWallHeight
            // is rejected.
            var northSouth = extentX >= MinimumEdge && extentX >= extentZ;
            var eastWest = !northSouth && extentZ >= MinimumEdge;
            if ((!northSouth && !eastWest) || maxY - minY < MinimumWallHeight)
            {
                return false;
            }

            onFloor = false;
            float along = northSouth ? Math.Sign(request.Viewer.Z - centreZ) : Math.Sign(request.Viewer.X - centreX);
            if (along == 0f)
            {
                // A viewer exactly on the centre line gets the positive side.
                along = 1f;
            }

            normalX = northSouth ? 0f : along;
            normalZ = northSouth ? along : 0f;
            // Top mode hangs the section from the top; every other mode stands it at the bottom.
            var atTop = request.Mode == LadderSnapMode.Top;
            topY = atTop ? maxY : minY;
            planeY = atTop ? maxY - SectionHeight : minY;
        }

        // The normal turned a quarter turn in XZ. Positions along the edge are measured on this
        // line.
        var normalLineX = -normalZ;
        var normalLineZ = normalX;

        // Project the corners onto the normal and along the edge.
        float nearestChest = float.MinValue, nearestAlong = float.MaxValue, farthestAlong = float.MinValue;
        // The largest projection on the normal is the block's outermost extent. The smallest and
        // largest projections on the line are the edge's two ends.
        foreach (var corner in corners)
        {
            nearestChest = Math.Max(nearestChest, corner.X * normalX + corner.Z * normalZ);
            var lineProjection = corner.X * normalLineX + corner.Z * normalLineZ;
            nearestAlong = Math.Min(nearestAlong, lineProjection);
            farthestAlong = Math.Max(farthestAlong, lineProjection);
        }

        // Example: outermost corner at 2 gives a cap of 2.6. An aim at 2.3 moves the plane to 2.3,
        // but an aim at 2.7 is past the cap and ignored.
        var chestPlane = nearestChest;
        var cap = nearestChest + MaximumBodyOverhang;
        var aimChest = request.Aim.X * normalX + request.Aim.Z * normalZ;
        if (aimChest <= cap)
        {
            chestPlane = Math.Max(chestPlane, aimChest);
        }

        if (request.HasBody)
        {
            // Only the two given body corners are projected, and the farther one counts.
            var bodyChest = Math.Max(
                request.BodyMin.X * normalX + request.BodyMin.Z * normalZ,
                request.BodyMax.X * normalX + request.BodyMax.Z * normalZ
            );
            if (bodyChest <= cap)
            {
                chestPlane = Math.Max(chestPlane, bodyChest);
            }
        }

        // The turn is found before the footprint is projected, so the turned section is the one
        // fitted against the edge.
        var turned = Turn(request, normalX, normalZ, out var facingX, out var facingZ);
        var footprint = request.Footprint;
        // (facingZ, -facingX) is the section's local X axis in the world. The loop maps each
        // footprint corner (±HalfWidth, Back or Front) to a world offset, then projects that
        // offset onto the normal and the edge line.
        var deltaX = facingZ;
        var deltaZ = -facingX;
        float nearestSectionChest = float.MaxValue, nearestSectionLine = float.MaxValue, farthestSectionLine = float.MinValue;
        for (var i = 0; i < 4; i++)
        {
            var width = (i & 1) == 0 ? -footprint.HalfWidth : footprint.HalfWidth;
            var depth = (i & 2) == 0 ? footprint.Back : footprint.Front;
            var deltaChest = width * deltaX + depth * facingX;
            var deltaLine = width * deltaZ + depth * facingZ;
            nearestSectionChest = Math.Min(nearestSectionChest, deltaChest * normalX + deltaLine * normalZ);
            var lineComponent = deltaChest * normalLineX + deltaLine * normalLineZ;
            nearestSectionLine = Math.Min(nearestSectionLine, lineComponent);
            farthestSectionLine = Math.Max(farthestSectionLine, lineComponent);
        }

        float alongPlane;
        float sectionAlong;
        // LeftSide lines up the section's low end with the edge's low end, and RightSide lines up
        // the high ends. Every other mode centres the section on the edge's midpoint.
        switch (request.Mode)
        {
            case LadderSnapMode.LeftSide:
                alongPlane = nearestAlong;
                sectionAlong = nearestAlong - nearestSectionLine;
                break;
            case LadderSnapMode.RightSide:
                alongPlane = farthestAlong;
                sectionAlong = farthestAlong - farthestSectionLine;
                break;
            default:
                alongPlane = (nearestAlong + farthestAlong) * 0.5f;
                sectionAlong = alongPlane - (nearestSectionLine + farthestSectionLine) * 0.5f;
                break;
        }

        // Example: plane 2 with an unturned facing along the normal and Back 0.08 gives 2 + 0.01 -
        // 0.08 = 1.93, so the section's back sits at 2.01.
        var sectionChest = chestPlane + Gap - nearestSectionChest;
        var origin = new Ladders.ClimbPoint(
            normalX * sectionChest + normalLineX * sectionAlong,
            planeY,
            normalZ * sectionChest + normalLineZ * sectionAlong
        );
        // The joint lies on the chest plane itself at the edge height, without the Gap.
        var jointPoint = new Ladders.ClimbPoint(
            normalX * chestPlane + normalLineX * alongPlane,
            topY,
            normalZ * chestPlane + normalLineZ * alongPlane
        );
        if (!origin.IsFinite || !jointPoint.IsFinite)
        {
            return false;
        }

        placement = new LadderEdgePlacement(origin, facingX, facingZ, normalX, normalZ, jointPoint, turned, onFloor);
        return true;
    }

    /// <summary>
    /// Turns the facing from the edge normal by the player's facing angle taken
    /// modulo 90 degrees; near-square turns snap to zero and a turn of 45 degrees
    /// becomes -45. Returns the applied turn in degrees from the raw normal.
    /// </summary>
    internal static float Turn(in LadderEdgeRequest request, float nx, float nz, out float fx, out float fz)
    {
        fx = nx;
        fz = nz;
        if (!request.HasPlayerFacing)
        {
            return 0f;
        }

        var px = request.PlayerFacingX;
        var pz = request.PlayerFacingZ;
        if (!LadderRules.Finite(px) || !LadderRules.Finite(pz) || px * px + pz * pz < 1e-6f)
        {
            return 0f;
        }

        // Difference between the player's heading and the normal, folded into -45 to 45 degrees.
        // Example: 100 becomes 10, and 89.7 becomes -0.3, which snaps to 0. Exactly 45 folds to
        // -45, and the 1e-3 check sends values just under 45 there too.
        var raw = System.Math.Atan2(px, pz) - System.Math.Atan2(nx, nz);
        var degrees = raw * 180.0 / System.Math.PI;
        var remainder = degrees - 90.0 * System.Math.Floor((degrees + 45.0) / 90.0);
        if (System.Math.Abs(remainder) < SquareDegrees || System.Math.Abs(remainder - 45.0) < 1e-3)
        {
            remainder = System.Math.Abs(remainder) < SquareDegrees ? 0.0 : -45.0;
        }

        // A zero turn keeps the exact normal and avoids a sin/cos round trip.
        if (remainder == 0.0)
        {
            return 0f;
        }

        var angle = System.Math.Atan2(nx, nz) + remainder * System.Math.PI / 180.0;
        fx = (float)System.Math.Sin(angle);
        fz = (float)System.Math.Cos(angle);
        return (float)remainder;
    }
}
