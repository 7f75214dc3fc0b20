// Stands in for the game's Heightmap: one square terrain tile holding a grid of vertex heights.
// Its heights are the base ground plus the level/smooth deltas of the tile's TerrainComp; terrain
// ops change those deltas, the tile rebuilds in LateUpdate, and physics rays land on the result.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A terrain tile: (m_width+1)^2 vertices m_scale apart, centred on the transform,
/// heights local to transform.position.y. The mod reads vertices through WorldToVertex/GetHeight.</summary>
public class Heightmap : MonoBehaviour
{
    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 64;
    public float m_scale = 1f;
    /// <summary>The terrain look; the earth-fill piece copies its cliff texture.</summary>
    public Material m_material;
    /// <summary>Non-zero while a terrain edit waits for the next LateUpdate to rebuild the
    /// heights; until then the tile still carries its previous heights.</summary>
    public int m_doLateUpdate;
    /// <summary>Far tiles are coarse copies the mod must not read.</summary>
    public bool m_isDistantLod;

    private float[] m_baseHeights;
    private float[] m_heights;
    private float m_lowest, m_highest;

    public bool IsDistantLod => m_isDistantLod;
    private int Side => m_width + 1;

    /// <summary>The tile is solid ground: it carries its collider on the terrain layer.</summary>
    private void Awake()
    {
        gameObject.layer = LayerMask.NameToLayer("terrain");
        if (GetComponent<StandIn.HeightfieldCollider>() == null) gameObject.AddComponent<StandIn.HeightfieldCollider>();
    }

    private void OnEnable() { if (!s_heightmaps.Contains(this)) s_heightmaps.Add(this); }
    private void OnDisable() { s_heightmaps.Remove(this); }

    /// <summary>A rebuild was asked for: take the TerrainComp's deltas into the heights.</summary>
    private void LateUpdate()
    {
        if (m_doLateUpdate == 0) return;
        m_doLateUpdate = 0;
        Regenerate();
    }

    public static List<Heightmap> GetAllHeightmaps() => s_heightmaps;

