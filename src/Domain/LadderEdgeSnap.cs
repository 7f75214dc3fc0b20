/*
 * Places a ladder section against a block's bounding box. The box is read as a floor when both
 * horizontal sides reach MinimumEdge, or as a wall with one long side and enough height, and an
 * outward normal along one world axis is chosen from it. The corners, the aim, an optional body
 * box and the ladder footprint are then projected onto that normal and its tangent to build the
 * section origin and the top joint. Turn sets the facing first, so the footprint is measured
 * already rotated.
 */
using System;
using System.Collections.Generic;
using RenroNor.Ladders;

namespace RenroNor.ConcernedLadders.Domain;

internal static class LadderEdgeSnap
{
    internal const float SectionHeight = 2f;
    internal const float RailBack = 0.08f;
    internal const float Gap = 0.01f;
    internal const float MinimumEdge = 1.5f;
    internal const float MinimumWallHeight = 0.9f;
    internal const float MaximumBodyOverhang = 0.6f;
    internal const float SquareDegrees = 0.5f;

    /// <summary>
    /// Wraps the request form with the Section footprint; on failure the facing falls back to (0,
    /// 1) and origin and joint come from the default placement.
    /// </summary>
    internal static bool TryPlace(IReadOnlyList<ClimbPoint> corners, ClimbPoint aim, ClimbPoint viewer, LadderSnapMode mode,
        out ClimbPoint origin, out float facingX, out float facingZ, out ClimbPoint joint)
    {
        var request = new LadderEdgeRequest
        {
            Corners = corners,
            Aim = aim,
            Viewer = viewer,
            Mode = mode,
            Footprint = LadderFootprint.Section
        };
        var ok = TryPlace(in request, out var placement);
        origin = placement.Origin;
        facingX = ok ? placement.FacingX : 0f;
        facingZ = ok ? placement.FacingZ : 1f;
        joint = placement.Joint;
        return ok;
    }

