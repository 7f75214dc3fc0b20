// Stands in for the game's item side: ItemDrop with its ItemData/SharedData, ObjectDB (the item,
// recipe and terrain-op registry that Jotunn fills), Recipe, CraftingStation and PieceTable (the
// building tool's list of pieces by category).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>An item lying in the world, and the prefab form of every item type.</summary>
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>One stack of an item: per-instance state plus the type's shared data.</summary>
    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public SharedData m_shared = new SharedData();
        /// <summary>The prefab this item is dropped as.</summary>
        public GameObject m_dropPrefab;

        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, TwoHandedWeaponLeft }

        /// <summary>What every item of one type shares (cloned with the prefab, shared by its stacks).</summary>
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public bool m_canBeReparied = true;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            /// <summary>Spawned where an attack hits something / the ground (terrain tools put a TerrainOp here).</summary>
            public GameObject m_spawnOnHit;
            public GameObject m_spawnOnHitTerrain;
            /// <summary>Set on building tools: the pieces they place.</summary>
            public PieceTable m_buildPieces;
        }

        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Math.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];
        /// <summary>An attack exists while it has an animation to play.</summary>
        public bool HavePrimaryAttack() => m_shared.m_attack != null && !string.IsNullOrEmpty(m_shared.m_attack.m_attackAnimation);
        public bool HaveSecondaryAttack() => m_shared.m_secondaryAttack != null && !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation);
        public bool IsWeapon()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.Bow || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Torch;
        }
        public float GetMaxDurability() => m_shared.m_maxDurability;
        /// <summary>A separate stack of the same item (shared data stays shared).</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    /// <summary>The item as it would be picked up: the prefab links back to itself.</summary>
    private void Awake()
    {
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
    }
}

/// <summary>The game's registry of item prefabs, recipes and terrain ops; Jotunn adds to its lists.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<TerrainOp> m_terrainOps = new List<TerrainOp>();
    public Dictionary<int, TerrainOp> m_terrainOpsByHash = new Dictionary<int, TerrainOp>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Prefabs are keyed by the stable hash of their prefab name.</summary>
    public int GetPrefabHash(GameObject prefab) => Utils.GetPrefabName(prefab).GetStableHashCode();

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item != null && item.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.Find(item => item != null && GetPrefabHash(item) == hash);
    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        m_recipes.Find(r => r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

/// <summary>How an item is crafted; Jotunn makes these for custom items.</summary>
public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    /// <summary>A disabled recipe is not offered at the station.</summary>
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

/// <summary>A workbench, forge...; pieces and recipes name the one they need (by prefab name).</summary>
public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

/// <summary>The pieces a building tool offers, each in a category; the selection is what the
/// player places next.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    /// <summary>Category names by Piece.PieceCategory value; a new name gets the next value.</summary>
    public List<string> m_categoryLabels = new List<string> { "Misc", "Crafting", "Building", "Furniture" };
    public int m_selectedPiece;

    /// <summary>Adds a piece prefab under a category name (as Jotunn does for mods' pieces).</summary>
    public void AddPiece(GameObject prefab, string category)
    {
        if (prefab == null) return;
        if (!m_pieces.Contains(prefab)) m_pieces.Add(prefab);
        Piece piece = prefab.GetComponent<Piece>();
        if (piece == null || string.IsNullOrEmpty(category)) return;
        int index = m_categoryLabels.IndexOf(category);
        if (index < 0) { m_categoryLabels.Add(category); index = m_categoryLabels.Count - 1; }
        piece.m_category = (Piece.PieceCategory)index;
    }

    /// <summary>The pieces in one category, in table order.</summary>
    public List<Piece> GetPiecesInCategory(Piece.PieceCategory category) =>
        m_pieces.ConvertAll(p => p != null ? p.GetComponent<Piece>() : null).FindAll(p => p != null && p.m_category == category);

    public Piece GetSelectedPiece() =>
        m_selectedPiece >= 0 && m_selectedPiece < m_pieces.Count && m_pieces[m_selectedPiece] != null ? m_pieces[m_selectedPiece].GetComponent<Piece>() : null;

    /// <summary>Driver: selects a piece by prefab name; false when the table lacks it.</summary>
    public bool SetSelected(string prefabName)
    {
        int index = m_pieces.FindIndex(p => p != null && p.name == prefabName);
        if (index < 0) return false;
        m_selectedPiece = index;
        return true;
    }
}