    /// <summary>The loaded (near) tile covering a point, or null.</summary>
    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap tile in s_heightmaps)
            if (tile != null && !tile.m_isDistantLod && tile.IsPointInside(point, 0f)) return tile;
        return null;
    }

    /// <summary>Inclusive of the edges, so a vertex on a shared edge belongs to both tiles.</summary>
    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float half = m_width * m_scale * 0.5f + radius;
        Vector3 local = point - transform.position;
        return local.x >= -half && local.x <= half && local.z >= -half && local.z <= half;
    }

    /// <summary>The nearest vertex to a world point (may lie outside the grid).</summary>
    public void WorldToVertex(Vector3 point, out int x, out int y)
    {
        Vector3 local = point - transform.position;
        x = (int)MathF.Floor(local.x / m_scale + 0.5f) + m_width / 2;
        y = (int)MathF.Floor(local.z / m_scale + 0.5f) + m_width / 2;
    }

    /// <summary>The world position of vertex (x, z) at its current height.</summary>
    public Vector3 VertexToWorld(int x, int z) =>
        transform.position + new Vector3((x - m_width / 2) * m_scale, GetHeight(x, z), (z - m_width / 2) * m_scale);

    /// <summary>Height of a vertex, local to the tile's y.</summary>
    public float GetHeight(int x, int y)
    {
        if (x < 0 || y < 0 || x >= Side || y >= Side) throw new ArgumentOutOfRangeException(x < 0 || x >= Side ? nameof(x) : nameof(y));
        Ensure();
        return m_heights[y * Side + x];
    }

    /// <summary>Ground height under a world point, interpolated between the four vertices of its cell.</summary>
    public bool GetWorldHeight(Vector3 point, out float height)
    {
        height = 0f;
        if (!IsPointInside(point, 0f)) return false;
        Sample(point, out height, out _, out _);
        height += transform.position.y;
        return true;
    }

    /// <summary>Surface normal under a world point (from the interpolated slope).</summary>
    public bool GetWorldNormal(Vector3 point, out Vector3 normal)
    {
        normal = Vector3.up;
        if (!IsPointInside(point, 0f)) return false;
        Sample(point, out _, out float dx, out float dz);
        normal = new Vector3(-dx, 1f, -dz).normalized;
        return true;
    }

    /// <summary>Whether a legacy terrain modifier's area reaches this tile.</summary>
    public bool TerrainVSModifier(TerrainModifier modifier) =>
        modifier != null && IsPointInside(modifier.transform.position, modifier.GetRadius());

    /// <summary>Driver: lays the untouched ground from a function of world (x, z) giving world height.</summary>
    public void SetBaseHeights(Func<float, float, float> worldHeight)
    {
        Ensure();
        Vector3 origin = transform.position;
        for (int z = 0; z < Side; z++)
            for (int x = 0; x < Side; x++)
                m_baseHeights[z * Side + x] = worldHeight(origin.x + (x - m_width / 2) * m_scale, origin.z + (z - m_width / 2) * m_scale) - origin.y;
        Regenerate();
    }

    /// <summary>Untouched local height of vertex index i (row-major z * side + x).</summary>
    internal float BaseHeight(int index) { Ensure(); return m_baseHeights[index]; }

    /// <summary>Asks for a rebuild at the next LateUpdate, as the game defers terrain rebuilds.</summary>
    internal void Poke() => m_doLateUpdate = 1;

    /// <summary>Heights = base + the TerrainComp's level and smooth deltas.</summary>
    public void Regenerate()
    {
        Ensure();
        TerrainComp comp = GetComponent<TerrainComp>();
        m_lowest = float.MaxValue; m_highest = float.MinValue;
        for (int i = 0; i < m_heights.Length; i++)
        {
            float h = m_heights[i] = m_baseHeights[i] + (comp != null ? comp.Delta(i) : 0f);
            m_lowest = MathF.Min(m_lowest, h); m_highest = MathF.Max(m_highest, h);
        }
    }

    /// <summary>Physics: the first point where a ray meets this tile's surface. The ray is clipped to
    /// the tile's box, marched in quarter cells and the crossing refined by bisection.</summary>
    public bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 point, out Vector3 normal)
    {
        distance = 0f; point = default; normal = Vector3.up;
        Ensure();
        Vector3 dir = direction.normalized;
        if (dir.sqrMagnitude < 0.5f) return false;
        float lo = m_lowest, hi = m_highest;
        Vector3 c = transform.position;
        float half = m_width * m_scale * 0.5f;
        Vector3 min = new Vector3(c.x - half, c.y + lo - 0.01f, c.z - half), max = new Vector3(c.x + half, c.y + hi + 0.01f, c.z + half);
        float t0 = 0f, t1 = float.IsInfinity(maxDistance) ? float.MaxValue : maxDistance;
        for (int axis = 0; axis < 3; axis++)
        {
            float o = axis == 0 ? origin.x : axis == 1 ? origin.y : origin.z, d = axis == 0 ? dir.x : axis == 1 ? dir.y : dir.z;
            float a = axis == 0 ? min.x : axis == 1 ? min.y : min.z, b = axis == 0 ? max.x : axis == 1 ? max.y : max.z;
            if (MathF.Abs(d) < 1e-9f) { if (o < a || o > b) return false; continue; }
            float ta = (a - o) / d, tb = (b - o) / d;
            t0 = MathF.Max(t0, MathF.Min(ta, tb)); t1 = MathF.Min(t1, MathF.Max(ta, tb));
            if (t0 > t1) return false;
        }
        float step = m_scale * 0.25f, prevT = t0, prev = Above(origin + dir * t0);
        if (prev < 0f) return false; // starts under the ground: the surface faces away
        if (prev == 0f) return Hit(origin, dir, t0, out distance, out point, out normal);
        for (float t = MathF.Min(t0 + step, t1); ; t = MathF.Min(t + step, t1))
        {
            float now = Above(origin + dir * t);
            if (now <= 0f)
            {
                float a = prevT, b = t;
                for (int i = 0; i < 24; i++) { float m = (a + b) * 0.5f; if (Above(origin + dir * m) > 0f) a = m; else b = m; }
                return Hit(origin, dir, b, out distance, out point, out normal);
            }
            if (t >= t1) return false;
            prevT = t;
        }
    }

    private bool Hit(Vector3 origin, Vector3 dir, float t, out float distance, out Vector3 point, out Vector3 normal)
    {
        distance = t;
        point = origin + dir * t;
        GetWorldHeight(point, out float h);
        point = new Vector3(point.x, MathF.Max(point.y, h), point.z);
        GetWorldNormal(point, out normal);
        return true;
    }

    /// <summary>Physics: the point of the ground (the solid under the surface) nearest to p, or p
    /// itself when p is underground. Found by projecting onto the local slope a few times.</summary>
    internal Vector3 ClosestPoint(Vector3 p)
    {
        Vector3 c = transform.position;
        float half = m_width * m_scale * 0.5f;
        Vector3 Clamp(Vector3 v) => new Vector3(Math.Clamp(v.x, c.x - half, c.x + half), v.y, Math.Clamp(v.z, c.z - half, c.z + half));
        Vector3 Surface(Vector3 v) { v = Clamp(v); Sample(v, out float h, out _, out _); return new Vector3(v.x, c.y + h, v.z); }
        Vector3 edge = Clamp(p);
        bool insideXZ = edge.x == p.x && edge.z == p.z;
        if (insideXZ && Above(p) <= 0f) return p;
        Vector3 best = Surface(p), q = best;
        for (int i = 0; i < 3; i++)
        {
            Sample(q, out _, out float dx, out float dz);
            Vector3 n = new Vector3(-dx, 1f, -dz).normalized;
            q = Surface(p - n * Vector3.Dot(p - q, n));
            if ((p - q).sqrMagnitude < (p - best).sqrMagnitude) best = q;
        }
        if (!insideXZ && p.y < Surface(edge).y && (p - new Vector3(edge.x, p.y, edge.z)).sqrMagnitude < (p - best).sqrMagnitude)
            best = new Vector3(edge.x, p.y, edge.z);
        return best;
    }

    /// <summary>How far a point is above the ground (negative below it).</summary>
    internal float Above(Vector3 point)
    {
        Vector3 c = transform.position;
        float half = m_width * m_scale * 0.5f;
        Vector3 clamped = new Vector3(Math.Clamp(point.x, c.x - half, c.x + half), point.y, Math.Clamp(point.z, c.z - half, c.z + half));
        Sample(clamped, out float h, out _, out _);
        return point.y - (c.y + h);
    }

    /// <summary>Bilinear height and slope at a point inside the tile.</summary>
    private void Sample(Vector3 point, out float height, out float slopeX, out float slopeZ)
    {
        Ensure();
        Vector3 local = point - transform.position;
        float fx = Math.Clamp(local.x / m_scale + m_width * 0.5f, 0f, m_width), fz = Math.Clamp(local.z / m_scale + m_width * 0.5f, 0f, m_width);
        int x = Math.Min((int)fx, m_width - 1), z = Math.Min((int)fz, m_width - 1);
        float u = fx - x, v = fz - z;
        float h00 = m_heights[z * Side + x], h10 = m_heights[z * Side + x + 1], h01 = m_heights[(z + 1) * Side + x], h11 = m_heights[(z + 1) * Side + x + 1];
        height = (h00 * (1 - u) + h10 * u) * (1 - v) + (h01 * (1 - u) + h11 * u) * v;
        slopeX = ((h10 - h00) * (1 - v) + (h11 - h01) * v) / m_scale;
        slopeZ = ((h01 - h00) * (1 - u) + (h11 - h10) * u) / m_scale;
    }

    private void Ensure()
    {
        int count = Side * Side;
        if (m_heights != null && m_heights.Length == count) return;
        m_baseHeights = new float[count];
        m_heights = new float[count];
        m_lowest = m_highest = 0f;
    }
}

