/*
 * Loads the plugin in its own config folder while capturing log lines, then checks the install
 * messages, the absence of failure words, the single loaded line, every boolean key written as
 * true, one Update per frame, and that quitting removes the plugin's patches. The theory starts
 * once, sets one section's Enabled false, starts again, and checks that the feature's prefabs are
 * gone while the three base ladders stay.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using StandIn;

namespace RenroNor.ConcernedLadders.Tests.Jobs;

/// <summary>J1 and J16: the plugin started through World as the example starts it, in a config folder of its own.</summary>
public sealed class StartTests : WorldTest
{
    /// <summary>
    /// Each key must appear under its own section heading with Boolean type and default true.
    /// </summary>
    static readonly (string Section, string Key)[] Keys =
    {
        ("General", "ClimbingEnabled"), ("LadderFamilies", "Enabled"), ("Trapdoors", "Enabled"), ("CellarDoors", "Enabled"),
        ("Railings", "Enabled"), ("Excavation", "Enabled"), ("Excavation", "EarthFill"),
    };
    /// <summary>
    /// Static because the postfix Harmony calls is a static method; it is reset before counting.
    /// </summary>
    static int _updates;



    /// <summary>Builds the world, loads the plugin and returns its log lines.</summary>
    List<string> Start()
    {
        var log = new List<string>();
        // The handler is attached before loading and removed in finally, so a failed load does not
        // leave it catching later tests' lines.
        ManualLogSource.LineWritten += log.Add;
        try
        {
            World.Build(_root);
            World.Load<Plugin>();
        }
        finally { ManualLogSource.LineWritten -= log.Add; }
        return log;
    }

    /// <summary>
    /// A patch counts as the plugin's when an owner id begins with PluginGuid; a null patch info
    /// compares unequal to true and counts as not owned.
    /// </summary>
    static bool PluginPatches() => Harmony.GetAllPatchedMethods()
        .Any(method => Harmony.GetPatchInfo(method)?.Owners.Any(owner => owner.StartsWith(Plugin.PluginGuid)) == true);

    static void CountUpdate() => _updates++;

    [Fact]
    public void J1_LoadWritesEveryKeyRunsEachFrameAndUnloadLeavesNoPatch()
    {
        List<string> log = Start();

        foreach (string install in new[] { "prefab tcc_ladder_log.", "trapdoors: 9 of 9 registered.", "cellar doors: 9 of 9 registered.",
                     "railings: 40 of 40 registered.", "prefab tcc_earth_fill", "Registered tcc_iron_shovel", "terrain operations registered" })
            Assert.Contains(log, line => line.Contains(install));
        Assert.DoesNotContain(log, line => line.Contains("unavailable") || line.Contains("NOT "));
        // Single also fails if more than one line ends in " loaded.".
        Assert.Equal("[Info   :Concerned Builder] Concerned Builder 1.1.0 loaded.", log.Single(line => line.EndsWith(" loaded.")));
        string config = File.ReadAllText(ConfigFile);
        foreach (var (section, key) in Keys)
            Assert.Matches(@"\[" + section + @"\][^\[]*\n## [^\n]+\n# Setting type: Boolean\n# Default value: true\n" + key + " = true\n", config);

        // A separate Harmony id counts Update calls and is unpatched before the assert, so the
        // plugin's own patches are left alone.
        var counter = new Harmony("tests.start.update");
        counter.Patch(AccessTools.Method(typeof(Plugin), "Update"), postfix: new HarmonyMethod(typeof(StartTests), nameof(CountUpdate)));
        _updates = 0;
        World.Step(5);
        counter.UnpatchAll(counter.Id);
        // Five stepped frames must give exactly five Update calls.
        Assert.Equal(5, _updates);

        Assert.True(PluginPatches());
        World.Quit();
        // After quitting, no patched method may still list a plugin owner.
        Assert.False(PluginPatches());
    }

    [Theory]
    [InlineData("Trapdoors", "tcc_trapdoor_")]
    [InlineData("CellarDoors", "tcc_cellardoor_")]
    [InlineData("Railings", "tcc_railing_")]
    [InlineData("Excavation", "tcc_iron_shovel")]
    public void J16_FeatureSetFalseIsAbsentAtNextStartAndLaddersStay(string section, string prefix)
    {
        Start();
        // Presence is confirmed first, so absence after the restart comes from the config change.
        Assert.Contains(World.Scene.m_prefabs, prefab => prefab.name.StartsWith(prefix));
        World.Quit();
        SwitchOff(section, "Enabled");

        List<string> log = Start();

        Assert.DoesNotContain(World.Scene.m_prefabs, prefab => prefab.name.StartsWith(prefix));
        // For Excavation the prefix is the whole item name, so this lookup tests the shovel item
        // itself.
        Assert.Null(ObjectDB.instance.GetItemPrefab(prefix));
        // The excavate command must stay registered unless the Excavation section is the one
        // switched off.
        Assert.Equal(section != "Excavation", CommandManager.Instance.GetCommand("cl_excavate") != null);
        foreach (string ladder in new[] { "tcc_ladder_wood", "tcc_ladder_copper", "tcc_ladder_iron" })
            Assert.Contains(World.Hammer.m_pieces, piece => piece.name == ladder);
        Assert.Contains(log, line => line.EndsWith(" loaded."));
    }
}
