using System;
using System.Collections.Generic;
using System.Linq;
using RenroNor.Ladders;

namespace RenroNor.ConcernedLadders.Domain.Doors
{
    /// <summary>
    /// The parts of a cellar door prefab and their names, built on CellarGeometry. The piece
    /// registration builds from it and the leaf runtime finds its parts by the same names.
    /// </summary>
    internal static class CellarBlueprint
    {
        internal static readonly IReadOnlyList<string> Usage = new[] { "Building", "Doors" };

        internal static readonly IReadOnlyList<CellarLeaf> Leaves = new[] { CellarLeaf.Left, CellarLeaf.Right };

        /// <summary>
        /// One convex collider mesh per frame prism, named like the prism. They tile, so they
        /// share their cache key and geometry with a tiled frame visual.
        /// </summary>
        internal static readonly IReadOnlyList<CellarMesh> FrameMeshes =
            CellarGeometry.Frame.Select(prism => Mesh(prism, UvRegion.Tiling)).ToArray();

        /// <summary>
        /// The paths under the root of every collider the door has: the frame meshes, then each
        /// leaf's box under its hinge. The leaves' probes ignore exactly these. It must stay below
        /// FrameMeshes and Leaves, which static initialization reads first.
        /// </summary>
        internal static readonly IReadOnlyList<string> QueryIgnores = FrameMeshes.Select(shape => shape.Name)
            .Concat(Leaves.Select(leaf => "slope/" + Hinge(leaf) + "/" + LeafCollider(leaf).Name)).ToArray();

        internal static ClimbPoint SlopePosition => CellarGeometry.SlopeOrigin;

        /// <summary>
        /// Tilts the slope's local z up the slope and its local y along the slope normal, as in
        /// CellarGeometry.ToPiece; a positive x rotation would tilt z down.
        /// </summary>
        internal static float SlopeEulerX => -CellarGeometry.SlopeDegrees;

        internal static string Hinge(CellarLeaf leaf) => "hinge_" + Side(leaf);

        /// <summary>In the slope's frame.</summary>
        internal static ClimbPoint HingePosition(CellarLeaf leaf) => CellarGeometry.HingeInSlope(leaf);

        internal static TrapdoorPart LeafCollider(CellarLeaf leaf) =>
            new TrapdoorPart("leaf_" + Side(leaf) + "_box", TrapdoorPartRole.LidCollider,
                CellarGeometry.LeafCentreInHinge(leaf), CellarGeometry.LeafSize);

        /// <summary>The same box as the collider, carved by LeafPattern.</summary>
        internal static TrapdoorPart LeafVisual(CellarLeaf leaf) =>
            new TrapdoorPart("leaf_" + Side(leaf), TrapdoorPartRole.LidVisual,
                CellarGeometry.LeafCentreInHinge(leaf), CellarGeometry.LeafSize);

        /// <summary>
        /// Two straps on the leaf's top face, at z ±StrapX along the hinge like the trapdoor's.
        /// Each runs StrapLength inward from the hinge and spans y 0 to StrapThickness.
        /// </summary>
        internal static IReadOnlyList<TrapdoorPart> HingeMarks(CellarLeaf leaf)
        {
            float inward = leaf == CellarLeaf.Right ? -1f : 1f;
            var size = new ClimbPoint(TrapdoorBlueprint.StrapLength, TrapdoorBlueprint.StrapThickness,
                TrapdoorBlueprint.StrapWidth);
            return new[]
            {
                Strap(Hinge(leaf) + "_strap_0", inward, -TrapdoorBlueprint.StrapX, size),
                Strap(Hinge(leaf) + "_strap_1", inward, TrapdoorBlueprint.StrapX, size),
            };
        }

        /// <summary>A box of this size as a prism along x, so boxes and frame parts share one tessellation.</summary>
        internal static CellarPrism BoxPrism(string name, ClimbPoint centre, ClimbPoint size)
        {
            float z0 = centre.Z - size.Z / 2f, z1 = centre.Z + size.Z / 2f;
            float y0 = centre.Y - size.Y / 2f, y1 = centre.Y + size.Y / 2f;
            return new CellarPrism(name, centre.X - size.X / 2f, centre.X + size.X / 2f, new[]
            {
                new ProfilePoint(z0, y0), new ProfilePoint(z1, y0), new ProfilePoint(z1, y1), new ProfilePoint(z0, y1),
            });
        }

