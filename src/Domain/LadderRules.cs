/*
 * Shared numeric rules for climbing: clamping of frame time, input and climb speed, validation of
 * dimensions, deciding whether two sections join end to end, assembling the vertical run around
 * one anchor section, and the conditions that end a climb. TryBuildRun chains sections through
 * Joins, and Finite guards most entry points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenroNor.Ladders;

namespace RenroNor.ConcernedLadders.Domain;

internal static class LadderRules
{
    internal const float Speed = 1.8f;
    internal const float EndpointTolerance = 0.03f;
    internal const int MaximumSegments = 64;
    internal const int MaximumRegisteredSegments = 2048;
    internal const float MaximumFrameSeconds = 0.05f;
    internal const float MaximumStepUpToFoot = 0.75f;
    internal const float RouteLift = 0.06f;
    internal const float StepLift = 0.30f;
    internal const float BottomExitBand = 0.5f;
    internal static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    /// <summary>
    /// Non-finite or non-positive times give 0, and long frames are capped at MaximumFrameSeconds.
    /// </summary>
    internal static float FrameSeconds(float seconds) => Finite(seconds) && seconds > 0f ? Math.Min(seconds, MaximumFrameSeconds) : 0f;
    /// <summary>
    /// Inputs under 0.15 in magnitude count as zero, and input is ignored while an overlay is open.
    /// </summary>
    internal static float Input(float input, bool overlayOpen) => overlayOpen || !Finite(input) || Math.Abs(input) < 0.15f ? 0f : Math.Max(-1f, Math.Min(1f, input));
    internal static float BodyOffset(float radius, float frontFaceDepth)
    {
        if (!Finite(radius) || radius < 0.05f || radius > 1f || !Finite(frontFaceDepth) || frontFaceDepth < 0f || frontFaceDepth > .5f)
            throw new ArgumentOutOfRangeException(nameof(radius), "The capsule and ladder face must have bounded dimensions.");
        // Example: radius 0.3 and face depth 0.05 give 0.41.
        return radius + frontFaceDepth + RouteLift;
    }
    internal static float Advance(float height, float velocity, float seconds, float bottom, float top)
    {
        if (!Finite(height) || !Finite(bottom) || !Finite(top) || top < bottom) throw new ArgumentOutOfRangeException(nameof(height), "The climb span must be finite and ordered.");
        var bounded = Finite(velocity) ? Math.Max(-4.5f, Math.Min(4.5f, velocity)) : 0f;
        // Example: height 1, velocity 10 and seconds 0.1 use 4.5 and 0.05, giving 1.225, then held
        // within [bottom, top].
        return Math.Max(bottom, Math.Min(top, height + bounded * FrameSeconds(seconds)));
    }
    internal static bool Joins(in LadderGeometry below, in LadderGeometry above)
    {
        // Both ends must meet within EndpointTolerance in height and horizontally, and the
        // standing sides must agree almost exactly.
        return below.IsClimbable && above.IsClimbable && Math.Abs(below.Top.Y - above.Bottom.Y) <= EndpointTolerance
            && below.Top.HorizontalDistanceTo(above.Bottom) <= EndpointTolerance && below.StandingSide.Agreement(above.StandingSide) >= 0.999f;
    }
    internal static bool TryBuildRun(IReadOnlyList<LadderSample> samples, int anchorId, out List<int> orderedIds, out LadderGeometry run)
    {
        orderedIds = new List<int>(); run = default;
        if (samples.Count == 0 || samples.Count > MaximumRegisteredSegments) return false;
        int anchor = -1; var ids = new HashSet<int>();
        // Any duplicate id or unclimbable sample rejects the whole set.
        for (var i = 0; i < samples.Count; i++) { if (!ids.Add(samples[i].Id) || !samples[i].Geometry.IsClimbable) return false; if (samples[i].Id == anchorId) anchor = i; }
        if (anchor < 0) return false;
        var ordered = new List<LadderSample> { samples[anchor] };
        var used = new HashSet<int> { anchorId };
        // Grows the run downward from the anchor first, then upward, joining one unused sample to
        // the current end per step.
        foreach (var upward in new[] { false, true })
        {
            while (true)
            {
                var edge = upward ? ordered[ordered.Count - 1] : ordered[0];
                var next = -1;
                for (var i = 0; i < samples.Count; i++)
                {
                    var candidate = samples[i];
                    if (used.Contains(candidate.Id)) continue;
                    var beside = candidate.Geometry.Bottom.HorizontalDistanceTo(edge.Geometry.Bottom) <= EndpointTolerance && candidate.Geometry.StandingSide.Agreement(edge.Geometry.StandingSide) >= .999f;
                    var overlaps = candidate.Geometry.Bottom.Y < edge.Geometry.Top.Y - EndpointTolerance && candidate.Geometry.Top.Y > edge.Geometry.Bottom.Y + EndpointTolerance;
                    // A section beside the current end that overlaps it in height fails the run
                    // instead of being skipped.
                    if (beside && overlaps) return false;
                    if ((upward ? Joins(edge.Geometry, candidate.Geometry) : Joins(candidate.Geometry, edge.Geometry)))
                    {
                        // More than one joining candidate is ambiguous and fails the run.
                        if (next >= 0) return false; next = i;
                    }
                }
                if (next < 0) break;
                // Checked only when another section joins, so a run of exactly MaximumSegments is
                // allowed.
                if (ordered.Count >= MaximumSegments) return false;
                var selected = samples[next];
                // Each added section must stand over the anchor's bottom, so small offsets cannot
                // drift the column sideways.
                if (selected.Geometry.Bottom.HorizontalDistanceTo(samples[anchor].Geometry.Bottom) > EndpointTolerance) return false;
                used.Add(selected.Id);
                if (upward) ordered.Add(selected); else ordered.Insert(0, selected);
            }
        }
        // The run spans the lowest bottom to the highest top and takes side, width and rung pitch
        // from the lowest section.
        if (!LadderGeometry.TryMeasure(ordered[0].Geometry.Bottom, ordered[ordered.Count - 1].Geometry.Top, ordered[0].Geometry.StandingSide, ordered[0].Geometry.Width, ordered[0].Geometry.RungPitch, out run)) return false;
        foreach (var item in ordered) orderedIds.Add(item.Id);
        return true;
    }
    internal static bool MustRelease(bool enabled, bool owned, bool alive, bool free, bool worldPresent, bool segmentsPresent, bool segmentsUnmoved, float drift)
    {
        // Any failed flag, or a drift that is non-finite or over 1.5, ends the climb.
        return !enabled || !owned || !alive || !free || !worldPresent || !segmentsPresent || !segmentsUnmoved || !Finite(drift) || drift > 1.5f;
    }
    internal static bool IsExternalRelease(bool owned, bool alive, bool free, bool worldPresent, bool kinematic, float drift)
    {
        // Unlike MustRelease, this skips the enabled and segment checks and also releases when
        // kinematic is true.
        return !owned || !alive || !free || !worldPresent || kinematic || !Finite(drift) || drift > 1.5f;
    }
}
