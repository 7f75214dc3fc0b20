/*
 * Types cl_excavate lines into the console with the Iron Shovel equipped and aimed at the ground,
 * and captures what each line prints. The tests check the answers, that no terrain height changed
 * and that no errors were logged. A second start with excavation switched off checks that the
 * command is then unknown.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using StandIn;
using UnityEngine;

namespace RenroNor.ConcernedLadders.Tests.Jobs;

/// <summary>J15: cl_excavate typed into the game's console, with the Iron Shovel held and aimed at the ground.</summary>
public sealed class ConsoleTests : WorldTest
{


    /// <summary>What the console prints for one typed line (a frame runs after it, as in the example).</summary>
    static string Type(string line)
    {
        // Console output is redirected to a buffer for one command and one frame. The finally
        // block restores the previous writer even if the command throws.
        TextWriter was = System.Console.Out;
        var printed = new StringWriter();
        System.Console.SetOut(printed);
        try { Input.Command(line); World.Step(); }
        finally { System.Console.SetOut(was); }
        return printed.ToString().Trim();
    }

    /// <summary>
    /// Every height vertex of every tile, a grid of (width + 1) squared points read row by row,
    /// flattened into one array so that the heights before and after can be compared.
    /// </summary>
    static float[] Heights() => World.Tiles.SelectMany(tile => Enumerable.Range(0, (tile.m_width + 1) * (tile.m_width + 1))
        .Select(i => tile.GetHeight(i % (tile.m_width + 1), i / (tile.m_width + 1)))).ToArray();

    [Fact]
    public void J15_TypedLinesAnswerAndLeaveTheTerrain()
    {
        World.Build(_root);
        World.Load<Plugin>();
        Input.Equip(ObjectDB.instance.GetItemPrefab("tcc_iron_shovel").GetComponent<ItemDrop>().m_itemData.Clone());
        Input.Aim(new Vector3(-3f, World.Ground, 4f));
        World.Step(5);
        float[] before = Heights();

        string status = Type("cl_excavate");
        Assert.StartsWith("Excavation is enabled; probe ok; terrain ops registered; size 2x2x2 m; 0 dig(s) can be undone", status);
        // The reads count is stripped from both answers, so the bare command and the STATUS form
        // must otherwise match exactly.
        Assert.Equal(Regex.Replace(status, @"reads \d+", ""), Regex.Replace(Type("cl_excavate STATUS"), @"reads \d+", ""));
        Assert.StartsWith("2x2x2 m at (-4, 4)-(-2, 6): floor at 48.0 m (ground 50.0 m); lowers 9 point(s)", Type("cl_excavate plan"));
        Assert.StartsWith("The console cannot dig.", Type("cl_excavate dig"));
        Assert.Equal("Concerned Ladders excavation (experimental, read-only; dig with the Iron Shovel): plan | status", Type("cl_excavate nonsense"));
        Assert.Equal(before, Heights());
        Assert.Empty(Frames.Errors);

        // Excavation's Enabled switch is turned off between a quit and a rebuild, after which the
        // console no longer knows the command.
        World.Quit();
        SwitchOff("Excavation", "Enabled");
        World.Build(_root);
        World.Load<Plugin>();
        Assert.Equal("Unknown command: cl_excavate", Type("cl_excavate status"));
    }
}
