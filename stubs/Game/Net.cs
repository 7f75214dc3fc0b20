// Stands in for the game's networking as a single local peer: ZDO (an object's stored values),
// ZDOVars (the keys), ZNetView (an object's link to its ZDO) and ZNetScene (the prefab table and
// the live networked objects). One owner, no network: every ZDO is owned here.
using System.Collections.Generic;
using UnityEngine;

/// <summary>An object's networked state: typed values by key hash.</summary>
public class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    /// <summary>Counts writes, so watchers can tell the state changed.</summary>
    public uint DataRevision { get; private set; }

    /// <summary>Always true: this peer is the only one.</summary>
    public bool IsOwner() => true;

    private T Get<T>(int hash, T fallback) => m_values.TryGetValue(hash, out object v) && v is T t ? t : fallback;
    private void Put(int hash, object value) { m_values[hash] = value; DataRevision++; }

    public void Set(int hash, int value) => Put(hash, value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(int hash, bool value) => Put(hash, value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(int hash, string value) => Put(hash, value);
    public void Set(int hash, Vector3 value) => Put(hash, value);
    public void Set(int hash, Quaternion value) => Put(hash, value);
    public void Set(string name, int value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Put(name.GetStableHashCode(), value);

    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);
}

/// <summary>The ZDO keys, hashed once from their names.</summary>
public static class ZDOVars
{
    /// <summary>Door state: 0 closed, 1 / -1 open (towards / away from the user).</summary>
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
}

/// <summary>An object's link to its ZDO. The ZDO exists from Awake on (the object is live);
/// ghosts made with m_forceDisableInit set stay without one.</summary>
public class ZNetView : MonoBehaviour
{
    /// <summary>Set while the game makes a placement ghost, so the ghost never becomes live.</summary>
    public static bool m_forceDisableInit;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    /// <summary>The object's scale is stored in its ZDO when it wakes.</summary>
    public bool m_syncInitialScale;

    private ZDO m_zdo;

    private void Awake()
    {
        if (m_forceDisableInit) return;
        m_zdo = new ZDO();
        if (m_syncInitialScale) m_zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo);
        m_zdo = null;
    }

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;
    /// <summary>Nothing to claim: this peer owns everything.</summary>
    public void ClaimOwnership() { }

    /// <summary>Scales the object and records the scale for the other (absent) peers.</summary>
    public void SetLocalScale(Vector3 scale)
    {
        transform.localScale = scale;
        if (m_zdo != null) m_zdo.Set(ZDOVars.s_scaleHash, scale);
    }

    /// <summary>Drops the link, as the scene does when it destroys the object.</summary>
    internal void ResetZDO() => m_zdo = null;
}

/// <summary>The networked scene: prefabs by name hash and the live objects by ZDO.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (GameObject prefab in m_nonNetViewPrefabs) if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Makes a prefab placeable by name (the world's prefabs and those mods add).</summary>
    public void AddPrefab(GameObject prefab)
    {
        if (prefab == null) return;
        (prefab.GetComponent<ZNetView>() != null ? m_prefabs : m_nonNetViewPrefabs).Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode()) ??
        m_prefabs.Find(p => p != null && p.name == name) ?? m_nonNetViewPrefabs.Find(p => p != null && p.name == name);
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null ? prefab : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);
    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;
    public int NrOfInstances() => m_instances.Count;

    /// <summary>Removes a networked object everywhere: its ZDO goes, then the object at the end of the frame.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            m_instances.Remove(view.GetZDO());
            view.ResetZDO();
        }
        Object.Destroy(go);
    }
}
