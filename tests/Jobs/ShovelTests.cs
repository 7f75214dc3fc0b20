using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine;

namespace RenroNor.ConcernedLadders.Tests.Jobs;

/// <summary>The plugin started with the Iron Shovel in hand, and the player's moves; shared by the shovel and earth-fill tests.</summary>
internal static class ShovelWorld
{
    /// <summary>Builds the world, loads the plugin and puts a fresh Iron Shovel in the player's hand.</summary>
    public static void Start(string root)
    {
        World.Build(root);
        World.Load<Plugin>();
        Input.Equip(ObjectDB.instance.GetItemPrefab("tcc_iron_shovel").GetComponent<ItemDrop>().m_itemData.Clone());
    }

    /// <summary>Looks at the ground just past vertex (x, z) long enough for the preview to settle.</summary>
    public static void AimAt(int x, int z)
    {
        Input.Aim(new Vector3(x + 0.2f, World.Ground, z + 0.2f));
        World.Step(20);
    }

    /// <summary>Turns the wheel one step per turn, a frame apart.</summary>
    public static void Wheel(int steps)
    {
        for (int i = 0; i < Math.Abs(steps); i++)
        {
            Input.Scroll(Math.Sign(steps));
            World.Step(2);
        }
    }

    /// <summary>Presses a button and gives the terrain time to change and be checked.</summary>
    public static void Press(string button)
    {
        Input.Press(button);
        World.Step(20);
    }

    /// <summary>The terrain's height at vertex (x, z).</summary>
    public static float Height(int x, int z)
    {
        Heightmap.FindHeightmap(new Vector3(x, 0f, z)).GetWorldHeight(new Vector3(x, 0f, z), out float height);
        return height;
    }

    /// <summary>Asserts the heights of the vertices from (x0, z0) to (x1, z1).</summary>
    public static void AssertHeights(float expected, int x0, int z0, int x1, int z1)
    {
        for (int z = z0; z <= z1; z++)
            for (int x = x0; x <= x1; x++)
                Assert.True(Math.Abs(Height(x, z) - expected) < 0.01f, $"({x}, {z}) is at {Height(x, z)}, not {expected}");
    }

    public static string LastMessage => Screen.Messages.Count == 0 ? null : Screen.Messages[^1].Text;
}

/// <summary>J11 to J13: the Iron Shovel crafted, digging the hole the preview shows, and filling it back.</summary>
public sealed class ShovelTests : WorldTest
{
    [Fact]
    public void J11_ShovelIsCraftedAtTheForgeWithItsModelAndIconAndNoPickaxeAttack()
    {
        ShovelWorld.Start(_root);

        GameObject prefab = ObjectDB.instance.GetItemPrefab("tcc_iron_shovel");
        Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item != null && r.m_item.gameObject == prefab);
        Assert.True(recipe.m_enabled);
        Assert.Equal("forge", recipe.m_craftingStation.name);
        Assert.Equal(new[] { ("Iron", 10), ("Wood", 4) }, recipe.m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
        ItemDrop.ItemData shovel = prefab.GetComponent<ItemDrop>().m_itemData;
        Assert.Equal("Iron Shovel", Localization.instance.Localize(shovel.m_shared.m_name));
        Assert.True(prefab.transform.Find("attach/shovel").GetComponent<MeshFilter>().sharedMesh.vertices.Length > 0);
        Assert.Equal("tcc_iron_shovel", shovel.GetIcon().name);
        Assert.False(shovel.HavePrimaryAttack() || shovel.HaveSecondaryAttack());
        Assert.Null(shovel.m_shared.m_spawnOnHitTerrain);
    }

