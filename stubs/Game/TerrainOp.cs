// Stands in for the game's TerrainOp (a one-shot terrain edit that applies itself when it wakes)
// and TerrainModifier (the older, persistent kind of terrain edit, kept here as a registry).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A terrain edit placed by tools: waking applies its Settings to every loaded tile it
/// reaches, then it removes itself. Templates sit under inactive parents and never wake.</summary>
public class TerrainOp : MonoBehaviour
{
    /// <summary>When set, ops change no terrain (the mod refuses to dig then).</summary>
    public static bool m_forceDisableTerrainOps;

    public Settings m_settings = new Settings();
    public EffectList m_onPlacedEffect = new EffectList();
    public GameObject m_spawnOnPlaced;

    /// <summary>What the op does; a class, so callers tune a template through a local reference.</summary>
    [Serializable]
    public class Settings
    {
        public float m_levelOffset;
        public bool m_level;
        public float m_levelRadius = 2f;
        /// <summary>Square areas instead of round ones (distance = larger axis offset).</summary>
        public bool m_square;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        /// <summary>0 = full effect across the radius; above 0 the effect falls off as (1 - d/r)^power.</summary>
        public float m_raisePower;
        /// <summary>Target height = op height + delta; positive only raises, negative only lowers.</summary>
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public float m_smoothPower = 1f;
        public bool m_paintCleared;
        public float m_paintRadius = 2f;
        /// <summary>Square areas turn with the op's rotation instead of the world axes.</summary>
        public bool m_rotation;
    }

    /// <summary>The reach of the enabled parts; an op with none enabled has radius 0.</summary>
    public float GetRadius()
    {
        Settings s = m_settings;
        float radius = 0f;
        if (s.m_level) radius = MathF.Max(radius, s.m_levelRadius);
        if (s.m_raise) radius = MathF.Max(radius, s.m_raiseRadius);
        if (s.m_smooth) radius = MathF.Max(radius, s.m_smoothRadius);
        if (s.m_paintCleared) radius = MathF.Max(radius, s.m_paintRadius);
        return radius;
    }

    /// <summary>Harmony target (the mod clears earth blocks first). Edits every active tile the
    /// op reaches, spawns its follow-up, and goes away.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Vector3 position = transform.position;
        Quaternion rotation = transform.rotation;
        if (!m_forceDisableTerrainOps)
        {
            float reach = GetRadius() * 1.4143f;
            foreach (Heightmap tile in Heightmap.GetAllHeightmaps().ToArray())
                if (tile != null && tile.isActiveAndEnabled && !tile.IsDistantLod && tile.IsPointInside(position, reach))
                    TerrainComp.GetOrCreate(tile).ApplyOperation(m_settings, position, rotation);
        }
        m_onPlacedEffect?.Create(position, rotation);
        if (m_spawnOnPlaced != null) Instantiate(m_spawnOnPlaced, position, Quaternion.identity);
        Destroy(gameObject);
    }
}

/// <summary>The older persistent terrain edit. Here only a registry with an area: the mod
/// refuses to read tiles that a player-made one touches.</summary>
public class TerrainModifier : MonoBehaviour
{
    private static readonly List<TerrainModifier> s_instances = new List<TerrainModifier>();

    public bool m_playerModifiction;
    public float m_levelRadius = 2f;
    public float m_smoothRadius = 2f;
    public float m_paintRadius = 2f;

    private void Awake() { s_instances.Add(this); }
    private void OnDestroy() { s_instances.Remove(this); }

    /// <summary>Every modifier that has woken, enabled or not.</summary>
    public static List<TerrainModifier> GetAllInstances() => s_instances;

    public float GetRadius() => MathF.Max(m_levelRadius, MathF.Max(m_smoothRadius, m_paintRadius));
}
