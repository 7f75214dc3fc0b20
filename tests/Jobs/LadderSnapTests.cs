using StandIn;
using UnityEngine;

namespace RenroNor.ConcernedLadders.Tests.Jobs;

/// <summary>J4: a ladder ghost on the hammer, aimed at a loft floor's edge, at a placed ladder's top and at its foot.</summary>
public sealed class LadderSnapTests : WorldTest
{


    /// <summary>Aims from where the player stands, runs the frames the ghost needs, and reads the ghost back.</summary>
    static Transform AimGhost(float x, float y, float z)
    {
        Input.Aim(new Vector3(x, y, z));
        World.Step(2);
        return Screen.Ghost.transform;
    }

    static void AssertAt(Vector3 expected, Vector3 actual)
    {
        Assert.True(Vector3.Distance(expected, actual) < 0.001f, "expected " + expected.ToString("F3") + ", got " + actual.ToString("F3"));
    }

    [Fact]
    public void J4_GhostStandsAtAFloorEdgeStacksOnALadderAndDuplicatingOneIsInvalid()
    {
        World.Build(_root);
        World.Load<Plugin>();
        float g = World.Ground;
        // A loft floor 2 m up, its near face 3 m ahead of the player standing at the origin.
        UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("wood_floor"), new Vector3(0f, g + 2f, 4f), Quaternion.identity);
        Input.Equip(ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.Clone());
        Assert.True(Input.SelectPiece("tcc_ladder_wood"));

        // The edge: the ghost hangs from the edge to the ground, its back 0.01 m out from the face, facing away.
        Transform ghost = AimGhost(0f, g + 1.98f, 3.05f);
        AssertAt(new Vector3(0f, g, 3.07f), ghost.position);
        AssertAt(Vector3.back, ghost.forward);
        Assert.True(Screen.GhostShownValid);
        Input.Press("Attack");
        World.Step(2);

        // The placed ladder's top: the ghost stacks on it in line.
        ghost = AimGhost(0f, g + 1.8f, 2.9f);
        AssertAt(new Vector3(0f, g + 2f, 3.07f), ghost.position);
        AssertAt(Vector3.back, ghost.forward);
        Assert.True(Screen.GhostShownValid);

        // The ground by its foot: the game's own snap puts the ghost onto the placed section, shown invalid.
        ghost = AimGhost(0.3f, g, 2.8f);
        AssertAt(new Vector3(0f, g, 3.07f), ghost.position);
        Assert.False(Screen.GhostShownValid);
        Assert.Equal(Player.PlacementStatus.Invalid, Screen.Placement);

        // A column of three on the ground, aimed at its foot: the game's snap hangs the ghost under the
        // middle section, and the ghost grows the column from its top instead.
        for (int i = 0; i < 3; i++) UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("tcc_ladder_wood"), new Vector3(1.5f, g + 2f * i, 1.2f), Quaternion.identity);
        ghost = AimGhost(1.5f, g + 0.2f, 1.2f);
        AssertAt(new Vector3(1.5f, g + 6f, 1.2f), ghost.position);
    }
}
