/*
 * Defines the iron shovel item: its prefab and donor names, localisation tokens, forge recipe (10
 * iron and 4 wood at station level 1) and input hints. CanPay checks whether a dig may be charged,
 * DurabilityAfter works out the wear, and Description builds the item text from the dig limits and
 * sizes.
 */
using System;

namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    internal static class IronShovel
    {
        internal const string PrefabName = "tcc_iron_shovel";
        internal const string DonorPrefab = "PickaxeIron";
        internal const string NameToken = "$cl_item_iron_shovel";
        internal const string DescriptionToken = "$cl_item_iron_shovel_description";
        internal const string Station = "forge";
        internal const int StationLevel = 1;
        internal const string IronItem = "Iron";
        internal const int IronAmount = 10;
        internal const string WoodItem = "Wood";
        internal const int WoodAmount = 4;

        internal const string DigHintToken = "$cl_hint_shovel_dig";
        internal const string SizeHintToken = "$cl_hint_shovel_size";
        internal const string DigHintText = "Dig";
        internal const string SizeHintText = "Fill in (press twice)";

        /// <summary>
        /// The comparison is exact and ordinal against the token, including its leading "$", so a
        /// translated display name never matches.
        /// </summary>
        internal static bool IsShovelName(string sharedName)
        {
            return string.Equals(sharedName, NameToken, StringComparison.Ordinal);
        }

        /// <summary>
        /// The checks run in a fixed order: shovel, readiness, durability, then stamina. The first
        /// one that fails is returned, so a worn shovel is reported before tiredness. Stamina
        /// arrives already decided by the caller.
        /// </summary>
        internal static ExcavationCommitRefusal CanPay(bool shovelEquipped, bool ready, bool usesDurability, float durability, float durabilityCost, bool haveStamina)
        {
            if (!shovelEquipped)
            {
                return ExcavationCommitRefusal.NoShovel;
            }

            if (!ready)
            {
                return ExcavationCommitRefusal.NotReady;
            }

            // The negated comparisons make a NaN durability fail. A shovel at 0 is refused even
            // when the cost is 0, and durability 5 against a cost of 6 is refused too.
            if (usesDurability && (!LadderRules.Finite(durabilityCost) || !(durability >= durabilityCost) || !(durability > 0f)))
            {
                return ExcavationCommitRefusal.ShovelWorn;
            }

            if (!haveStamina)
            {
                return ExcavationCommitRefusal.NotEnoughStamina;
            }

            return ExcavationCommitRefusal.None;
        }

        /// <summary>
        /// Non-finite inputs give 0. A negative cost counts as 0 and the result never drops below
        /// 0: 5 and 6 give 0, while 10 and -1 give 10.
        /// </summary>
        internal static float DurabilityAfter(float durability, float durabilityCost)
        {
            if (!LadderRules.Finite(durability) || !LadderRules.Finite(durabilityCost))
            {
                return 0f;
            }

            return Math.Max(0f, durability - Math.Max(0f, durabilityCost));
        }

        internal static string Description()
        {
            // The depth limit and size list come from code, but the stamina figures of 10 and 60
            // are literals here and do not follow any cost formula.
            return "Digs a level-floored basement hole in ground you can see, within "
                + F0(ExcavationPlanner.MaximumDigBelowBase)
                + " m. Scroll to choose its size (" + SizeList()
                + " m), and attack to dig it. A hole lines up with the last holes you dug beside it, so rows stay straight. Ground objects in the way - stones, branches, bushes, rocks, stumps - are picked or cleared. Press secondary attack twice to fill your last hole back in. Costs "
                + F0(10f)
                + " stamina plus a little per cubic metre (at most " + F0(60f) + "), and durability by the ground removed, charged once when a dig goes ahead. Filling a hole back in is free. Never removes anything built.";
        }

        private static string SizeList()
        {
            // Size names are joined in DigSizes.All order, separated by commas.
            return string.Join(", ", Array.ConvertAll(DigSizes.All, delegate (DigSize size) {
                return size.Name;
            }));
        }

        private static string F0(float value)
        {
            return value.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
