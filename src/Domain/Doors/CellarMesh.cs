using System.Collections.Generic;
using RenroNor.Ladders;

namespace RenroNor.ConcernedLadders.Domain.Doors
{
    /// <summary>
    /// One texture coordinate, kept free of Unity so meshes can be built and tested without it.
    /// </summary>
    internal readonly struct CellarUv
    {
        internal CellarUv(float u, float v) { U = u; V = v; }
        internal float U { get; }
        internal float V { get; }
    }

    /// <summary>
    /// A triangle mesh without Unity, turned into a Unity mesh only when a piece is built.
    /// Faces share no vertices, so each vertex carries its face's flat normal and its own UV.
    /// </summary>
    internal sealed class CellarMesh
    {
        internal CellarMesh(string name, ClimbPoint[] vertices, ClimbPoint[] normals, CellarUv[] uvs, int[] triangles)
        {
            Name = name;
            Vertices = vertices;
            Normals = normals;
            Uvs = uvs;
            Triangles = triangles;
        }

        internal string Name { get; }
        internal IReadOnlyList<ClimbPoint> Vertices { get; }
        internal IReadOnlyList<ClimbPoint> Normals { get; }
        internal IReadOnlyList<CellarUv> Uvs { get; }
        internal IReadOnlyList<int> Triangles { get; }
    }
}