namespace StandIn
{
    /// <summary>Stands in for the terrain's collision mesh: the solid under a Heightmap's surface.
    /// Rays, overlaps and sweeps of Physics reach the tile through these hooks.</summary>
    public class HeightfieldCollider : Collider
    {
        private Heightmap m_tile;
        private Heightmap Tile => m_tile != null ? m_tile : m_tile = GetComponent<Heightmap>();

        public override bool RaycastShape(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            normal = Vector3.up; distance = 0f;
            return Tile != null && Tile.Raycast(origin, direction, maxDistance, out distance, out _, out normal);
        }

        public override Vector3 ClosestPointOnShape(Vector3 p) => Tile != null ? Tile.ClosestPoint(p) : new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);

        /// <summary>Samples along the segment: the ground is not convex, so no single search will do.</summary>
        public override bool OverlapsCapsule(Vector3 a, Vector3 b, float radius)
        {
            if (Tile == null) return false;
            int steps = 1 + (int)MathF.Ceiling((b - a).magnitude / MathF.Max(0.05f, radius * 0.5f));
            for (int i = 0; i <= steps; i++)
            {
                Vector3 p = a + (b - a) * (i / (float)steps);
                if ((Tile.ClosestPoint(p) - p).magnitude <= radius) return true;
            }
            return false;
        }

        /// <summary>Overlaps when part of the box is underground or a ground vertex pokes into it.</summary>
        public override bool OverlapsBox(Vector3 center, Vector3 halfExtents, Quaternion orientation)
        {
            Heightmap tile = Tile;
            if (tile == null) return false;
            Quaternion inverse = Quaternion.Inverse(orientation);
            const int n = 4;
            for (int i = 0; i <= n; i++)
                for (int j = 0; j <= n; j++)
                    for (int k = 0; k <= n; k++)
                    {
                        Vector3 p = center + orientation * Vector3.Scale(halfExtents, new Vector3(2f * i / n - 1f, 2f * j / n - 1f, 2f * k / n - 1f));
                        if (tile.IsPointInside(p, 0f) && tile.Above(p) <= 0f) return true;
                    }
            float reach = halfExtents.magnitude;
            tile.WorldToVertex(center - new Vector3(reach, 0f, reach), out int x0, out int z0);
            tile.WorldToVertex(center + new Vector3(reach, 0f, reach), out int x1, out int z1);
            for (int z = Math.Max(0, z0); z <= Math.Min(tile.m_width, z1); z++)
                for (int x = Math.Max(0, x0); x <= Math.Min(tile.m_width, x1); x++)
                {
                    Vector3 local = inverse * (tile.VertexToWorld(x, z) - center);
                    if (MathF.Abs(local.x) <= halfExtents.x && MathF.Abs(local.y) <= halfExtents.y && MathF.Abs(local.z) <= halfExtents.z) return true;
                }
            return false;
        }
    }
}
