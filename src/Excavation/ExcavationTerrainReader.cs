/*
 * The reflection handles for the compiler's private arrays are resolved once in the constructor;
 * Available and Missing report whether they were all found. Read first gathers the loaded,
 * full-detail tiles that overlap the footprint grown by one vertex, and rejects the whole read at
 * the first tile that fails a check. It then walks every lattice vertex and combines one height
 * read from each gathered tile that contains it. The three scratch lists are cleared and refilled
 * on every call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using RenroNor.ConcernedLadders.Domain.Excavation;
using UnityEngine;
using ExcavationReadFault = RenroNor.ConcernedLadders.Domain.Excavation.ExcavationReadFault;
using ExcavationTerrainRules = RenroNor.ConcernedLadders.Domain.Excavation.ExcavationTerrainRules;

namespace RenroNor.ConcernedLadders.Excavation
{
    // Reads the committed terrain of a loaded cell footprint (chunk plus neighbour ring): per
    // lattice vertex the world height and its limit base from every loaded tile that contains
    // it, and the expected copy count. Any unreadable prerequisite is reported as a fault, so
    // a half-read snapshot is never used.
    internal sealed class ExcavationTerrainReader
    {
        private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private readonly FieldInfo _levelDelta;
        private readonly FieldInfo _smoothDelta;
        private readonly FieldInfo _initialized;
        /// <summary>
        /// Parallel lists: index t of each refers to the same tile, and a tile without a compiler
        /// stores null arrays.
        /// </summary>
        private readonly List<Heightmap> _tiles = new List<Heightmap>(4);
        private readonly List<float[]> _levels = new List<float[]>(4);
        private readonly List<float[]> _smooths = new List<float[]>(4);

        internal ExcavationTerrainReader()
        {
            _levelDelta = Field(typeof(TerrainComp), "m_levelDelta", typeof(float[]));
            _smoothDelta = Field(typeof(TerrainComp), "m_smoothDelta", typeof(float[]));
            _initialized = Field(typeof(TerrainComp), "m_initialized", typeof(bool));
            // Names the first missing handle in this order, so only one is reported even when
            // several are absent.
            Missing = _levelDelta == null ? "TerrainComp.m_levelDelta"
                : _smoothDelta == null ? "TerrainComp.m_smoothDelta"
                : _initialized == null ? "TerrainComp.m_initialized" : null;
        }

        internal bool Available { get { return Missing == null; } }

        // Null when available; else the label naming the absent handle.
        internal string Missing { get; }

        // Fills the samples; the returned fault rejects the footprint (None = snapshot ready).
        internal ExcavationReadFault Read(DigSamples samples, DigFootprint footprint)
        {
            if (samples == null)
            {
                throw new ArgumentNullException(nameof(samples));
            }
            // Begin runs before any fault is returned, so the samples are reset for this footprint
            // even when the read is rejected.
            samples.Begin(footprint);
            if (!Available)
            {
                return ExcavationReadFault.CompilerUnreadable;
            }
            List<Heightmap> all = Heightmap.GetAllHeightmaps();
            _tiles.Clear();
            _levels.Clear();
            _smooths.Clear();
            float scale = ExcavationGeometry.VertexSpacing;
            // Grows the footprint by one vertex on each side: MinX 3 and MaxX 5 give columns 2
            // through 6.
            int first = footprint.MinX - 1;
            int last = footprint.MaxX + 1;
            int firstZ = footprint.MinZ - 1;
            int lastZ = footprint.MaxZ + 1;
            for (int i = 0; i < all.Count; i++)
            {
                Heightmap tile = all[i];
                // Null, inactive, distant-LOD and non-overlapping tiles are skipped without any
                // fault.
                if (tile == null || !tile.isActiveAndEnabled || tile.IsDistantLod ||
                    !Overlaps(tile, first * scale, firstZ * scale, last * scale, lastZ * scale))
                {
                    continue;
                }
                // The first tile that fails returns its fault before any vertex is sampled.
                ExcavationReadFault fault = CheckTile(tile);
                if (fault != ExcavationReadFault.None)
                {
                    return fault;
                }
                if (!ReadCompiler(tile, out float[] level, out float[] smooth))
                {
                    return ExcavationReadFault.CompilerUnreadable;
                }
                _tiles.Add(tile);
                _levels.Add(level);
                _smooths.Add(smooth);
            }
            bool differ = false;
            for (int z = firstZ; z <= lastZ; z++)
            {
                for (int x = first; x <= last; x++)
                {
                    Vector3 point = new Vector3(x * scale, 0f, z * scale);
                    ExcavationVertexRead vertex = new ExcavationVertexRead();
                    // A vertex on a shared tile edge is read once from each tile that contains it,
                    // which is how copies from different tiles are compared.
                    for (int t = 0; t < _tiles.Count; t++)
                    {
                        Heightmap tile = _tiles[t];
                        if (!tile.IsPointInside(point, 0f))
                        {
                            continue;
                        }
                        ReadVertex(tile, _levels[t], _smooths[t], point, out float height, out float limitBase);
                        vertex.Add(height, limitBase);
                    }
                    // A disagreement does not stop the walk; every vertex is still written before
                    // TilesDisagree is returned.
                    if (vertex.HeightsDiffer)
                    {
                        differ = true;
                    }
                    // The expected copy count from the rules is stored next to the reads actually
                    // taken.
                    vertex.WriteTo(samples, x, z, ExcavationTerrainRules.ExpectedCopies(x, z));
                }
            }
            return differ ? ExcavationReadFault.TilesDisagree : ExcavationReadFault.None;
        }

        private static bool Overlaps(Heightmap tile, float minX, float minZ, float maxX, float maxZ)
        {
            // The tile is treated as a square centered on its transform position; width 64 at
            // scale 1 centered at x 0 spans -32 to 32. The test is inclusive, so a footprint that
            // only touches an edge still overlaps.
            float half = tile.m_width * tile.m_scale * 0.5f;
            Vector3 position = tile.transform.position;
            return maxX >= position.x - half && minX <= position.x + half && maxZ >= position.z - half && minZ <= position.z + half;
        }

        // Every prerequisite that can be judged per tile.
        private static ExcavationReadFault CheckTile(Heightmap tile)
        {
            Vector3 position = tile.transform.position;
            if (!ExcavationTerrainRules.LatticeSupported(tile.m_width, tile.m_scale, position.x, position.z))
            {
                return ExcavationReadFault.UnsupportedLattice;
            }
            // A tile with a pending rebuild still carries its previous heights.
            if (tile.m_doLateUpdate != 0)
            {
                return ExcavationReadFault.Rebuilding;
            }
            // Any enabled, player-made modifier that overlaps the tile rejects it.
            List<TerrainModifier> modifiers = TerrainModifier.GetAllInstances();
            for (int i = 0; i < modifiers.Count; i++)
            {
                TerrainModifier modifier = modifiers[i];
                if (modifier != null && modifier.enabled && modifier.m_playerModifiction && tile.TerrainVSModifier(modifier))
                {
                    return ExcavationReadFault.LegacyTerrainModifier;
                }
            }
            return ExcavationReadFault.None;
        }

        // An absent compiler (no edit touches the cell) reads as all zero; a present compiler
        // must be initialized with complete arrays.
        private bool ReadCompiler(Heightmap tile, out float[] levels, out float[] smooths)
        {
            levels = null;
            smooths = null;
            TerrainComp comp = TerrainComp.FindTerrainCompiler(tile.transform.position);
            if (comp == null)
            {
                return true;
            }
            // The value is read boxed, so a non-bool result is treated the same as uninitialized.
            object initialized = _initialized.GetValue(comp);
            if (!(initialized is bool) || !(bool)initialized)
            {
                return false;
            }
            levels = _levelDelta.GetValue(comp) as float[];
            smooths = _smoothDelta.GetValue(comp) as float[];
            // A tile of width 64 needs arrays of 65 times 65, which is 4225 entries.
            int count = (tile.m_width + 1) * (tile.m_width + 1);
            return levels != null && smooths != null && levels.Length == count && smooths.Length == count;
        }

        // A height exists only when the lattice point maps into the tile's vertex grid;
        // an off-grid read leaves both values NaN.
        private static void ReadVertex(Heightmap tile, float[] levels, float[] smooths, Vector3 point, out float height, out float limitBase)
        {
            tile.WorldToVertex(point, out int vx, out int vz);
            int side = tile.m_width + 1;
            height = float.NaN;
            limitBase = float.NaN;
            // Grid indices run from 0 to m_width inclusive on each axis.
            if (vx < 0 || vz < 0 || vx >= side || vz >= side)
            {
                return;
            }
            float tileHeight;
            try
            {
                tileHeight = tile.GetHeight(vx, vz);
            }
            catch (ArgumentOutOfRangeException)
            {
                // A GetHeight range failure is treated like an off-grid point, leaving both values
                // NaN.
                return;
            }
            height = tile.transform.position.y + tileHeight;
            // Row-major index into the same (m_width + 1)-wide grid as the compiler arrays.
            int index = vz * side + vx;
            // Null arrays, meaning the tile has no compiler, read as zero deltas.
            float level = levels == null ? 0f : levels[index];
            float smooth = smooths == null ? 0f : smooths[index];
            limitBase = ExcavationTerrainRules.LimitBase(height, level, smooth);
        }

        private static FieldInfo Field(Type type, string name, Type fieldType)
        {
            // The field must exist with exactly the expected type; otherwise null is returned, and
            // that makes Available false.
            FieldInfo field = type.GetField(name, Instance);
            return field != null && field.FieldType == fieldType ? field : null;
        }
    }
}
