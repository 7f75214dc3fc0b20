// Stands in for the game's TerrainComp: the per-tile record of terrain edits. It keeps, per
// vertex of its Heightmap, a level delta and a smooth delta (row-major, z * side + x) and the
// cleared paint, applies each TerrainOp's Settings to them and asks the tile to rebuild.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Terrain edits of one tile. The mod reads m_initialized, m_levelDelta and
/// m_smoothDelta by plain reflection, so they are declared here, private, with these types.</summary>
public class TerrainComp : MonoBehaviour
{
    /// <summary>The game keeps terrain within this many metres of the untouched ground.</summary>
    private const float MaxDelta = 8f;
    private static readonly List<TerrainComp> s_instances = new List<TerrainComp>();

    private bool m_initialized;
    private float[] m_levelDelta;
    private float[] m_smoothDelta;
    private float[] m_paintCleared;
    private Heightmap m_hmap;

    private void Awake()
    {
        s_instances.Add(this);
        m_hmap = GetComponent<Heightmap>();
        if (m_hmap == null) return;
        int count = (m_hmap.m_width + 1) * (m_hmap.m_width + 1);
        m_levelDelta = new float[count];
        m_smoothDelta = new float[count];
        m_paintCleared = new float[count];
        m_initialized = true;
    }

    private void OnDestroy() { s_instances.Remove(this); }

    /// <summary>The edit record of the tile under a point; null while no edit has touched it.</summary>
    public static TerrainComp FindTerrainCompiler(Vector3 point)
    {
        foreach (TerrainComp comp in s_instances)
            if (comp != null && comp.m_initialized && comp.m_hmap != null && comp.m_hmap.IsPointInside(point, 0f)) return comp;
        return null;
    }

    /// <summary>The record of a tile, made on its first edit (as the game makes one per zone on demand).</summary>
    internal static TerrainComp GetOrCreate(Heightmap tile) =>
        tile.GetComponent<TerrainComp>() ?? tile.gameObject.AddComponent<TerrainComp>();

    /// <summary>How far vertex i stands from the untouched ground.</summary>
    internal float Delta(int index) => m_initialized ? m_levelDelta[index] + m_smoothDelta[index] : 0f;

    /// <summary>Whether vertex i has had its paint cleared (dirt); for drivers and tests.</summary>
    public bool IsCleared(int index) => m_initialized && m_paintCleared[index] > 0.5f;

    /// <summary>Applies one op in the game's order (level, raise, smooth, paint) at a position;
    /// the tile shows the result after its next LateUpdate.</summary>
    public void ApplyOperation(TerrainOp.Settings s, Vector3 position, Quaternion rotation)
    {
        if (!m_initialized || s == null) return;
        Quaternion frame = s.m_rotation ? Quaternion.Inverse(rotation) : Quaternion.identity;
        if (s.m_level)
            Each(s.m_levelRadius, s.m_square, position, frame, (i, d, h) => SetLevel(i, h, position.y + s.m_levelOffset));
        if (s.m_raise)
        {
            float target = position.y + s.m_raiseDelta;
            Each(s.m_raiseRadius, s.m_square, position, frame, (i, d, h) =>
            {
                float weight = s.m_raiseRadius <= 0f || s.m_raisePower <= 0f ? 1f : MathF.Pow(1f - Math.Clamp(d / s.m_raiseRadius, 0f, 1f), s.m_raisePower);
                float wanted = h + (target - h) * weight;
                if (s.m_raiseDelta >= 0f ? wanted > h : wanted < h) SetLevel(i, h, wanted);
            });
        }
        if (s.m_smooth)
        {
            float sum = 0f; int count = 0;
            Each(s.m_smoothRadius, s.m_square, position, frame, (i, d, h) => { sum += h; count++; });
            if (count > 0)
            {
                float mean = sum / count;
                Each(s.m_smoothRadius, s.m_square, position, frame, (i, d, h) =>
                {
                    float weight = Math.Clamp(s.m_smoothPower, 0f, 1f) * (s.m_smoothRadius <= 0f ? 1f : 1f - Math.Clamp(d / s.m_smoothRadius, 0f, 1f));
                    m_smoothDelta[i] = Math.Clamp(m_smoothDelta[i] + (mean - h) * weight, -MaxDelta - m_levelDelta[i], MaxDelta - m_levelDelta[i]);
                });
            }
        }
        if (s.m_paintCleared)
            Each(s.m_paintRadius, s.m_square, position, frame, (i, d, h) => m_paintCleared[i] = 1f);
        m_hmap.Poke();
    }

    /// <summary>Moves vertex i (currently at world height h) to a wanted world height through its level delta, within the clamp.</summary>
    private void SetLevel(int i, float h, float wanted)
    {
        m_levelDelta[i] = Math.Clamp(m_levelDelta[i] + wanted - h, -MaxDelta, MaxDelta);
        m_smoothDelta[i] = Math.Clamp(m_smoothDelta[i], -MaxDelta - m_levelDelta[i], MaxDelta - m_levelDelta[i]);
    }

    /// <summary>Visits every vertex within a radius (circle, or square in the op's frame) with its
    /// index, its distance from the centre and its current world height (including pending edits).</summary>
    private void Each(float radius, bool square, Vector3 centre, Quaternion frame, Action<int, float, float> visit)
    {
        const float Slack = 0.001f;
        int side = m_hmap.m_width + 1, halfWidth = m_hmap.m_width / 2;
        float scale = m_hmap.m_scale, reach = radius * 1.4143f + Slack;
        Vector3 origin = m_hmap.transform.position, local = centre - origin;
        int x0 = Math.Max(0, (int)MathF.Ceiling((local.x - reach) / scale) + halfWidth), x1 = Math.Min(side - 1, (int)MathF.Floor((local.x + reach) / scale) + halfWidth);
        int z0 = Math.Max(0, (int)MathF.Ceiling((local.z - reach) / scale) + halfWidth), z1 = Math.Min(side - 1, (int)MathF.Floor((local.z + reach) / scale) + halfWidth);
        for (int z = z0; z <= z1; z++)
            for (int x = x0; x <= x1; x++)
            {
                Vector3 offset = frame * new Vector3(origin.x + (x - halfWidth) * scale - centre.x, 0f, origin.z + (z - halfWidth) * scale - centre.z);
                float distance = square ? MathF.Max(MathF.Abs(offset.x), MathF.Abs(offset.z)) : MathF.Sqrt(offset.x * offset.x + offset.z * offset.z);
                if (distance > radius + Slack) continue;
                int i = z * side + x;
                visit(i, distance, origin.y + m_hmap.BaseHeight(i) + m_levelDelta[i] + m_smoothDelta[i]);
            }
    }
}
