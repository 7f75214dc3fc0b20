// Placeholder for missing art: the shovel's own model was never supplied, so Mesh builds a plain
// shovel from a few extruded ShovelParts. Replace Parts when the real model exists.
using System;
using System.Collections.Generic;
using RenroNor.ConcernedLadders.Domain.Doors;
using RenroNor.Ladders;

namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    /// <summary>
    /// The Iron Shovel's mesh, laid out in the attach point's space: the grip at the hand, the shaft
    /// up y and the blade at its head, flat in z.
    /// </summary>
    internal static class ShovelModel
    {
        /// <summary>
        /// Each material samples one spot of the weapons atlas, so a part reads as one flat colour.
        /// </summary>
        private static readonly CellarUv WoodUv = new CellarUv(0.25f, 0.5f);
        private static readonly CellarUv IronUv = new CellarUv(0.75f, 0.5f);

        /// <summary>
        /// Every polygon is convex, so its centre lies inside the part and settles each face's winding.
        /// </summary>
        private static readonly ShovelPart[] Parts =
        {
            new ShovelPart("grip", ShovelPartMaterial.Wood, 0, Square(-0.35f, 0f, 0.02f), -0.08f, 0.08f),
            new ShovelPart("shaft", ShovelPartMaterial.Wood, 1, Square(0f, 0f, 0.018f), -0.35f, 0.75f),
            new ShovelPart("socket", ShovelPartMaterial.Iron, 1, Square(0f, 0f, 0.026f), 0.68f, 0.8f),
            new ShovelPart("blade", ShovelPartMaterial.Iron, 2, new[] { (-0.13f, 0.8f), (0.13f, 0.8f), (0.13f, 1.02f), (0f, 1.12f), (-0.13f, 1.02f) }, -0.006f, 0.006f),
        };

        /// <summary>
        /// Each part is its polygon swept from From to To: a side face per edge and a cap at each
        /// end. Faces share no vertices, so each carries a flat normal.
        /// </summary>
        internal static CellarMesh Mesh()
        {
            List<ClimbPoint> vertices = new List<ClimbPoint>();
            List<ClimbPoint> normals = new List<ClimbPoint>();
            List<CellarUv> uvs = new List<CellarUv>();
            List<int> triangles = new List<int>();
            foreach (ShovelPart part in Parts)
            {
                int count = part.Polygon.Count;
                float sumA = 0f;
                float sumB = 0f;
                foreach ((float, float) p in part.Polygon)
                {
                    sumA += p.Item1;
                    sumB += p.Item2;
                }

                ClimbPoint inside = part.Point((sumA / count, sumB / count), (part.From + part.To) * 0.5f);
                CellarUv uv = part.Material == ShovelPartMaterial.Iron ? IronUv : WoodUv;
                ClimbPoint[] foot = new ClimbPoint[count];
                ClimbPoint[] head = new ClimbPoint[count];
                for (int i = 0; i < count; i++)
                {
                    foot[i] = part.Point(part.Polygon[i], part.From);
                    head[i] = part.Point(part.Polygon[i], part.To);
                }

                for (int i = 0; i < count; i++)
                {
                    int next = (i + 1) % count;
                    Face(new[] { foot[i], foot[next], head[next], head[i] });
                }

                Face(foot);
                Face(head);

                void Face(ClimbPoint[] face)
                {
                    ClimbPoint o = face[0];
                    float ux = face[1].X - o.X, uy = face[1].Y - o.Y, uz = face[1].Z - o.Z;
                    float vx = face[2].X - o.X, vy = face[2].Y - o.Y, vz = face[2].Z - o.Z;
                    float nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
                    float cx = 0f, cy = 0f, cz = 0f;
                    foreach (ClimbPoint corner in face)
                    {
                        cx += corner.X;
                        cy += corner.Y;
                        cz += corner.Z;
                    }

                    // Outward when the normal points away from the inside point; the fan below is
                    // reversed otherwise, as RailingMesh does.
                    bool outward = nx * (cx / face.Length - inside.X) + ny * (cy / face.Length - inside.Y) + nz * (cz / face.Length - inside.Z) > 0f;
                    float scale = (outward ? 1f : -1f) / (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
                    int first = vertices.Count;
                    foreach (ClimbPoint corner in face)
                    {
                        vertices.Add(corner);
                        normals.Add(new ClimbPoint(nx * scale, ny * scale, nz * scale));
                        uvs.Add(uv);
                    }

                    for (int k = 1; k + 1 < face.Length; k++)
                    {
                        triangles.AddRange(outward ? new[] { first, first + k, first + k + 1 } : new[] { first, first + k + 1, first + k });
                    }
                }
            }

            return new CellarMesh("tcc_iron_shovel", vertices.ToArray(), normals.ToArray(), uvs.ToArray(), triangles.ToArray());
        }

        /// <summary>A square section of half-width <paramref name="half"/> centred on (a, b).</summary>
        private static (float, float)[] Square(float a, float b, float half)
        {
            return new[] { (a - half, b - half), (a + half, b - half), (a + half, b + half), (a - half, b + half) };
        }
    }
}
