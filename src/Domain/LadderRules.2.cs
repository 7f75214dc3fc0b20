/*
 * Pure, stateless rules for the ladder mover. Input and frame time are cleaned into bounded
 * values, and Advance turns a requested velocity into a height clamped to the climb span.
 * TryBuildRun chains registered segments into one vertical run, using Joins as its adjacency test.
 * The release predicates compare drift against twice MaximumStepUpToFoot. Nothing is kept between
 * calls, so callers pass all harvested state on every call.
 */
using System;
using System.Collections.Generic;
using RenroNor.Ladders;

namespace RenroNor.ConcernedLadders.Domain;

// The portable rules: integrate a requested speed into a bounded height, join
// adjacent run segments, and declare a release.
internal static class LadderRules
{
    internal const float Speed = 1.8f;
    internal const float EndpointTolerance = 0.03f;
    /// <summary>
    /// Caps the chain TryBuildRun may assemble, with the anchor counted, so at most 64 segments are
    /// joined.
    /// </summary>
    internal const int MaximumSegments = 64;
    /// <summary>
    /// Bounds the sample list TryBuildRun will scan at all; a larger list fails before any work.
    /// </summary>
    internal const int MaximumRegisteredSegments = 2048;
    internal const float MaximumFrameSeconds = 0.05f;
    /// <summary>
    /// Both release predicates allow drift up to twice this, 1.5 units.
    /// </summary>
    internal const float MaximumStepUpToFoot = 0.75f;
    /// <summary>
    /// The ball's small upward bias over the ladder line.
    /// </summary>
    internal const float RouteLift = 0.06f;
    /// <summary>
    /// The foot's small bias on a moving run.
    /// </summary>
    internal const float StepLift = 0.3f;
    internal const float BottomExitBand = 0.5f;
    internal static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    /// <summary>
    /// A NaN, infinite, zero or negative step yields 0, and long frames are capped: 0.2 s becomes
    /// 0.05 s, so one hitch moves a climber at most 4.5 × 0.05 = 0.225.
    /// </summary>
    internal static float FrameSeconds(float seconds) =>
        Finite(seconds) && seconds > 0f ? Math.Min(seconds, MaximumFrameSeconds) : 0f;
    internal static float Input(float input, bool overlayOpen)
    {
        const float DeadZone = 0.15f;
        // Example: 0.1 gives 0, 1.4 gives 1 and -0.6 passes unchanged; an open overlay forces 0
        // whatever the input.
        return !overlayOpen && Finite(input) && Math.Abs(input) >= DeadZone ?
            Math.Max(-1f, Math.Min(1f, input)) : 0f;
    }
    internal static float BodyOffset(float radius, float frontFaceDepth)
    {
        if (!Finite(radius) || radius < MaximumFrameSeconds || radius > 1f ||
            !Finite(frontFaceDepth) || frontFaceDepth < 0f || frontFaceDepth > 0.5f)
        {
            throw new ArgumentOutOfRangeException(nameof(radius),
                "The capsule and ladder face must have bounded dimensions.");
        }

        // Example: radius 0.3 and face depth 0.1 give 0.3 + 0.1 + 0.06 = 0.46.
        return radius + frontFaceDepth + RouteLift;
    }
    // height + velocity × seconds, with the velocity clamped and finite, and
    // the result clamped to the climb span.
    internal static float Advance(float height, float velocity, float seconds, float bottom, float top)
    {
        if (!Finite(height) || !Finite(bottom) || !Finite(top) || top < bottom)
        {
            throw new ArgumentOutOfRangeException(nameof(height),
                "The climb span must be finite and ordered.");
        }

        // A NaN or infinite velocity becomes a standstill instead of throwing; height 1 and
        // velocity 10 over 0.02 s give 1 + 4.5 × 0.02 = 1.09 before the span clamp.
        float speed = Finite(velocity) ? Math.Max(-4.5f, Math.Min(4.5f, velocity)) : 0f;
        float advanced = height + speed * FrameSeconds(seconds);
        return Math.Max(bottom, Math.Min(top, advanced));
    }
    // Two adjacent segments form one traversable run when their touching
    // endpoints agree (within EndpointTolerance) and they face the same way.
    internal static bool Joins(in LadderGeometry below, in LadderGeometry above) =>
        below.IsClimbable && above.IsClimbable &&
        Math.Abs(below.Top.Y - above.Bottom.Y) <= EndpointTolerance &&
        below.Top.HorizontalDistanceTo(above.Bottom) <= EndpointTolerance &&
        below.StandingSide.Agreement(above.StandingSide) >= 0.999f;

