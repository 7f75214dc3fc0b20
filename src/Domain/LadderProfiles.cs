/*
 * Builds closed outlines of a box, circle or stadium, centred on the origin with the given width
 * and depth. Each ProfileVertex carries a position, an outward normal and the perimeter distance
 * reached so far. Box emits two vertices per side, so every side keeps its own flat normal at the
 * corners. Round and Stadium end with a copy of their first point, so the last Distance is the
 * whole perimeter length.
 */
namespace RenroNor.ConcernedLadders.Domain;

/// <summary>One vertex of a profile ring: position, outward normal and distance along the ring.</summary>
internal readonly struct ProfileVertex(float a, float b, float normalA, float normalB, float distance)
{
    internal float A { get; } = a;
    internal float B { get; } = b;
    internal float NormalA { get; } = normalA;
    internal float NormalB { get; } = normalB;
    internal float Distance { get; } = distance;
}

/// <summary>Closed XZ profiles ordered around the solid, measured in metres.</summary>
internal static class LadderProfiles
{
    internal const int RoundSegments = 16;

    internal static System.Collections.Generic.IReadOnlyList<ProfileVertex> Ring(LadderProfile profile, float width, float depth)
    {
        // Size is validated before the profile kind. An unknown kind throws only once the switch
        // is reached.
        if (!LadderRules.Finite(width) || !LadderRules.Finite(depth) || width <= 0f || depth <= 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "A profile needs a positive finite size.");
        }

        var result = new System.Collections.Generic.List<ProfileVertex>();
        var halfWidth = width * 0.5f;
        var halfDepth = depth * 0.5f;
        switch (profile)
        {
            case LadderProfile.Box:
                // Corners go counter-clockwise, starting with the +A side. The normal of side i
                // points out of the side from corner i to corner i+1.
                var corners = new[,] { { halfWidth, -halfDepth }, { halfWidth, halfDepth }, { -halfWidth, halfDepth }, { -halfWidth, -halfDepth } };
                var normals = new[,] { { 1f, 0f }, { 0f, 1f }, { -1f, 0f }, { 0f, -1f } };
                var distance = 0f;
                for (var i = 0; i < 4; i++)
                {
                    var next = (i + 1) % 4;
                    var normalA = normals[i, 0];
                    var normalB = normals[i, 1];
                    result.Add(new ProfileVertex(corners[i, 0], corners[i, 1], normalA, normalB, distance));
                    // Example: width 0.12 and depth 0.14 give distances 0, 0.14, 0.14, 0.26, 0.26,
                    // 0.40, 0.40, 0.52.
                    distance += Length(corners[next, 0] - corners[i, 0], corners[next, 1] - corners[i, 1]);
                    result.Add(new ProfileVertex(corners[next, 0], corners[next, 1], normalA, normalB, distance));
                }

                break;
            case LadderProfile.Round:
                // A circle of the smaller half size, counter-clockwise.
                var radius = Math.Min(halfWidth, halfDepth);
                // The loop runs from 0 to 16 inclusive, so 17 vertices are emitted. The last lands
                // on the first at distance 2πr.
                for (var step = 0; step <= RoundSegments; step++)
                {
                    var angle = 2 * Math.PI * step / RoundSegments;
                    var cos = (float)Math.Cos(angle);
                    var sin = (float)Math.Sin(angle);
                    result.Add(new ProfileVertex(radius * cos, radius * sin, cos, sin, (float)(radius * angle)));
                }

                break;
            case LadderProfile.Stadium:
                // Two half circles of the smaller half size, offset along the
                // longer axis, counter-clockwise.
                var stadiumMinor = Math.Min(halfWidth, halfDepth);
                // Each cap centre sits this far from the middle along the longer axis. Equal sides
                // give 0, and the two half circles then form a circle.
                var capRadius = Math.Max(0f, Math.Max(halfWidth, halfDepth) - stadiumMinor);
                var capsAlongDepth = halfDepth >= halfWidth;
                const int arcSegments = 8;
                var stadiumDistance = 0f;
                ProfileVertex? lastPoint = null;
                for (var cap = 0; cap < 2; cap++)
                {
                    var lateral = cap == 0 ? capRadius : -capRadius;
                    for (var step = 0; step <= arcSegments; step++)
                    {
                        // Each cap sweeps a half turn in 8 steps, 9 vertices each. The straight
                        // side is the jump from one cap's last vertex to the next cap's first.
                        var angle = (capsAlongDepth ? 0.0 : -Math.PI / 2) + Math.PI * cap + Math.PI * step / arcSegments;
                        var cos = (float)Math.Cos(angle);
                        var sin = (float)Math.Sin(angle);
                        var a = stadiumMinor * cos + (capsAlongDepth ? 0f : lateral);
                        var b = stadiumMinor * sin + (capsAlongDepth ? lateral : 0f);
                        if (lastPoint.HasValue)
                        {
                            // Distances follow the chords, so a round part is a little shorter
                            // than its true arc. Example: width 0.05 and depth 0.16 give radius
                            // 0.025, cap offset 0.055 and a perimeter just under 0.377.
                            stadiumDistance += Length(a - lastPoint.Value.A, b - lastPoint.Value.B);
                        }

                        var vertex = new ProfileVertex(a, b, cos, sin, stadiumDistance);
                        result.Add(vertex);
                        lastPoint = vertex;
                    }
                }

                // Close the silhouette back to its first vertex so the lateral
                // distances always sum to the full perimeter (CCW order).
                var first = result[0];
                stadiumDistance += Length(first.A - lastPoint.Value.A, first.B - lastPoint.Value.B);
                result.Add(new ProfileVertex(first.A, first.B, first.NormalA, first.NormalB, stadiumDistance));
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(profile), "Unknown profile.");
        }
        return result;
    }

    private static float Length(float a, float b) => (float)Math.Sqrt(a * a + b * b);
}