    internal static bool TryPlace(in LadderEdgeRequest request, out LadderEdgePlacement placement)
    {
        placement = default;
        var corners = request.Corners;
        // Every input point must be finite so the min/max scan cannot yield NaN bounds.
        if (corners == null || corners.Count < 4 || !request.Aim.IsFinite || !request.Viewer.IsFinite || !request.Footprint.IsValid) return false;
        if (request.HasBody && (!request.BodyMin.IsFinite || !request.BodyMax.IsFinite)) return false;
        float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
        foreach (var point in corners)
        {
            if (!point.IsFinite) return false;
            minX = Math.Min(minX, point.X); maxX = Math.Max(maxX, point.X);
            minY = Math.Min(minY, point.Y); maxY = Math.Max(maxY, point.Y);
            minZ = Math.Min(minZ, point.Z); maxZ = Math.Max(maxZ, point.Z);
        }

        var width = maxX - minX; var depth = maxZ - minZ;
        var centreX = (minX + maxX) * 0.5f; var centreZ = (minZ + maxZ) * 0.5f;
        bool onFloor = width >= MinimumEdge && depth >= MinimumEdge;
        float normalX, normalZ, topY, bottomY;
        if (onFloor)
        {
            // A floor exposes four normals. Use the edge nearest the aim.
            var aim = request.Aim;
            var distances = new[] { Math.Abs(aim.X - minX), Math.Abs(aim.X - maxX), Math.Abs(aim.Z - minZ), Math.Abs(aim.Z - maxZ) };
            var nearest = 0; for (var i = 1; i < 4; i++) if (distances[i] < distances[nearest]) nearest = i;
            // Index 0 and 1 are the min and max X edges, giving normals (-1, 0) and (1, 0); 2 and
            // 3 give (0, -1) and (0, 1). Ties keep the lower index.
            normalX = nearest == 1 ? 1 : nearest == 0 ? -1 : 0;
            normalZ = nearest == 3 ? 1 : nearest == 2 ? -1 : 0;
            // In Bottom mode or when standing on the edge the section starts on the upper surface;
            // otherwise it hangs one SectionHeight below it.
            topY = maxY; bottomY = request.Mode == LadderSnapMode.Bottom || request.StandOnFloorEdge ? maxY : maxY - SectionHeight;
        }
        else
        {
            bool alongX = width >= MinimumEdge && width >= depth;
            bool alongZ = depth >= MinimumEdge && !alongX;
            if ((!alongX && !alongZ) || maxY - minY < MinimumWallHeight) return false;
            // The face points toward the viewer; a viewer exactly on the centre line gets the
            // positive side.
            var side = alongX ? Math.Sign(request.Viewer.Z - centreZ) : Math.Sign(request.Viewer.X - centreX);
            if (side == 0) side = 1;
            normalX = alongX ? 0 : side;
            normalZ = alongX ? side : 0;
            var atTop = request.Mode == LadderSnapMode.Top;
            // Outside Top mode both heights are the box bottom.
            topY = atTop ? maxY : minY; bottomY = atTop ? maxY - SectionHeight : minY;
        }

        // The tangent is the normal turned a quarter turn, so u times the normal plus v times the
        // tangent rebuilds a world XZ point from its projections.
        var tangentX = -normalZ; var tangentZ = normalX;
        var cornerU = float.MinValue; var cornerMinV = float.MaxValue; var cornerMaxV = float.MinValue;
        foreach (var point in corners)
        {
            cornerU = Math.Max(cornerU, point.X * normalX + point.Z * normalZ);
            var v = point.X * tangentX + point.Z * tangentZ; cornerMinV = Math.Min(cornerMinV, v); cornerMaxV = Math.Max(cornerMaxV, v);
        }
        var bodyU = cornerU; var maximumBodyU = cornerU + MaximumBodyOverhang; var aimU = request.Aim.X * normalX + request.Aim.Z * normalZ;
        // The contact plane moves out to the aim or body box only when they lie within
        // MaximumBodyOverhang of the face; farther points are ignored, not clamped. Example:
        // cornerU 4 and aim at u 4.3 give bodyU 4.3; aim at 5 leaves 4.
        if (aimU <= maximumBodyU) bodyU = Math.Max(bodyU, aimU);
        if (request.HasBody)
        {
            var bodyCornerU = Math.Max(request.BodyMin.X * normalX + request.BodyMin.Z * normalZ, request.BodyMax.X * normalX + request.BodyMax.Z * normalZ);
            if (bodyCornerU <= maximumBodyU) bodyU = Math.Max(bodyU, bodyCornerU);
        }

        var turn = Turn(in request, normalX, normalZ, out var facingX, out var facingZ);
        var footprint = request.Footprint;
        // The four footprint corners combine plus or minus HalfWidth along forward with Back or
        // Front along the facing.
        var forwardX = facingZ; var forwardZ = -facingX;
        var footprintMinU = float.MaxValue; var footprintMinV = float.MaxValue; var footprintMaxV = float.MinValue;
        for (var index = 0; index < 4; index++)
        {
            var offset = (index & 1) == 0 ? -footprint.HalfWidth : footprint.HalfWidth;
            var depthOffset = (index & 2) == 0 ? footprint.Back : footprint.Front;
            var x = offset * forwardX + depthOffset * facingX;
            var z = offset * forwardZ + depthOffset * facingZ;
            footprintMinU = Math.Min(footprintMinU, x * normalX + z * normalZ);
            var v = x * tangentX + z * tangentZ;
            footprintMinV = Math.Min(footprintMinV, v);
            footprintMaxV = Math.Max(footprintMaxV, v);
        }
        float aligned;
        float tangential;
        switch (request.Mode)
        {
            // Side modes line up the matching footprint and face edges; other modes centre the
            // footprint on the face.
            case LadderSnapMode.LeftSide: aligned = cornerMinV; tangential = cornerMinV - footprintMinV; break;
            case LadderSnapMode.RightSide: aligned = cornerMaxV; tangential = cornerMaxV - footprintMaxV; break;
            default: aligned = (cornerMinV + cornerMaxV) * 0.5f; tangential = aligned - (footprintMinV + footprintMaxV) * 0.5f; break;
        }
        // Puts the footprint's nearest point Gap beyond the contact plane. Example: bodyU 5 and
        // footprintMinU -0.08 give requiredU 5.09, so that point sits at 5.01.
        var requiredU = bodyU + Gap - footprintMinU;
        var origin = new ClimbPoint(normalX * requiredU + tangentX * tangential, bottomY, normalZ * requiredU + tangentZ * tangential);
        var joint = new ClimbPoint(normalX * bodyU + tangentX * aligned, topY, normalZ * bodyU + tangentZ * aligned);
        if (!origin.IsFinite || !joint.IsFinite) return false;
        placement = new LadderEdgePlacement(origin, facingX, facingZ, normalX, normalZ, joint, turn, onFloor);
        return true;
    }

    /// <summary>
    /// Returns the section's turn off the face normal in degrees and writes the turned facing;
    /// without a usable player facing it returns 0 and keeps the normal.
    /// </summary>
    internal static float Turn(in LadderEdgeRequest request, float normalX, float normalZ, out float facingX, out float facingZ)
    {
        facingX = normalX; facingZ = normalZ;
        if (!request.HasPlayerFacing) return 0f;
        var px = request.PlayerFacingX; var pz = request.PlayerFacingZ;
        if (!LadderRules.Finite(px) || !LadderRules.Finite(pz) || px * px + pz * pz < 0.000001f) return 0f;
        var delta = (Math.Atan2(px, pz) - Math.Atan2(normalX, normalZ)) * 180d / Math.PI;
        // Yaw comes from Atan2(x, z), and the difference is wrapped into [-45, 45) modulo right
        // angles. Example: delta 100 gives 10; delta 90 gives 0, so no turn.
        var degrees = delta - 90d * Math.Floor((delta + 45d) / 90d);
        // Offsets under SquareDegrees snap to 0, and values within 0.001 of 45 become -45.
        if (Math.Abs(degrees) < SquareDegrees || Math.Abs(degrees - 45d) < 0.001d) degrees = Math.Abs(degrees) < SquareDegrees ? 0d : -45d;
        if (degrees == 0d) return 0f;
        var angle = (Math.Atan2(normalX, normalZ) + degrees * Math.PI / 180d);
        facingX = (float)Math.Sin(angle); facingZ = (float)Math.Cos(angle);
        return (float)degrees;
    }
}
