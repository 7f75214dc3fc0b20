/*
 * Builds a versioned copy of a world's measured ladder sections. Read validates and sorts the
 * sections, flattens each into Stride floats with a string id, and compares them with the previous
 * copy. A different load object or world id starts a new epoch, and any change of ids or values
 * raises the generation. Failed input clears everything through Invalidate, so the next valid read
 * starts a new epoch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenroNor.Ladders;

namespace RenroNor.ConcernedLadders.Domain;

internal readonly struct WorkerLadderSection
{
    internal WorkerLadderSection(int id, LadderGeometry geometry, float frontDepth, float backDepth)
    {
        Id = id;
        Geometry = geometry;
        FrontDepth = frontDepth;
        BackDepth = backDepth;
    }

    internal int Id { get; }
    internal LadderGeometry Geometry { get; }
    internal float FrontDepth { get; }
    internal float BackDepth { get; }
    /// <summary>
    /// This order defines the row layout, twelve values matching Stride.
    /// </summary>
    internal float[] Values() => new[]
    {
        Geometry.Bottom.X, Geometry.Bottom.Y, Geometry.Bottom.Z,
        Geometry.Top.X, Geometry.Top.Y, Geometry.Top.Z,
        Geometry.StandingSide.X, Geometry.StandingSide.Z,
        Geometry.Width, Geometry.RungPitch, FrontDepth, BackDepth
    };
}

/// <summary>Keeps a copy of the measured ladder sections of one loaded world.
/// The generation advances whenever the sections change and the epoch is
/// renewed when the load or world changes.</summary>
internal sealed class WorkerLadderSnapshot
{
    internal const int Schema = 1;
    internal const int Stride = 12;
    private string _epoch = string.Empty;
    private long _generation;
    /// <summary>
    /// Held weakly so the snapshot does not keep the load object alive; a collected load counts as
    /// a different load.
    /// </summary>
    private WeakReference<object>? _load;
    private long _world;
    private string[] _ids = Array.Empty<string>();
    private float[][] _sections = Array.Empty<float[]>();

    internal void Invalidate()
    {
        _load = null;
        _world = 0;
        _epoch = string.Empty;
        _generation = 0;
        _ids = Array.Empty<string>();
        _sections = Array.Empty<float[]>();
    }

    internal bool Read(object? load, long world, IReadOnlyList<WorkerLadderSection> measured,
        out string epoch, out long generation, out string[] ids, out float[][] sections)
    {
        epoch = string.Empty; generation = 0; ids = Array.Empty<string>(); sections = Array.Empty<float[]>();
        if (load == null || world == 0 || measured == null || measured.Count > LadderRules.MaximumRegisteredSegments)
        {
            Invalidate();
            return false;
        }
        // Sorting by id makes the output independent of input order and puts duplicates next to
        // each other.
        var sorted = measured.OrderBy(item => item.Id).ToArray();
        var nextIds = new string[sorted.Length];
        var nextSections = new float[sorted.Length][];
        for (var index = 0; index < sorted.Length; index++)
        {
            if (index > 0 && sorted[index].Id == sorted[index - 1].Id) { Invalidate(); return false; }
            var item = sorted[index];
            // Front depth must lie in [0, 0.5] and back depth in [-0.5, front), otherwise the
            // whole read fails.
            if (!item.Geometry.IsClimbable || !LadderRules.Finite(item.FrontDepth) || !LadderRules.Finite(item.BackDepth)
                || item.FrontDepth < 0 || item.FrontDepth > .5f || item.BackDepth < -.5f || item.BackDepth >= item.FrontDepth)
            {
                Invalidate();
                return false;
            }
            nextIds[index] = "cl:" + item.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            nextSections[index] = item.Values();
            if (nextSections[index].Any(value => !LadderRules.Finite(value))) { Invalidate(); return false; }
        }
        // The load is compared by reference.
        var sameLoad = _load != null && _load.TryGetTarget(out var existing) && existing == load;
        var sameWorld = sameLoad && _world == world;
        var changed = !sameWorld || !nextIds.SequenceEqual(_ids, StringComparer.Ordinal) || nextSections.Length != _sections.Length;
        if (!changed) for (var index = 0; index < nextSections.Length; index++) if (!nextSections[index].SequenceEqual(_sections[index])) { changed = true; break; }
        // Example: the first valid read of a world resets the generation to 0 and, since it counts
        // as changed, returns generation 1.
        if (!sameWorld)
        {
            _epoch = Guid.NewGuid().ToString("N");
            _generation = 0;
            _load = new WeakReference<object>(load);
        }
        if (changed) _generation++;
        _world = world;
        _ids = nextIds;
        _sections = nextSections;
        epoch = _epoch;
        generation = _generation;
        // Copies are returned so callers cannot alter the stored rows.
        ids = (string[])_ids.Clone();
        sections = _sections.Select(row => (float[])row.Clone()).ToArray();
        return true;
    }
}
