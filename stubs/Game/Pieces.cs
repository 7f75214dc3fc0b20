// Stands in for the game's building pieces: Piece (name, cost, station, snap points), its
// Requirement, WearNTear (structural look and health), Door (open state in the ZDO) and
// EffectList (prefabs spawned for sounds and particles).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A buildable piece: what it is called, what it costs, where it can be built.</summary>
public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
    /// <summary>The station that must be near to build it; null = none.</summary>
    public CraftingStation m_craftingStation;
    public bool m_canBeRemoved = true;
    /// <summary>Added to the player's reach when placing this piece.</summary>
    public float m_extraPlacementDistance;
    public bool m_primaryTarget;
    public bool m_randomTarget = true;
    public bool m_targetNonPlayerBuilt = true;
    public EffectList m_placeEffect = new EffectList();

    /// <summary>One resource line of the cost.</summary>
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        /// <summary>Whether removing the piece gives it back.</summary>
        public bool m_recover = true;
    }

    /// <summary>The piece's snap points: its direct children tagged "snappoint".</summary>
    public void GetSnapPoints(List<Transform> points)
    {
        for (int i = 0; i < transform.childCount; i++)
        {
            Transform child = transform.GetChild(i);
            if (child.gameObject.tag == "snappoint") points.Add(child);
        }
    }
}

/// <summary>A piece's structure: health, material, and the looks it switches between as it wears.</summary>
public class WearNTear : MonoBehaviour
{
    /// <summary>Numbered as the mod's donor checks compare them (Wood 0, Iron 2, HardWood 3).</summary>
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }

    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public GameObject m_snow;
    public GameObject m_snowWorn;
    public GameObject m_snowBroken;
    public float m_health = 100f;
    public MaterialType m_materialType;
    public bool m_burnable = true;
    public Vector3 m_comOffset;
    public GameObject[] m_fragmentRoots = new GameObject[0];
    public List<Renderer> m_nonSolidRenderers = new List<Renderer>();
}

/// <summary>A door: Use toggles the open state stored in the ZDO (0 closed, 1 or -1 open,
/// the sign telling which side the user stood on).</summary>
public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "door";
    public ItemDrop m_keyItem;
    public bool m_canNotBeClosed;
    /// <summary>Opening needs access under any ward covering the door.</summary>
    public bool m_checkGuardStone = true;
    /// <summary>Shown only while the door is open.</summary>
    public GameObject m_openEnable;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();

    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    private void Update()
    {
        if (m_openEnable != null && m_nview != null && m_nview.IsValid())
            m_openEnable.SetActive(m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) != 0);
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetInt(ZDOVars.s_state, 0) != 0)
        {
            if (m_canNotBeClosed) return false;
            zdo.Set(ZDOVars.s_state, 0);
            m_closeEffects?.Create(transform.position, transform.rotation);
            return true;
        }
        Vector3 toUser = character != null ? character.transform.position - transform.position : transform.forward;
        zdo.Set(ZDOVars.s_state, Vector3.Dot(transform.forward, toUser) < 0f ? 1 : -1);
        m_openEffects?.Create(transform.position, transform.rotation);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverName() => m_name;
    public string GetHoverText() => m_name + (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) != 0 ? "\n[Use] Close" : "\n[Use] Open");
}

/// <summary>Prefabs (sounds, particles) spawned together for one event.</summary>
[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        /// <summary>Parent the spawned effect to the given transform.</summary>
        public bool m_attach;
    }

    /// <summary>Spawns every enabled effect at a place; returns what was spawned.</summary>
    public GameObject[] Create(Vector3 position, Quaternion rotation, Transform parent = null, float scale = 1f)
    {
        var made = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(effect.m_prefab, position, rotation);
            if (effect.m_attach && parent != null) go.transform.SetParent(parent, true);
            if (scale != 1f) go.transform.localScale *= scale;
            made.Add(go);
        }
        return made.ToArray();
    }
}
