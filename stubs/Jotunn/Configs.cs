// Stands in for Jotunn's declarative configs: what a mod asks for (names, costs, stations,
// skills, key hints); the entities apply them to cloned prefabs.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Configs
{
    /// <summary>One cost line, resolved against the game's item prefabs when applied.</summary>
    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        /// <summary>The game's requirements; a line naming no known item is dropped with a warning.</summary>
        internal static Piece.Requirement[] Resolve(RequirementConfig[] lines, string owner)
        {
            var resolved = new List<Piece.Requirement>();
            foreach (RequirementConfig line in lines ?? new RequirementConfig[0])
            {
                if (line == null) continue;
                ItemDrop item = PrefabManager.Instance.GetPrefab(line.Item)?.GetComponent<ItemDrop>();
                if (item == null)
                    JotunnLog.Warning("Requirement item " + line.Item + " of " + owner + " not found; the line is dropped.");
                else
                    resolved.Add(new Piece.Requirement { m_resItem = item, m_amount = line.Amount, m_amountPerLevel = line.AmountPerLevel, m_recover = line.Recover });
            }
            return resolved.ToArray();
        }

        /// <summary>A crafting station by prefab name; null for none or an unknown one.</summary>
        internal static CraftingStation Station(string name, string owner)
        {
            if (string.IsNullOrEmpty(name)) return null;
            CraftingStation station = PrefabManager.Instance.GetPrefab(name)?.GetComponent<CraftingStation>();
            if (station == null) JotunnLog.Warning("Crafting station " + name + " of " + owner + " not found.");
            return station;
        }
    }

    /// <summary>What a custom piece is called, where it is built and what it costs.</summary>
    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        /// <summary>Free-form usage tags; kept with the piece.</summary>
        public string[] Usage { get; set; }
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        internal void Apply(GameObject prefab)
        {
            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null) return;
            if (Name != null) piece.m_name = Name;
            if (Description != null) piece.m_description = Description;
            piece.m_resources = RequirementConfig.Resolve(Requirements, prefab.name);
            piece.m_craftingStation = RequirementConfig.Station(CraftingStation, prefab.name);
        }
    }

    /// <summary>What a custom item is called and how its recipe is made.</summary>
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public string RepairStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public bool Enabled { get; set; } = true;
        public int Amount { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        internal void Apply(ItemDrop item)
        {
            ItemDrop.ItemData.SharedData shared = item?.m_itemData?.m_shared;
            if (shared == null) return;
            if (Name != null) shared.m_name = Name;
            if (Description != null) shared.m_description = Description;
        }

        /// <summary>The recipe that crafts the item, or null when nothing is asked for.</summary>
        internal Recipe MakeRecipe(ItemDrop item)
        {
            if (Requirements == null || !Requirements.Any(line => line != null)) return null;
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item.name;
            recipe.m_item = item;
            recipe.m_amount = Amount;
            recipe.m_enabled = Enabled;
            recipe.m_craftingStation = RequirementConfig.Station(CraftingStation, item.name);
            recipe.m_repairStation = RequirementConfig.Station(RepairStation, item.name);
            recipe.m_minStationLevel = MinStationLevel;
            recipe.m_resources = RequirementConfig.Resolve(Requirements, item.name);
            return recipe;
        }
    }

    /// <summary>A custom skill; the identifier fixes its skill type across starts.</summary>
    public class SkillConfig
    {
        public string Identifier { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Sprite Icon { get; set; }
        public float IncreaseStep { get; set; } = 1f;
    }

    /// <summary>The key hints shown while an item is equipped.</summary>
    public class KeyHintConfig
    {
        public string Item { get; set; }
        public ButtonConfig[] ButtonConfigs { get; set; } = new ButtonConfig[0];
    }

    /// <summary>One button of a key hint: the game's button name and the text token beside it.</summary>
    public class ButtonConfig
    {
        public string Name { get; set; }
        public string HintToken { get; set; }
    }
}
