// Stands in for the game's small helpers: Utils (prefab names), the string hash extension that
// keys ZDO values and prefab tables, and ZoneSystem (sea level, ground height).
using System.Collections.Generic;
using UnityEngine;

/// <summary>Helpers the game and the mod share.</summary>
public static class Utils
{
    /// <summary>The prefab an object was made from: the name without Unity's "(Clone)" suffix,
    /// so a placed "tcc_earth_fill(Clone)" still reads as "tcc_earth_fill".</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name ?? string.Empty;
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).TrimEnd();
    }
}

/// <summary>A hash that stays the same across runs (string.GetHashCode does not), so ZDO keys
/// and prefab hashes can be computed anywhere from the name alone.</summary>
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text) { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}

/// <summary>The world's zone keeper; the mod reads the sea level to warn about flooding digs.</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>The terrain height under a point (0 where no tile is loaded), for placing things on the ground.</summary>
    public float GetGroundHeight(Vector3 point)
    {
        Heightmap tile = Heightmap.FindHeightmap(point);
        return tile != null && tile.GetWorldHeight(point, out float height) ? height : 0f;
    }
}
