/*
 * Holds a fixed table of door pieces that get a trapdoor counterpart, each with its recipe,
 * health, material, swing time and sound effects. A census records a decision for every other
 * door-like prefab and why it gets no trapdoor. Lookups by donor name, trapdoor prefab or census
 * entry scan these lists with ordinal comparison and return null on no match. The census is built
 * from All during class initialisation, so every family donor appears as a Family entry ahead of
 * the excluded prefabs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenroNor.ConcernedLadders.Domain.Doors
{
    /// <summary>
    /// Records how one prefab is classified and, for anything other than a family donor, why it is
    /// excluded.
    /// </summary>
    internal sealed class DoorDonorDecision
    {
        internal DoorDonorDecision(string donor, DoorDonorClass kind, string reason) { Donor = donor; Kind = kind; Reason = reason; }
        internal string Donor { get; }
        internal DoorDonorClass Kind { get; }
        internal string Reason { get; }
    }

    /// <summary>
    /// One donor door of the pinned Valheim 1.0.21 surface and the trapdoor family built from it.
    /// </summary>
    internal sealed class DoorFamily
    {
        /// <summary>
        /// Stores every argument as given; the costs array is kept by reference and exposed
        /// read-only.
        /// </summary>
        internal DoorFamily(string donor, string donorToken, string donorEnglish, string family, string englishTrapdoor,
            string station, DoorCost[] costs, float health, DonorMaterial material, bool burnable, float swingSeconds,
            string openEffect, string closeEffect)
        {
            Donor = donor;
            DonorToken = donorToken;
            DonorEnglish = donorEnglish;
            Family = family;
            EnglishTrapdoor = englishTrapdoor;
            Station = station;
            Costs = costs;
            Health = health;
            Material = material;
            Burnable = burnable;
            SwingSeconds = swingSeconds;
            OpenEffect = openEffect;
            CloseEffect = closeEffect;
        }

        internal string Donor { get; }
        internal string DonorToken { get; }
        internal string DonorEnglish { get; }
        internal string Family { get; }
        internal string EnglishTrapdoor { get; }
        internal string Station { get; }
        internal IReadOnlyList<DoorCost> Costs { get; }
        internal float Health { get; }
        internal DonorMaterial Material { get; }
        internal bool Burnable { get; }
        internal float SwingSeconds { get; }
        internal string OpenEffect { get; }
        internal string CloseEffect { get; }

        /// <summary>
        /// Both names derive from Family, and the prefab form equals TrapdoorPrefix + Family, which
        /// ByTrapdoorPrefab relies on. The wood family gives "tcc_trapdoor_wood".
        /// </summary>
        internal string TrapdoorPrefab => "tcc_trapdoor_" + Family;
        internal string TrapdoorToken => "cl_trapdoor_" + Family;
    }

    internal static class DoorFamilies
    {
        internal const string GameVersion = "1.0.21";
        internal const string TrapdoorPrefix = "tcc_trapdoor_";
        private const string Workbench = "piece_workbench";
        private const string Forge = "forge";
        private const string BlackForge = "blackforge";
        /// <summary>
        /// In the table, light is used for the three wood entries and the iron gate, medium for
        /// darkwood, timberwood, hexagonal and ashwood, and heavy only for flametal.
        /// </summary>
        internal const float LightSwing = 0.5f;
        internal const float MediumSwing = 1f;
        internal const float HeavySwing = 2f;

        /// <summary>
        /// Nine families in a fixed order. A duplicate donor or Family would leave the later entry
        /// unreachable, because the lookups return the first match.
        /// </summary>
        internal static readonly IReadOnlyList<DoorFamily> All = new[]
        {
            new DoorFamily("wood_door", "$piece_wooddoor", "Wood Door", "wood", "Wood Trapdoor",
                Workbench, new[] { new DoorCost("Wood", 4) }, 400f, DonorMaterial.Wood, true, LightSwing,
                "sfx_door_open", "sfx_door_close"),
            new DoorFamily("wood_gate", "$piece_woodgate", "Wood Gate", "wood_gate", "Wood Gate Trapdoor",
                Workbench, new[] { new DoorCost("Wood", 12) }, 400f, DonorMaterial.Wood, true, LightSwing,
                "sfx_door_open", "sfx_door_close"),
            new DoorFamily("wood_fence_gate", "$piece_woodfencegate", "Roundpole Gate", "roundpole", "Roundpole Trapdoor",
                Workbench, new[] { new DoorCost("Wood", 4) }, 400f, DonorMaterial.Wood, true, LightSwing,
                "sfx_door_open", "sfx_door_close"),
            new DoorFamily("iron_grate", "$piece_irongate", "Iron Gate", "iron_gate", "Iron Gate Trapdoor",
                Forge, new[] { new DoorCost("Iron", 4) }, 2000f, DonorMaterial.Iron, false, LightSwing,
                "sfx_metalgate_open", "sfx_metalgate_close"),
            new DoorFamily("darkwood_gate", "$piece_darkwoodgate", "Darkwood Gate", "darkwood", "Darkwood Trapdoor",
                Forge, new[] { new DoorCost("Wood", 16), new DoorCost("Iron", 4), new DoorCost("Tar", 2) }, 1000f,
                DonorMaterial.HardWood, true, MediumSwing, "sfx_darkwood_door_open", "sfx_darkwood_door_close"),
            new DoorFamily("stave_gate", "$piece_stavegate", "Timberwood Gate", "timberwood", "Timberwood Trapdoor",
                Forge, new[] { new DoorCost("Frostwood", 24), new DoorCost("Gold", 4) }, 1000f,
                DonorMaterial.HardWood, true, MediumSwing, "sfx_darkwood_door_open", "sfx_darkwood_door_close"),
            new DoorFamily("piece_hexagonal_door", "$piece_hexagonalgate", "Hexagonal Gate", "hexagonal",
                "Hexagonal Trapdoor", BlackForge, new[] { new DoorCost("YggdrasilWood", 8), new DoorCost("Copper", 8) },
                1500f, DonorMaterial.HardWood, true, MediumSwing, "sfx_darkwood_door_open", "sfx_darkwood_door_close"),
            new DoorFamily("ashwood_door", "$piece_ashwood_door", "Ashwood Door", "ashwood", "Ashwood Trapdoor",
                Workbench, new[] { new DoorCost("FlametalNew", 1), new DoorCost("Blackwood", 5) }, 1000f,
                DonorMaterial.Wood, true, MediumSwing, "sfx_darkwood_door_open", "sfx_darkwood_door_close"),
            new DoorFamily("flametal_gate", "$piece_flametalgate", "Flametal Gate", "flametal", "Flametal Trapdoor",
                BlackForge, new[] { new DoorCost("FlametalNew", 16) }, 3000f, DonorMaterial.Iron, false, HeavySwing,
                "sfx_flametalgate_door_open", "sfx_flametalgate_door_close"),
        };

        /// <summary>
        /// Exact, case-sensitive match; returns null when no family uses the donor, so callers must
        /// check the result.
        /// </summary>
        internal static DoorFamily ByDonor(string donor) =>
            All.FirstOrDefault(f => string.Equals(f.Donor, donor, StringComparison.Ordinal));

        /// <summary>
        /// Matches the full derived name, so "tcc_trapdoor_iron_gate" finds the Iron Gate family;
        /// any other string gives null.
        /// </summary>
        internal static DoorFamily ByTrapdoorPrefab(string prefab) =>
            All.FirstOrDefault(f => string.Equals(f.TrapdoorPrefab, prefab, StringComparison.Ordinal));

        /// <summary>
        /// Returns null for a prefab the census does not list, which is distinct from a listed but
        /// excluded prefab.
        /// </summary>
        internal static DoorDonorDecision Classify(string donor) =>
            Census.FirstOrDefault(d => string.Equals(d.Donor, donor, StringComparison.Ordinal));

        /// <summary>
        /// Adds one Family entry with an empty reason per element of All, then the excluded prefabs
        /// grouped by class: special semantics, window covering, no door state, and not buildable.
        /// </summary>
        private static IReadOnlyList<DoorDonorDecision> BuildCensus()
        {
            var list = new List<DoorDonorDecision>();
            foreach (DoorFamily family in All) list.Add(new DoorDonorDecision(family.Donor, DoorDonorClass.Family, string.Empty));
            list.Add(new DoorDonorDecision("piece_drawbridge", DoorDonorClass.SpecialSemantics,
                "Timberwood Drawbridge: a 4 m x 8 m hoisted bridge (drawbridge2_animator, 1.5/2.2 s) whose open state enables a crush area (DrawBridgeAOE) and rope/weight presentation; its Frostwood material is carried by the Timberwood family."));
            list.Add(new DoorDonorDecision("piece_drawbridge_log", DoorDonorClass.SpecialSemantics,
                "Rustic Drawbridge: the same hoisted-bridge semantics and crush area as piece_drawbridge; its round-log material is carried by the Roundpole family."));
            list.Add(new DoorDonorDecision("wood_window", DoorDonorClass.WindowCovering,
                "Wood Shutter: a 1 m window shutter (window_animator), not a passage; its wood material is carried by the Wood family."));
            // Prefabs in a group share one reason string but each gets its own entry, so Classify
            // finds any of them.
            foreach (string prefab in new[] { "Piece_grausten_window_2x2", "Piece_grausten_window_4x2" })
                list.Add(new DoorDonorDecision(prefab, DoorDonorClass.NoDoorState,
                    "A fixed grausten window in the hammer's Doors usage tag with no Door component: it does not open."));
            list.Add(new DoorDonorDecision("crystal_wall_1x1", DoorDonorClass.NoDoorState,
                "A fixed crystal wall in the hammer's Doors usage tag with no Door component: it does not open."));
            foreach (string prefab in new[] { "piece_cloth_hanging_door", "piece_cloth_hanging_door_blue", "piece_cloth_hanging_door_blue2" })
                list.Add(new DoorDonorDecision(prefab, DoorDonorClass.NoDoorState,
                    "A hanging cloth curtain, named like a door but in neither the Doors usage tag nor carrying a Door component: no open/closed state, and cloth cannot carry a walking player."));
            list.Add(new DoorDonorDecision("piece_dvergr_wood_door", DoorDonorClass.NotBuildable,
                "Has a Piece recipe (8 YggdrasilWood, 8 Copper, black forge) but is not in the 1.0.21 hammer piece table."));
            foreach (string prefab in new[] { "dvergrtown_secretdoor", "dvergrtown_slidingdoor", "Morkborg_gate",
                "dungeon_sunkencrypt_irongate", "dungeon_forestcrypt_door", "MountainKit_wood_gate", "dungeon_queen_door",
                "Morkhalla_Drawbridge", "Morkhalla_jotun_gate", "sunken_crypt_gate" })
                list.Add(new DoorDonorDecision(prefab, DoorDonorClass.NotBuildable,
                    "A location or dungeon door, not in the hammer piece table."));
            return list;
        }

        /// <summary>
        /// Must stay declared after All: static initialisers run in textual order, and BuildCensus
        /// iterates All, which would still be null if this came first.
        /// </summary>
        internal static readonly IReadOnlyList<DoorDonorDecision> Census = BuildCensus();

        /// <summary>
        /// Lists the same nine donors as All, with stave_gate placed last instead of sixth.
        /// </summary>
        internal static readonly IReadOnlyList<string> JotunnCandidates = new[]
        {
            "wood_door", "wood_gate", "wood_fence_gate", "iron_grate", "darkwood_gate", "piece_hexagonal_door",
            "ashwood_door", "flametal_gate", "stave_gate",
        };
    }
}