    [Fact]
    public void J12_WheelChoosesTheSizeThePreviewAndPanelShowAndAttackDigsItInLine()
    {
        ShovelWorld.Start(_root);
        ShovelWorld.AimAt(3, 3);
        float camera = Vector3.Distance(GameCamera.instance.transform.position, World.Player.GetEyePoint());

        var titles = new List<string>();
        for (int i = 0; i < 6; i++)
        {
            ShovelWorld.Wheel(1);
            titles.Add(Hud.instance.m_buildSelection.text);
        }
        Assert.Equal(new[] { "Hole 4x4x1", "Hole 4x4x2", "Hole 4x4x4", "Hole 1x1x1", "Hole 2x2x1", "Hole 2x2x2" }, titles);
        Assert.Equal(camera, Vector3.Distance(GameCamera.instance.transform.position, World.Player.GetEyePoint()), 3);

        // A 1 m pit at vertex 3: outlined from the ground (lifted 0.05) to its floor a metre down.
        ShovelWorld.Wheel(-2);
        ShovelWorld.AimAt(3, 3);
        Assert.Equal("Hole 1x1x1", Hud.instance.m_buildSelection.text);
        Assert.True(Hud.instance.m_buildHud.activeSelf);
        Vector3[] outline = Screen.Lines.SelectMany(line => line).ToArray();
        Assert.Equal((3f, 4f, 3f, 4f), (outline.Min(p => p.x), outline.Max(p => p.x), outline.Min(p => p.z), outline.Max(p => p.z)));
        Assert.Equal(49.05f, outline.Min(p => p.y), 2);
        Assert.Equal(50.05f, outline.Max(p => p.y), 2);

        ShovelWorld.Press("Attack");
        ShovelWorld.AssertHeights(49f, 3, 3, 4, 4);
        ShovelWorld.AssertHeights(50f, 2, 2, 2, 5);
        Assert.Equal(100f - (10f + 0.3f * 4f), World.Player.GetStamina(), 2);
        Assert.Equal("Dug 1x1x1 m.", ShovelWorld.LastMessage);

        // A 2 m cube beside it takes the pit's grid: 5 to 7, where the world's grid would give 4 to 6.
        ShovelWorld.Wheel(2);
        ShovelWorld.AimAt(5, 3);
        ShovelWorld.Press("Attack");
        ShovelWorld.AssertHeights(48f, 5, 3, 7, 5);
        ShovelWorld.AssertHeights(49f, 4, 3, 4, 4);
        Assert.Equal("Dug 2x2x2 m.", ShovelWorld.LastMessage);
    }

    [Theory]
    [InlineData("stamina", "Too tired: rest first.")]
    [InlineData("ward", "A ward protects this ground.")]
    public void J12_RefusedDigIsToldAndDigsNothing(string cause, string told)
    {
        ShovelWorld.Start(_root);
        if (cause == "stamina") World.Player.UseStamina(95f);
        else new GameObject("guard_stone").AddComponent<PrivateArea>().transform.position = new Vector3(-10f, World.Ground, -10f);
        float stamina = World.Player.GetStamina();
        ShovelWorld.AimAt(3, 3);

        ShovelWorld.Press("Attack");

        Assert.Equal(told, ShovelWorld.LastMessage);
        ShovelWorld.AssertHeights(50f, 1, 1, 5, 5);
        Assert.True(World.Player.GetStamina() >= stamina);
    }

    [Fact]
    public void J13_SecondaryAttackTwiceFillsTheLastHoleBack()
    {
        ShovelWorld.Start(_root);
        ShovelWorld.AimAt(3, 3);
        ShovelWorld.Press("Attack");
        ShovelWorld.AssertHeights(48f, 2, 2, 4, 4);

        ShovelWorld.Press("SecondaryAttack");
        Assert.Equal("Press again to fill the last hole back in.", ShovelWorld.LastMessage);
        ShovelWorld.AssertHeights(48f, 2, 2, 4, 4);
        ShovelWorld.Press("SecondaryAttack");

        ShovelWorld.AssertHeights(50f, 1, 1, 5, 5);
        Assert.Equal("Filled the last hole back in.", ShovelWorld.LastMessage);
    }
}
