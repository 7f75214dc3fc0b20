using System;
using System.Collections.Generic;
using RenroNor.ConcernedLadders.Domain.Doors;
using RenroNor.ConcernedLadders.Domain.Railings;

namespace RenroNor.ConcernedLadders.Domain.Families
{
    /// <summary>
    /// A built family's donor, material, texture region, tint, railing style, health, crafting station and
    /// cost lines. A null <see cref="Station"/> or <see cref="Health"/> leaves the donor's own.
    /// </summary>
    internal sealed class BuildFamilyInfo
    {
        internal BuildFamilyInfo(BuildFamily family, string donor, string materialPrefab, string material, UvRegion region, (float Red, float Green, float Blue) tint, RailingStyle style, float? health, string station, RailingCostLine[] costs)
        {
            Family = family;
            Donor = donor;
            MaterialPrefab = materialPrefab;
            Material = material;
            Region = region;
            Tint = tint;
            Style = style;
            Health = health;
            Station = station;
            Costs = costs;
        }

        internal BuildFamily Family { get; }
        internal string Name { get { return Family.ToString(); } }
        /// <summary>
        /// The invariant culture keeps Word the same whatever the system locale.
        /// </summary>
        internal string Word { get { return Family.ToString().ToLower(System.Globalization.CultureInfo.InvariantCulture); } }
        internal string Donor { get; }
        internal string MaterialPrefab { get; }
        internal string Material { get; }
        internal UvRegion Region { get; }
        internal (float Red, float Green, float Blue) Tint { get; }
        internal RailingStyle Style { get; }

        /// <summary>Null means the donor's own health.</summary>
        internal float? Health { get; }
        internal string Station { get; }
        internal IReadOnlyList<RailingCostLine> Costs { get; }
        /// <summary>
        /// Only Health decides this; Station is not consulted.
        /// </summary>
        internal bool FollowsDonor { get { return Health == null; } }
    }

    internal readonly struct RailingCostLine
    {
        internal RailingCostLine(string item, int amount)
        {
            Item = item;
            Amount = amount;
        }

        internal string Item { get; }
        internal int Amount { get; }
    }

    /// <summary>
    /// One row per family: the donor, the material, the region, the tint, the style, the health, the station
    /// and the cost lines, kept in one list so that they cannot disagree.
    /// </summary>
    internal static class BuildFamilies
    {
        /// <summary>
        /// Linear search; a family with no row throws.
        /// </summary>
        internal static BuildFamilyInfo Of(BuildFamily family)
        {
            foreach (BuildFamilyInfo information in All)
            {
                if (information.Family == family) return information;
            }

            throw new ArgumentOutOfRangeException("family");
        }

        /// <summary>
        /// Row order sets piece order in RailingFamilies.All. Costs is null in every row. A null
        /// Health or Station takes the donor's own.
        /// </summary>
        internal static readonly IReadOnlyList<BuildFamilyInfo> All = new[]
        {
            new BuildFamilyInfo(BuildFamily.Wood, "woodwall", "woodwall", "woodwall", UvRegion.Tiling, (1f, 1f, 1f), RailingStyle.Plain, 200f, "piece_workbench", null),
            new BuildFamilyInfo(BuildFamily.Copper, "woodiron_pole", "Copper", "copper", UvRegion.Tiling, (1f, 0.84f, 0.7f), RailingStyle.Decorated, 400f, "forge", null),
            new BuildFamilyInfo(BuildFamily.Iron, "woodiron_pole", "woodiron_pole", "Ironbeam_mat", UvRegion.Rect(0.8348f, 0.0552f, 0.9095f, 0.4913f), (0.8f, 0.84f, 0.9f), RailingStyle.Detailed, 800f, "forge", null),
            new BuildFamilyInfo(BuildFamily.Darkwood, "darkwood_pole", "darkwood_pole", "DarkWood_mat", UvRegion.Rect(0.6312f, 0.2212f, 0.7565f, 0.5655f), (1f, 1f, 1f), RailingStyle.Plain, null, null, null),
            new BuildFamilyInfo(BuildFamily.Ashwood, "ashwood_pole_2m", "ashwood_pole_2m", "AshWood_mat", UvRegion.Rect(0.4772f, 0.0435f, 0.9451f, 0.9795f), (1f, 1f, 1f), RailingStyle.Plain, null, null, null),
            new BuildFamilyInfo(BuildFamily.Flametal, "Piece_flametal_beam", "Piece_flametal_beam", "flametalbeam_mat", UvRegion.Rect(0.4119f, 0.4155f, 0.49f, 0.8291f), (1f, 1f, 1f), RailingStyle.Detailed, null, null, null),
            new BuildFamilyInfo(BuildFamily.Dvergr, "piece_dvergr_pole", "piece_dvergr_pole", "DvergrTownPieces_Mat", UvRegion.Rect(0.0250f, 0.0978f, 0.4593f, 0.8087f), (1f, 1f, 1f), RailingStyle.Plain, null, null, null),
            new BuildFamilyInfo(BuildFamily.Log, "wood_pole_log", "wood_pole_log", "logwall", UvRegion.Rect(0.0701f, 0.0109f, 0.4945f, 0.9266f), (1f, 1f, 1f), RailingStyle.Plain, null, null, null),
        };
    }
}

namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    /// <summary>
    /// What removing rock costs, from the volume removed: a base stamina plus a share per cubic metre, capped,
    /// and tool wear in proportion to the volume.
    /// </summary>
    internal static class DigCost
    {
        internal const float BaseStamina = 10f;
        internal const float StaminaPerCubicMetre = 0.3f;
        internal const float MaximumStamina = 60f;
        /// <summary>
        /// 10 × 1.6 / 100 = 0.16 durability per cubic metre.
        /// </summary>
        internal const float DurabilityPerCubicMetre = BaseStamina * 1.6f / 100f;

        /// <summary>The stamina a dig of this volume costs, at most <see cref="MaximumStamina"/>; NaN for no volume.</summary>
        internal static float Stamina(float volume)
        {
            // Zero, negative, NaN or infinite volume gives NaN. 50 m³ costs 10 + 15 = 25. Any dig
            // costs at least 10, and the cap of 60 is reached at about 166.7 m³.
            return LadderRules.Finite(volume) && volume > 0f ? Math.Min(MaximumStamina, BaseStamina + StaminaPerCubicMetre * volume) : float.NaN;
        }

        /// <summary>The durability a dig of this volume takes from the tool; NaN for no volume.</summary>
        internal static float Durability(float volume)
        {
            // 2 m³ takes 0.32.
            return LadderRules.Finite(volume) && volume > 0f ? DurabilityPerCubicMetre * volume : float.NaN;
        }

        /// <summary>The stamina a dig costs, scaled by a rate; NaN for a negative or non-finite rate.</summary>
        internal static float StaminaNeeded(float volume, float staminaRate)
        {
            // A bad volume still gives NaN through Stamina. A rate of 0 gives 0 for a valid
            // volume; 50 m³ at rate 1.5 costs 37.5.
            return LadderRules.Finite(staminaRate) && staminaRate >= 0f ? Stamina(volume) * staminaRate : float.NaN;
        }

        internal static float DurabilityCost(float volume, float durabilityRate)
        {
            // The same checks as StaminaNeeded, applied to Durability.
            return LadderRules.Finite(durabilityRate) && durabilityRate >= 0f ? Durability(volume) * durabilityRate : float.NaN;
        }
    }
}
