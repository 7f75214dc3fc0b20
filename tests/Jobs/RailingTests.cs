/*
 * Checks the forty railing pieces, eight families by five shapes, on the Building tab, and one
 * property of the decorated style's parts. The Families and Shapes tables hold the expected name,
 * station, cost, material, run and angle. The first test walks the found pieces with index / 5
 * picking the family and index % 5 picking the shape, so pieces must be registered family by
 * family in shape order. For each piece it selects it to read the HUD name, checks cost, mesh,
 * texture and snap geometry, then places a copy and raycasts down onto its collider.
 */
using System.Collections.Generic;
using System.Linq;
using RenroNor.ConcernedLadders.Domain.Families;
using RenroNor.ConcernedLadders.Domain.Railings;
using StandIn;
using UnityEngine;

namespace RenroNor.ConcernedLadders.Tests.Jobs;

/// <summary>J10: the railings the plugin's start puts on the hammer, checked on the built prefabs.</summary>
public sealed class RailingTests : WorldTest
{
    /// <summary>Family word, English name, station, material, and cost per shape (short, level, stair, steep, newel).</summary>
    static readonly (string Word, string Name, string Station, string Material, string[] Costs)[] Families =
    {
        ("wood", "Wood", "piece_workbench", "woodwall", new[] { "Wood 1", "Wood 2", "Wood 3", "Wood 3", "Wood 2" }),
        ("copper", "Copper", "forge", "copper", Same("Copper 1, Wood 1")),
        ("iron", "Iron", "forge", "Ironbeam_mat", Same("Iron 1, Wood 1")),
        ("darkwood", "Darkwood", "piece_workbench", "DarkWood_mat", Same("Wood 2, Tar 1")),
        ("ashwood", "Ashwood", "piece_workbench", "AshWood_mat", Same("Blackwood 2")),
        ("flametal", "Flametal", "blackforge", "flametalbeam_mat", Same("FlametalNew 2")),
        ("dvergr", "Dvergr", "blackforge", "DvergrTownPieces_Mat", Same("YggdrasilWood 2, Copper 1")),
        ("log", "Log", "piece_workbench", "logwall", Same("RoundLog 2")),
    };
    /// <summary>Shape word, English name pattern, run in metres and angle in degrees.</summary>
    static readonly (string Word, string English, float Run, float Degrees)[] Shapes =
    {
        ("short", "Half {0} Railing", 1f, 0f), ("level", "{0} Railing", 2f, 0f), ("stair", "27 {0} Stair Railing", 2f, 26.57f),
        ("steep", "45 {0} Stair Railing", 2f, 45f), ("newel", "{0} Newel Post", 0f, 0f),
    };


    /// <summary>
    /// Repeats one cost for all five shapes; the count 5 must match the length of Shapes.
    /// </summary>
    static string[] Same(string cost) => Enumerable.Repeat(cost, 5).ToArray();