    // Orders the reachable climbable segments into one endpoint-to-endpoint
    // run. A branching or overlapping topology is rejected: the mover follows
    // one chain and must not choose between ambiguous ladders.
    internal static bool TryBuildRun(
        IReadOnlyList<LadderSample> samples,
        int anchorId,
        out List<int> orderedIds,
        out LadderGeometry run)
    {
        orderedIds = new List<int>();
        run = default;
        if (samples.Count == 0 ||
            samples.Count > MaximumRegisteredSegments) return false;
        int anchor = -1;
        var seen = new HashSet<int>();
        for (int i = 0; i < samples.Count; i++)
        {
            // Any duplicate id or any unclimbable sample fails the whole list, not just the
            // segments near the anchor.
            if (!seen.Add(samples[i].Id) ||
                !samples[i].Geometry.IsClimbable) return false;
            if (samples[i].Id == anchorId) anchor = i;
        }
        if (anchor < 0) return false;

        var ordered = new List<LadderSample> { samples[anchor] };
        var accepted = new HashSet<int> { anchorId };
        // Grows downward first by prepending, then upward by appending; each pass continues until
        // no candidate joins the current end.
        foreach (bool upward in new[] { false, true })
        {
            while (true)
            {
                LadderSample forming = upward
                    ? ordered[ordered.Count - 1]
                    : ordered[0];
                int next = -1;
                for (int i = 0; i < samples.Count; i++)
                {
                    var candidate = samples[i];
                    if (accepted.Contains(candidate.Id)) continue;
                    bool parallel =
                        candidate.Geometry.Bottom.HorizontalDistanceTo(
                            forming.Geometry.Bottom) <= EndpointTolerance &&
                        candidate.Geometry.StandingSide.Agreement(
                            forming.Geometry.StandingSide) >= 0.999f;
                    bool overlapping =
                        candidate.Geometry.Bottom.Y < forming.Geometry.Top.Y - EndpointTolerance &&
                        candidate.Geometry.Top.Y > forming.Geometry.Bottom.Y + EndpointTolerance;
                    // A segment in the same column and facing whose height span overlaps the
                    // current end by more than the tolerance makes the topology ambiguous, even if
                    // it would not join.
                    if (parallel && overlapping) return false;
                    bool matches = upward
                        ? Joins(forming.Geometry, candidate.Geometry)
                        : Joins(candidate.Geometry, forming.Geometry);
                    if (matches)
                    {
                        // A second joining candidate means a branch, so the build fails instead of
                        // picking one.
                        if (next >= 0) return false;
                        next = i;
                    }
                }

                if (next < 0) break;
                if (ordered.Count >= MaximumSegments) return false;
                var nextCandidate = samples[next];
                // Each added segment must stand within tolerance of the anchor's base, so small
                // offsets at each joint cannot add up into a leaning run.
                if (nextCandidate.Geometry.Bottom.HorizontalDistanceTo(
                        samples[anchor].Geometry.Bottom) > EndpointTolerance)
                {
                    return false;
                }
                accepted.Add(nextCandidate.Id);
                if (upward) ordered.Add(nextCandidate);
                else ordered.Insert(0, nextCandidate);
            }
        }

        var first = ordered[0].Geometry;
        var last = ordered[ordered.Count - 1].Geometry;
        // The combined run spans the lowest bottom to the highest top and takes side, width and
        // rung pitch from the lowest segment.
        if (!LadderGeometry.TryMeasure(
                first.Bottom, last.Top, first.StandingSide,
                first.Width, first.RungPitch, out run)) return false;
        // Ids are filled only on success; every failure returns an empty list.
        foreach (var sample in ordered) orderedIds.Add(sample.Id);
        return true;
    }

    // Pure release decision over harvested state.
    internal static bool MustRelease(
        bool enabled, bool owned, bool alive, bool free, bool worldPresent,
        bool segmentsPresent, bool segmentsUnmoved, float drift) =>
        !enabled || !owned || !alive || !free || !worldPresent ||
        !segmentsPresent ||
        !segmentsUnmoved || !Finite(drift) || drift > MaximumStepUpToFoot * 2f;

    /// <summary>
    /// Unlike MustRelease, it ignores the enabled and segment checks and also releases when the
    /// body is kinematic.
    /// </summary>
    internal static bool IsExternalRelease(
        bool owned, bool alive, bool free, bool worldPresent,
        bool kinematic, float drift) =>
        !owned || !alive || !free || !worldPresent ||
        kinematic || !Finite(drift) || drift > MaximumStepUpToFoot * 2f;
}
