/*
 * Checks the ladder pieces the plugin puts on the hammer: three fixed ladders with set names,
 * stations, costs, materials, one box collider and four snap points, and five family ladders whose
 * cost and station must match a donor prefab. Each test calls Start to build the world and load
 * the plugin. The family test then quits, sets a config key false with SwitchOff, and starts
 * again, so it relies on the config file that the first start wrote. Families and Donors are
 * paired by index.
 */
using System.Collections.Generic;
using System.Linq;
using RenroNor.ConcernedLadders.Runtime;
using StandIn;
using UnityEngine;

namespace RenroNor.ConcernedLadders.Tests.Jobs;

/// <summary>J2 and J3: the ladders on the hammer's Building tab, and the family ladders copied off their donor poles.</summary>
public sealed class LadderPieceTests : WorldTest
{
    /// <summary>
    /// Families[i] names the ladder whose cost is compared with Donors[i], so both arrays must keep
    /// the same length and order.
    /// </summary>
    static readonly string[] Families = { "darkwood", "ashwood", "flametal", "dvergr", "log" };
    static readonly string[] Donors = { "darkwood_pole", "ashwood_pole_2m", "Piece_flametal_beam", "piece_dvergr_pole", "wood_pole_log" };



    /// <summary>
    /// J3 calls this a second time after World.Quit, so that the plugin reloads and reads the
    /// rewritten config.
    /// </summary>
    void Start()
    {
        World.Build(_root);
        World.Load<Plugin>();
    }

    /// <summary>
    /// SingleOrDefault yields null when no hammer piece has the name, and ?. carries that null past
    /// GetComponent so absence can be asserted; two pieces with one name throw instead.
    /// </summary>
    static Piece OnHammer(string name) => World.Hammer.m_pieces.SingleOrDefault(p => p.name == name)?.GetComponent<Piece>();

    /// <summary>
    /// Resources are written in their listed order as name:amount, joined by spaces, for example
    /// "Copper:2 Wood:1", so a reordered recipe fails the comparison.
    /// </summary>
    static string Cost(Piece piece) => string.Join(" ", piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));

    [Fact]
    public void J2_ShippedLaddersAreBuiltOnTheHammerAndAPlacedOneIsALiveTwoMetreSection()
    {
        Start();

        foreach (var (id, name, station, material, cost) in new[] {
                     ("tcc_ladder_wood", "Vertical Wood Ladder", "piece_workbench", "woodwall", "Wood:4"),
                     ("tcc_ladder_copper", "Vertical Copper Ladder", "forge", "copper", "Copper:2 Wood:1"),
                     ("tcc_ladder_iron", "Vertical Iron Ladder", "forge", "Ironbeam_mat", "Iron:2 Wood:1") })
        {
            Piece piece = OnHammer(id);
            Assert.NotNull(piece);
            // The piece's category, cast to int, indexes the hammer's list of tab labels.
            Assert.Equal("Building", World.Hammer.m_categoryLabels[(int)piece.m_category]);
            Assert.Equal(name, Localization.instance.Localize(piece.m_name));
            Assert.Equal(station, piece.m_craftingStation.name);
            Assert.Equal(cost, Cost(piece));
            WearNTear wear = piece.GetComponent<WearNTear>();
            foreach (GameObject visual in new[] { wear.m_new, wear.m_worn, wear.m_broken })
            {
                // Passing true also collects renderers on inactive children, since the worn and
                // broken states are usually hidden.
                MeshRenderer[] renderers = visual.GetComponentsInChildren<MeshRenderer>(true);
                Assert.NotEmpty(renderers);
                // Each material name must begin with the family material and an underscore, for
                // example "copper_" for the copper ladder.
                Assert.All(renderers, r => Assert.StartsWith(material + "_", r.sharedMaterial.name));
                Assert.All(visual.GetComponentsInChildren<MeshFilter>(true), f => Assert.NotEmpty(f.sharedMesh.vertices));
            }
            // Assert.Single fails on zero colliders or on more than one, and the one collider
            // found must be a BoxCollider.
            Assert.IsType<BoxCollider>(Assert.Single(piece.GetComponentsInChildren<Collider>(true)));
            var snaps = new List<Transform>();
            piece.GetSnapPoints(snaps);
            // The sequence comparison also checks order: bottom, top, left, right.
            Assert.Equal(new[] { "$hud_snappoint_bottom", "$hud_snappoint_top", "$cl_snap_left", "$cl_snap_right" }, snaps.Select(s => s.name));
            Assert.NotNull(piece.GetComponent<LadderSegment>());
        }

        // The liveness and height checks run on a placed instance standing on the ground 3 m
        // ahead, not on the prefab.
        GameObject placed = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("tcc_ladder_wood"), new Vector3(0f, World.Ground, 3f), Quaternion.identity);
        LadderSegment section = placed.GetComponent<LadderSegment>();
        Assert.True(section.IsLive);
        Assert.True(section.TryGeometry(out var geometry));
        // The third argument compares to three decimal places.
        Assert.Equal(2f, geometry.Height, 3);
    }

    [Fact]
    public void J3_FamilyLaddersCostWhatTheirDonorPoleCostsAndAreAbsentWhenSwitchedOff()
    {
        Start();

        for (int i = 0; i < Families.Length; i++)
        {
            // The ladder is read from the hammer and the donor from the scene's prefab table.
            Piece ladder = OnHammer("tcc_ladder_" + Families[i]), donor = ZNetScene.instance.GetPrefab(Donors[i]).GetComponent<Piece>();
            Assert.NotNull(ladder);
            Assert.Equal(Cost(donor), Cost(ladder));
            Assert.Equal(donor.m_craftingStation.name, ladder.m_craftingStation.name);
            Assert.NotNull(ladder.GetComponent<LadderSegment>());
        }

        // Quitting first means the config is rewritten while the plugin is not running, and the
        // next Start reads false.
        World.Quit();
        SwitchOff("LadderFamilies", "Enabled");
        Start();

        Assert.All(Families, family => Assert.Null(OnHammer("tcc_ladder_" + family)));
        // Only the family ladders depend on that key, so the wood ladder must still be registered.
        Assert.NotNull(OnHammer("tcc_ladder_wood"));
    }
}