    [Fact]
    public void J10_FortyRailingsOnTheBuildingTabEachWithCostNameMeshColliderSnapsAndSlope()
    {
        World.Build(_root);
        World.Load<Plugin>();
        // Pieces are kept in the order the hammer reports them, filtered by name prefix.
        var railings = World.Hammer.GetPiecesInCategory(Piece.PieceCategory.Building).Where(piece => piece.name.StartsWith("tcc_railing_")).ToList();
        // The sequence comparison checks order too: wood_short, wood_level, wood_stair,
        // wood_steep, wood_newel, then copper_short, and so on to log_newel.
        Assert.Equal(Families.SelectMany(family => Shapes.Select(shape => "tcc_railing_" + family.Word + "_" + shape.Word)), railings.Select(piece => piece.name));
        Input.Equip(World.ObjectDB.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData);
        Assert.True(Input.SetBuildMode(true));
        // The raycast below uses this mask so that it hits only piece colliders and not the
        // ground.
        int mask = LayerMask.GetMask("piece");

        for (int index = 0; index < railings.Count; index++)
        {
            // For example, index 12 gives family 2 (iron) and shape 2 (stair).
            var family = Families[index / 5];
            var shape = Shapes[index % 5];
            Piece piece = railings[index];
            Assert.True(Input.SelectPiece(piece.name));
            // One frame lets the HUD show the selected piece's name before it is read.
            World.Step();
            Assert.Equal(string.Format(shape.English, family.Name), Hud.instance.m_buildSelection.text);
            Assert.Equal(family.Station, piece.m_craftingStation.name);
            // Format here is "name amount" joined by a comma, for example "Wood 2, Tar 1".
            Assert.Equal(family.Costs[index % 5], string.Join(", ", piece.m_resources.Select(line => line.m_resItem.name + " " + line.m_amount)));

            WearNTear wear = piece.GetComponent<WearNTear>();
            Mesh mesh = wear.m_new.GetComponent<MeshFilter>().sharedMesh;
            Assert.NotEmpty(mesh.triangles);
            // Textures are compared rather than materials, because the renderer's material need
            // not be the same object as the world's.
            Assert.Same(World.Material(family.Material).mainTexture, wear.m_new.GetComponent<MeshRenderer>().sharedMaterial.mainTexture);

            // The snap points run from the foot to the head of the rail, at the shape's angle.
            var snaps = new List<Transform>();
            piece.GetSnapPoints(snaps);
            // The first snap point is the rail's foot, at the piece origin.
            Assert.Equal(Vector3.zero, snaps[0].localPosition);
            // Worked values: stair, run 2 and tan 26.57° ≈ 0.5, gives a rise of about 1.0; steep,
            // tan 45° = 1, gives 2.0; short, level and newel give 0.
            float rise = shape.Run * MathF.Tan(shape.Degrees * MathF.PI / 180f);
            // Only the newel has a run of zero, and it has just its foot snap point.
            if (shape.Run == 0f) Assert.Single(snaps);
            else
            {
                // Single fails if more than one snap point besides the foot exists.
                Vector3 top = snaps.Single(snap => snap != snaps[0]).localPosition;
                Assert.Equal(shape.Run, top.z, 3);
                // For a stair, a top snap at y 1.0 and z 2 gives atan2 ≈ 26.57°, checked to two
                // decimal places.
                Assert.Equal(shape.Degrees, MathF.Atan2(top.y, top.z) * 180f / MathF.PI, 2);
                // The mesh's head post stands on the top snap point.
                Assert.Equal(top.y, mesh.vertices.Where(vertex => vertex.z > top.z - 0.01f).Min(vertex => vertex.y), 3);
            }

            // Placed, the collider rises with the rail: 0.95 m above the rail line halfway along (a newel is 1.2 m).
            Assert.Single(piece.GetComponentsInChildren<Collider>(true));
            // Copies stand 4 m apart along x, more than the longest run of 2 m, so one copy's
            // collider cannot catch another copy's ray.
            var placed = UnityEngine.Object.Instantiate(piece.gameObject, new Vector3(index * 4f, World.Ground, 20f), Quaternion.identity);
            // The ray starts 5 m above the rail's midpoint and reaches 10 m down, so it passes
            // through the collider top.
            Assert.True(Physics.Raycast(placed.transform.position + new Vector3(0f, 5f, shape.Run / 2f), Vector3.down, out RaycastHit hit, 10f, mask));
            // Worked value: a stair's midpoint has a rise of 0.5, giving ground + 1.45; a newel
            // gives ground + 1.2; both are checked to two decimal places.
            Assert.Equal(World.Ground + rise / 2f + (shape.Run == 0f ? 1.2f : 0.95f), hit.point.y, 2);
        }
    }

    [Fact]
    public void J10_TheDecoratedStyleDropsItsBottomRailOnlyOnASlope()
    {
        // The flat short shape keeps a bottom rail, while the sloped stair shape below must have
        // none.
        Assert.Contains(RailingDesign.Parts(RailingStyle.Decorated, RailingAngle.Short), part => part.Kind == RailingPartKind.BottomRail);
        Assert.DoesNotContain(RailingDesign.Parts(RailingStyle.Decorated, RailingAngle.Stair), part => part.Kind == RailingPartKind.BottomRail);
    }
}
