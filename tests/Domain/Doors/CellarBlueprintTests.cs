/*
 * Checks the cellar door catalogue and the geometry it builds. Each door family must map, in
 * order, to one cellar door with the family's costs, its own prefab and an English string under
 * its token. The leaves' ignore list must be exactly the frame mesh names followed by one hinge
 * path per leaf. Every frame mesh, plus a sample box prism, must have one normal and one UV per
 * vertex, twelve triangles, and faces whose winding and stored normal both point away from the
 * mesh's centre.
 */
using System.Linq;
using RenroNor.ConcernedLadders.Domain.Doors;
using RenroNor.Ladders;

namespace RenroNor.ConcernedLadders.Tests.Domain.Doors
{
    public class CellarBlueprintTests
    {
        [Fact]
        public void EveryDoorFamilyGetsOneCellarDoorAtItsCost()
        {
            // Assert.Equal on sequences also compares order, so CellarDoors.All must list its
            // doors in the order of DoorFamilies.All.
            Assert.Equal(DoorFamilies.All, CellarDoors.All.Select(cellar => cellar.Door));
            foreach (var cellar in CellarDoors.All)
                Assert.Equal(cellar.Door.Costs, cellar.Costs);
            // The distinct count equals the total only when no two cellar doors share a prefab.
            Assert.Equal(CellarDoors.All.Count, CellarDoors.All.Select(cellar => cellar.Prefab).Distinct().Count());

            var english = CellarDoors.English();
            Assert.True(english.ContainsKey("cl_cellardoor_description"));
            Assert.True(english.ContainsKey("cl_msg_cellarclosed"));
            Assert.All(CellarDoors.All, cellar => Assert.Equal(cellar.English, english[cellar.Token]));
        }

        [Fact]
        public void LeavesIgnoreExactlyTheDoorsColliders()
        {
            // Frame mesh names come first, then one "slope/<hinge>/<collider name>" path per leaf,
            // in leaf order; the comparison below is order-sensitive.
            var expected = CellarBlueprint.FrameMeshes.Select(shape => shape.Name).Concat(CellarBlueprint.Leaves.Select(
                leaf => "slope/" + CellarBlueprint.Hinge(leaf) + "/" + CellarBlueprint.LeafCollider(leaf).Name));
            Assert.Equal(expected, CellarBlueprint.QueryIgnores);
            // Different hinges keep the two leaf paths from coinciding in the ignore list.
            Assert.NotEqual(CellarBlueprint.Hinge(CellarLeaf.Left), CellarBlueprint.Hinge(CellarLeaf.Right));
        }

        [Fact]
        public void MeshFacesPointOutward()
        {
            // A thin slab from the origin to (0.4, 0.06, 2), so BoxPrism with tiling UVs is
            // checked alongside the frame meshes.
            var box = CellarBlueprint.Mesh(CellarBlueprint.BoxPrism("box", new ClimbPoint(0f, 0f, 0f),
                new ClimbPoint(0.4f, 0.06f, 2f)), UvRegion.Tiling);
            foreach (var mesh in CellarBlueprint.FrameMeshes.Append(box))
            {
                Assert.Equal(mesh.Vertices.Count, mesh.Normals.Count);
                Assert.Equal(mesh.Vertices.Count, mesh.Uvs.Count);
                Assert.Equal(12, mesh.Triangles.Count / 3);
                // The vertex average stands in for the solid's centre; for a box it is (0.2, 0.03,
                // 1).
                float cx = mesh.Vertices.Average(v => v.X), cy = mesh.Vertices.Average(v => v.Y),
                    cz = mesh.Vertices.Average(v => v.Z);
                for (int i = 0; i < mesh.Triangles.Count; i += 3)
                {
                    ClimbPoint a = mesh.Vertices[mesh.Triangles[i]], b = mesh.Vertices[mesh.Triangles[i + 1]],
                        c = mesh.Vertices[mesh.Triangles[i + 2]], n = mesh.Normals[mesh.Triangles[i]];
                    // u and v are the edges a→b and a→c; the dot product below uses their cross
                    // product u×v.
                    float ux = b.X - a.X, uy = b.Y - a.Y, uz = b.Z - a.Z, vx = c.X - a.X, vy = c.Y - a.Y, vz = c.Z - a.Z;
                    // The winding's normal agrees with the stored one, and both leave the solid.
                    Assert.True((uy * vz - uz * vy) * n.X + (uz * vx - ux * vz) * n.Y + (ux * vy - uy * vx) * n.Z > 0f);
                    // For the slab's x = 0.4 face with normal (1, 0, 0), this gives (0.4 − 0.2) ×
                    // 1 = 0.2 > 0.
                    Assert.True((a.X - cx) * n.X + (a.Y - cy) * n.Y + (a.Z - cz) * n.Z > 0f);
                }
            }
        }
    }
}
