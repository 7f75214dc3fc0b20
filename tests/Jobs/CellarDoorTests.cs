/*
 * Drives cellar door pieces in the test world: they are listed on the hammer, Use swings both
 * hinged leaves together, anything in their sweep holds them back, and ladders can be hung inside
 * the door. Build, Use, FrontEdge, State, Angle and HangLadder come from TrapdoorTests through the
 * static import. Each test builds its own door under _root.
 */
using StandIn;
using UnityEngine;
using static RenroNor.ConcernedLadders.Tests.Jobs.TrapdoorTests;

namespace RenroNor.ConcernedLadders.Tests.Jobs;

/// <summary>J9: the cellar doors on the hammer, both leaves on Use and in the way of things, and a ladder hung inside one.</summary>
public sealed class CellarDoorTests : WorldTest
{
    const float G = World.Ground;
    /// <summary>
    /// Child paths of the two leaves under the door, passed to Angle to read each leaf.
    /// </summary>
    const string Left = "slope/hinge_left", Right = "slope/hinge_right";


    /// <summary>
    /// Checking each leaf against the same expected angle, within 0.01, also proves that the two
    /// leaves move together.
    /// </summary>
    static void AssertLeaves(GameObject door, float angle)
    {
        Assert.Equal(angle, Angle(door, Left), 0.01f);
        Assert.Equal(angle, Angle(door, Right), 0.01f);
    }

    [Fact]
    public void J9_NineCellarDoorsOnTheHammer() => AssertNinePieces(_root, "tcc_cellardoor_", "Cellar Door");

    [Fact]
    public void J9_UseOpensAndShutsBothLeavesTogetherAsTheZdoSays()
    {
        GameObject door = Build(_root, "tcc_cellardoor_wood");
        // The first Use gives a non-zero state with both leaves at 90; the second gives state 0
        // with both back at 0.
        Use(FrontEdge(door));
        Assert.NotEqual(0, State(door));
        AssertLeaves(door, 90f);
        Use(FrontEdge(door));
        Assert.Equal(0, State(door));
        AssertLeaves(door, 0f);
        // Writing -1 straight into the networked state, with no Use, must also open the leaves
        // within 60 frames, so the leaves follow the stored state.
        door.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_state, -1);
        World.Step(60);
        AssertLeaves(door, 90f);
    }

    [Theory]
    [InlineData("player")]
    [InlineData("creature")]
    [InlineData("item")]
    [InlineData("cart")]
    [InlineData("piece")]
    public void J9_LeavesWaitWhileSomethingIsInTheirSweep(string kind)
    {
        GameObject door = Build(_root, "tcc_cellardoor_wood");
        Player player = World.Player;
        // On the shut cover, off the seam between the leaves.
        Vector3 on = new Vector3(0.3f, G + 3.2f, 3f);
        // The player is the real one and a piece is a placed wall. Every other kind is a bare
        // object on the layer its kind names: character for a creature, vehicle for a cart, item
        // otherwise.
        GameObject thing = kind switch
        {
            "player" => player.gameObject,
            "piece" => UnityEngine.Object.Instantiate(World.Scene.GetPrefab("woodwall"), on, Quaternion.identity),
            _ => new GameObject(kind) { layer = LayerMask.NameToLayer(kind == "creature" ? "character" : kind == "cart" ? "vehicle" : "item") },
        };
        // Bare objects get a 0.5 m box collider so that something solid lies in the sweep.
        if (thing.GetComponent<Collider>() == null) thing.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.5f, 0.5f);
        thing.transform.position = on;
        // Five frames run before Use so the thing is in place when the leaves start to move.
        World.Step(5);
        Use(FrontEdge(door));

        Assert.NotEqual(0, State(door));
        // The leaves start to open but stop before 45, and they stay matched.
        Assert.InRange(Angle(door, Left), 0f, 45f);
        Assert.Equal(Angle(door, Left), Angle(door, Right), 0.01f);
        // Moving the player off the cover, or destroying the thing, clears the sweep, so after 60
        // frames both leaves finish opening.
        if (kind == "player") player.transform.position = new Vector3(0f, G + 2f, 0.6f);
        else UnityEngine.Object.Destroy(thing);
        World.Step(60);
        AssertLeaves(door, 90f);
    }

    /// <summary>Snap point -1 is automatic; the ladder's snap points are bottom (0), top (1), left, right.</summary>
    [Theory]
    [InlineData(-1, true)]
    [InlineData(1, true)]
    [InlineData(-1, false)]
    public void J9_ALadderInAutoOrTopHangsInsideAndClimbsThroughOnlyWhileBothLeavesAreOpen(int snapPoint, bool open)
    {
        GameObject door = Build(_root, "tcc_cellardoor_wood");
        var (valid, at) = HangLadder(door, snapPoint);
        Assert.True(valid);
        // The hung ladder's point lies on the ground at z = 2.08, inside the door, to within
        // 0.001.
        Assert.Equal(0f, Vector3.Distance(new Vector3(0f, G, 2.08f), at), 3);
        if (open) Use(FrontEdge(door));

        // Climbing up from below gets the climber onto the floor in front only when the leaves are
        // open. With the leaves shut, the climber is told how to get past.
        Vector3 end = ClimbFromBelow();

        Assert.Equal(open, OnFloorInFront(end));
        Assert.Equal(!open, Told("The cellar door is not open. Open it from the ladder, or climb down."));
    }

    [Theory]
    [InlineData(0, 2f)]
    [InlineData(-1, 1f)]
    public void J9_NoLadderStandsOnACellarDoor(int snapPoint, float height)
    {
        // Bottom mode, or Auto over a door with the ground 1 m under it: refused, nothing placed.
        GameObject door = Build(_root, "tcc_cellardoor_wood", height);
        // Counting the scene's instances before and after proves that a refused hang places
        // nothing.
        int placed = World.Scene.NrOfInstances();
        Assert.False(HangLadder(door, snapPoint).Valid);
        Assert.Equal(placed, World.Scene.NrOfInstances());
    }
}