        /// <summary>
        /// One quad per profile edge and a fan on each end, flat-shaded and wound outward. Each
        /// face maps its own extent in metres into the region, so equal inputs give equal meshes.
        /// </summary>
        internal static CellarMesh Mesh(CellarPrism prism, UvRegion region)
        {
            IReadOnlyList<ProfilePoint> profile = prism.Profile;
            // The mean of a convex profile lies inside it, so it settles every face's winding.
            var builder = new Builder(region, new ClimbPoint((prism.FromX + prism.ToX) / 2f,
                profile.Average(p => p.Y), profile.Average(p => p.Z)));
            for (int index = 0; index < profile.Count; index++)
            {
                ProfilePoint a = profile[index];
                ProfilePoint b = profile[(index + 1) % profile.Count];
                float edge = (float)Math.Sqrt((b.Z - a.Z) * (b.Z - a.Z) + (b.Y - a.Y) * (b.Y - a.Y));
                builder.Face(
                    new[]
                    {
                        new ClimbPoint(prism.FromX, a.Y, a.Z), new ClimbPoint(prism.FromX, b.Y, b.Z),
                        new ClimbPoint(prism.ToX, b.Y, b.Z), new ClimbPoint(prism.ToX, a.Y, a.Z),
                    },
                    new[] { (prism.FromX, 0f), (prism.FromX, edge), (prism.ToX, edge), (prism.ToX, 0f) });
            }

            foreach (float x in new[] { prism.FromX, prism.ToX })
            {
                builder.Face(profile.Select(p => new ClimbPoint(x, p.Y, p.Z)).ToArray(),
                    profile.Select(p => (p.Z, p.Y)).ToArray());
            }

            return builder.ToMesh(prism.Name);
        }

        private static string Side(CellarLeaf leaf) => leaf == CellarLeaf.Right ? "right" : "left";

        private static TrapdoorPart Strap(string name, float inward, float z, ClimbPoint size) =>
            new TrapdoorPart(name, TrapdoorPartRole.HingeStrap,
                new ClimbPoint(inward * TrapdoorBlueprint.StrapLength / 2f, TrapdoorBlueprint.StrapThickness / 2f, z), size);

        /// <summary>
        /// Collects faces that share no vertices, each with its flat normal.
        /// </summary>
        private sealed class Builder
        {
            private readonly UvRegion _region;
            private readonly ClimbPoint _inside;
            private readonly List<ClimbPoint> _vertices = new List<ClimbPoint>();
            private readonly List<ClimbPoint> _normals = new List<ClimbPoint>();
            private readonly List<CellarUv> _uvs = new List<CellarUv>();
            private readonly List<int> _triangles = new List<int>();

            internal Builder(UvRegion region, ClimbPoint inside)
            {
                _region = region;
                _inside = inside;
            }

            /// <summary>A convex face, its corners in order around it, with (a, b) in metres per corner.</summary>
            internal void Face(ClimbPoint[] corners, (float A, float B)[] at)
            {
                ClimbPoint p = corners[0], q = corners[1], r = corners[2];
                float ux = q.X - p.X, uy = q.Y - p.Y, uz = q.Z - p.Z;
                float vx = r.X - p.X, vy = r.Y - p.Y, vz = r.Z - p.Z;
                float nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
                // The face is outward when its normal points away from the inside point.
                bool outward = nx * (p.X - _inside.X) + ny * (p.Y - _inside.Y) + nz * (p.Z - _inside.Z) > 0f;
                float length = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz) * (outward ? 1f : -1f);
                var normal = new ClimbPoint(nx / length, ny / length, nz / length);

                float minA = at.Min(c => c.A), maxA = at.Max(c => c.A);
                float minB = at.Min(c => c.B), maxB = at.Max(c => c.B);
                int first = _vertices.Count;
                for (int corner = 0; corner < corners.Length; corner++)
                {
                    _vertices.Add(corners[corner]);
                    _normals.Add(normal);
                    _uvs.Add(_region.Map(at[corner].A, at[corner].B, minA, maxA, minB, maxB));
                }

                // A fan from the first corner; the flipped case reverses each triangle.
                for (int corner = 1; corner + 1 < corners.Length; corner++)
                {
                    if (outward) _triangles.AddRange(new[] { first, first + corner, first + corner + 1 });
                    else _triangles.AddRange(new[] { first, first + corner + 1, first + corner });
                }
            }

            internal CellarMesh ToMesh(string name) =>
                new CellarMesh(name, _vertices.ToArray(), _normals.ToArray(), _uvs.ToArray(), _triangles.ToArray());
        }
    }
}
