using System.Linq;
using StandIn;
using UnityEngine;

namespace RenroNor.ConcernedLadders.Tests.Jobs;

/// <summary>J8: the trapdoors on the hammer, their lid on Use, and a ladder hung in one and climbed through it.</summary>
public sealed class TrapdoorTests : WorldTest
{
    const float G = World.Ground;
    /// <summary>A point on the top of the door's front edge (its frame), seen from the floor in front.</summary>
    internal static Vector3 FrontEdge(GameObject door) => door.transform.TransformPoint(new Vector3(0.3f, 0.05f, -0.9f));
    /// <summary>Each door family: prefab suffix, English name, station, cost.</summary>
    static readonly (string Suffix, string English, string Station, string Cost)[] Families =
    {
        ("wood", "Wood", "piece_workbench", "Wood 4"), ("wood_gate", "Wood Gate", "piece_workbench", "Wood 12"),
        ("roundpole", "Roundpole", "piece_workbench", "Wood 4"), ("iron_gate", "Iron Gate", "forge", "Iron 4"),
        ("darkwood", "Darkwood", "forge", "Wood 16, Iron 4, Tar 2"), ("timberwood", "Timberwood", "forge", "Frostwood 24, Gold 4"),
        ("hexagonal", "Hexagonal", "blackforge", "YggdrasilWood 8, Copper 8"), ("ashwood", "Ashwood", "piece_workbench", "FlametalNew 1, Blackwood 5"),
        ("flametal", "Flametal", "blackforge", "FlametalNew 16"),
    };



    /// <summary>The nine pieces of one kind on the hammer's Building tab, with their English names, stations and costs.</summary>
    internal static void AssertNinePieces(string root, string prefix, string kind)
    {
        World.Build(root);
        World.Load<Plugin>();
        string[] pieces = World.Hammer.GetPiecesInCategory(Piece.PieceCategory.Building).Where(piece => piece.name.StartsWith(prefix))
            .Select(piece => piece.name + ": " + Localization.instance.Localize(piece.m_name) + " at " + piece.m_craftingStation.name + ", "
                             + string.Join(", ", piece.m_resources.Select(line => line.m_resItem.name + " " + line.m_amount))).ToArray();
        Assert.Equal(Families.Select(f => prefix + f.Suffix + ": " + f.English + " " + kind + " at " + f.Station + ", " + f.Cost), pieces);
    }

    /// <summary>
    /// Starts the plugin and places the door (prefab) in a loft floor 2 m up (or on the ground), centred 3 m ahead of
    /// the origin, with eight floor pieces round it; the player stands on the floor in front of it.
    /// </summary>
    internal static GameObject Build(string root, string prefab, float height = 2f)
    {
        World.Build(root);
        World.Load<Plugin>();
        GameObject door = UnityEngine.Object.Instantiate(World.Scene.GetPrefab(prefab), new Vector3(0f, G + height, 3f), Quaternion.identity);
        foreach (var (x, z) in new[] { (0f, 1f), (0f, 5f), (-2f, 1f), (-2f, 3f), (-2f, 5f), (2f, 1f), (2f, 3f), (2f, 5f) })
            UnityEngine.Object.Instantiate(World.Scene.GetPrefab("wood_floor"), new Vector3(x, G + height, z), Quaternion.identity);
        World.Player.transform.position = new Vector3(0f, G + height, 0.6f);
        World.Step(5);
        return door;
    }

    /// <summary>Aims at a point, presses Use and gives a swing time to finish.</summary>
    internal static void Use(Vector3 aim)
    {
        Input.Aim(aim);
        World.Step();
        Input.Press("Use");
        World.Step(60);
    }

    internal static int State(GameObject door) => door.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state);

    internal static float Angle(GameObject door, string hinge) => Quaternion.Angle(Quaternion.identity, door.transform.Find(hinge).localRotation);

    /// <summary>With the hammer, places a wood ladder aimed at the door's front edge on a snap point (-1: automatic);
    /// returns whether the ghost was shown valid and where it stood.</summary>
    internal static (bool Valid, Vector3 At) HangLadder(GameObject door, int snapPoint = -1)
    {
        Input.Equip(ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.Clone());
        Assert.True(Input.SelectPiece("tcc_ladder_wood"));
        Input.SelectSnapPoint(snapPoint);
        Input.Aim(FrontEdge(door));
        World.Step(2);
        var ghost = (Screen.GhostShownValid, Screen.Ghost.transform.position);
        Input.Press("Attack");
        World.Step(2);
        Input.Equip(null);
        return ghost;
    }

    /// <summary>From the ground under the opening, mounts the ladder and climbs until out on the floor in front, or for
    /// three seconds; returns where the player ends.</summary>
    internal static Vector3 ClimbFromBelow()
    {
        Transform player = World.Player.transform;
        player.position = new Vector3(0f, G, 2.8f);
        World.Step(5);
        Use(new Vector3(0f, G + 1.6f, 2.2f));
        Input.Move(0f, 1f);
        for (int i = 0; i < 150 && !OnFloorInFront(player.position); i++) World.Step();
        Input.Move(0f, 0f);
        World.Step(20);
        return player.position;
    }

    internal static bool OnFloorInFront(Vector3 at) => at.y > G + 1.9f && at.z < 2f;

    internal static bool Told(string text) => Screen.Messages.Any(message => message.Text == text);

    [Fact]
    public void J8_NineTrapdoorsOnTheHammer() => AssertNinePieces(_root, "tcc_trapdoor_", "Trapdoor");

    [Fact]
    public void J8_UseOpensAndShutsTheLidAsItsZdoSaysAndAPlayerInTheSwingHoldsIt()
    {
        GameObject hatch = Build(_root, "tcc_trapdoor_wood");
        Use(FrontEdge(hatch));
        Assert.NotEqual(0, State(hatch));
        Assert.Equal(90f, Angle(hatch, "lid_hinge"), 0.01f);
        Use(FrontEdge(hatch));
        Assert.Equal(0, State(hatch));
        Assert.Equal(0f, Angle(hatch, "lid_hinge"), 0.01f);
        // The lid follows its ZDO, whoever writes it.
        hatch.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_state, 1);
        World.Step(60);
        Assert.Equal(90f, Angle(hatch, "lid_hinge"), 0.01f);
        hatch.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_state, 0);
        World.Step(60);

        // Standing on the shut lid, the player keeps it from swinging up into them until they step off.
        World.Player.transform.position = new Vector3(0.3f, G + 2.1f, 3f);
        World.Step(5);
        Use(FrontEdge(hatch));
        Assert.NotEqual(0, State(hatch));
        Assert.InRange(Angle(hatch, "lid_hinge"), 0f, 5f);
        World.Player.transform.position = new Vector3(0f, G + 2f, 0.6f);
        World.Step(60);
        Assert.Equal(90f, Angle(hatch, "lid_hinge"), 0.01f);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void J8_ALadderHangsInTheHatchAndClimbsThroughOnlyWhileItIsOpen(bool open)
    {
        GameObject hatch = Build(_root, "tcc_trapdoor_wood");
        var (valid, at) = HangLadder(hatch);
        Assert.True(valid);
        Assert.Equal(0f, Vector3.Distance(new Vector3(0f, G, 2.13f), at), 3);
        if (open) Use(FrontEdge(hatch));

        Vector3 end = ClimbFromBelow();

        // Open: up through the opening and off onto the floor in front. Shut: held under the lid, and told why.
        Assert.Equal(open, OnFloorInFront(end));
        Assert.Equal(!open, Told("The trapdoor is not open. Open it from the ladder, or climb down."));
    }
}
