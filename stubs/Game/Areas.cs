// Stands in for the game's protected areas: Location (a generated place, possibly a no-build
// zone, kept in a private static list the mod reads by reflection) and PrivateArea (a ward that
// refuses building and digging to anyone it does not permit).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A generated place in the world (village, dungeon entrance...). No-build ones forbid building within their radius.</summary>
public class Location : MonoBehaviour
{
    private static List<Location> s_allLocations = new List<Location>();

    public bool m_noBuild = true;
    /// <summary>Horizontal reach of the place.</summary>
    public float m_exteriorRadius = 20f;
    /// <summary>When above 0, the reach used for building checks instead of m_exteriorRadius.</summary>
    public float m_noBuildRadiusOverride;

    private void Awake() { s_allLocations.Add(this); }
    private void OnDestroy() { s_allLocations.Remove(this); }

    /// <summary>Whether a circle (point, radius) reaches the place, measured across the ground.</summary>
    public bool IsInside(Vector3 point, float radius, bool buildCheck = false)
    {
        float reach = (buildCheck && m_noBuildRadiusOverride > 0f ? m_noBuildRadiusOverride : m_exteriorRadius) + radius;
        Vector3 offset = point - transform.position;
        return offset.x * offset.x + offset.z * offset.z <= reach * reach;
    }

    /// <summary>Harmony target (the mod's prefix rewrites the point). Whether building at a point is forbidden.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (Location location in s_allLocations)
            if (location != null && location.m_noBuild && location.IsInside(point, 0f, true)) return true;
        return false;
    }
}

/// <summary>A ward: while enabled it refuses anyone but its owner and those it permits within m_radius.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public string m_name = "Ward";
    public float m_radius = 32f;
    public Character m_owner;
    public List<Character> m_permitted = new List<Character>();
    /// <summary>Time of the last refusal that asked to flash, so a test can see the ward reacted.</summary>
    public float m_flashTime = float.NegativeInfinity;

    private ZNetView m_nview;
    private bool m_enabled = true;

    private void Awake() { m_nview = GetComponent<ZNetView>(); m_allAreas.Add(this); }
    private void OnDestroy() { m_allAreas.Remove(this); }

    public bool IsEnabled() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetBool(ZDOVars.s_enabled, true) : m_enabled;

    public void SetEnabled(bool enabled)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_enabled, enabled); else m_enabled = enabled;
    }

    public bool IsPermitted(Character who) => who != null && (who == m_owner || m_permitted.Contains(who));

    /// <summary>Whether the local player may act on a circle (point, radius): no ward reaching it
    /// refuses. Only enabled wards count, unless wardCheck asks about switched-off ones too.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        bool allowed = true;
        foreach (PrivateArea area in m_allAreas)
        {
            if (area == null || !area.isActiveAndEnabled || (!wardCheck && !area.IsEnabled())) continue;
            Vector3 offset = point - area.transform.position;
            float reach = area.m_radius + radius;
            if (offset.x * offset.x + offset.z * offset.z > reach * reach || area.IsPermitted(Player.m_localPlayer)) continue;
            allowed = false;
            if (flash) area.m_flashTime = Time.time;
        }
        return allowed;
    }
}
