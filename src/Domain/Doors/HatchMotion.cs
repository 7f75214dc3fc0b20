using System;

namespace RenroNor.ConcernedLadders.Domain.Doors
{
    // How a hatch's lid comes up, and where it may stop. The lid moves in small steps
    // and stops before any pose that is occupied.
    internal static class HatchMotion
    {
        internal const float MinimumSwingSeconds = 0.1f;
        internal const float MaximumSwingSeconds = 5f;
        internal const float MaximumStepSeconds = 0.05f;

        // The largest angle change per sub-step, and the ease's steepest slope.
        internal const float MaximumAngleStepDegrees = 5f;
        internal const float MaximumEaseSlope = 1.5f;

        internal const float QuerySkinMetres = 0.01f;

        // The most sub-steps one frame is cut into.
        internal const int MaximumSubSteps = 32;

        // How many poses the settle pass tries between the two ends.
        internal const int SettleScanPoses = 18;

        internal static bool IsOpenState(int nativeState)
        {
            // Any non-zero state counts as open.
            return nativeState != 0;
        }

        // 0 at rest, 1 wide open, and easing in and out between them.
        internal static float Ease(float progress)
        {
            float t = Clamp01(progress);
            // This is smoothstep. Its slope peaks at 1.5 at t 0.5, which MaximumEaseSlope matches.
            // For example, Ease(0.5) is 0.5, or 45°.
            return t * t * (3f - 2f * t);
        }

        internal static float Angle(float progress)
        {
            return HatchGeometry.OpenAngleDegrees * Ease(progress);
        }

        // Advances towards the target by the elapsed time over the swing time. A zero or
        // invalid time step does not move the lid.
        internal static float Proposed(float progress, bool open, float seconds, float swingSeconds)
        {
            float p = Clamp01(progress);
            float stepSeconds = StepSeconds(seconds);
            // The step is capped at 0.05 s and the swing is held to 0.1..5 s. For example, a 2 s
            // swing advances 0.025 per frame at most.
            float maximum = stepSeconds / ClampSwing(swingSeconds);
            return open ? Math.Min(1f, p + maximum) : Math.Max(0f, p - maximum);
        }

        // The number of sub-steps the proposal is cut into: each may change the
        // angle by at most MaximumAngleStepDegrees.
        internal static int SubSteps(float progress, float proposed)
        {
            float change = Math.Abs(Clamp01(proposed) - Clamp01(progress));
            if (change <= 0f) return 0;

            double angleChange = change * MaximumEaseSlope * HatchGeometry.OpenAngleDegrees;
            // This bounds the angle change by the steepest slope. A change of 0.025 bounds to
            // 0.025*1.5*90 = 3.375° and takes 1 step. The largest change per call, 0.5, takes 14
            // steps, so the cap of 32 is not reached. The epsilon keeps an exact multiple from
            // adding a step.
            int steps = (int)Math.Ceiling(angleChange / MaximumAngleStepDegrees - 1e-06);
            return Math.Max(1, Math.Min(MaximumSubSteps, steps));
        }

        // Where sub-step number `step` of `count` asks for, between the current
        // position and the proposal, and exactly the proposal at the end.
        internal static float SubStep(float progress, float proposed, int step, int count)
        {
            float p = Clamp01(progress);
            float t = Clamp01(proposed);
            // The last step returns the proposal exactly, so rounding never leaves the lid short.
            if (count <= 0 || step >= count) return t;
            if (step <= 0) return p;
            return p + (t - p) * step / count;
        }

        // An occupied pose waits without moving rather than backing off.
        internal static float Advance(float progress, float proposed, bool proposedPoseOccupied)
        {
            float p = Clamp01(progress);
            return proposedPoseOccupied ? p : Clamp01(proposed);
        }

        // One call per server frame.
        internal static float Step<TProbe>(
            float progress, bool open, float seconds, float swingSeconds, TProbe probe)
            where TProbe : IHatchOccupancy
        {
            float current = Clamp01(progress);
            float proposed = Proposed(current, open, seconds, swingSeconds);
            int count = SubSteps(current, proposed);

            float walked = current;
            // The walk stops at the first occupied pose and keeps the last free one.
            for (int i = 1; i <= count; i++)
            {
                float pose = SubStep(current, proposed, i, count);
                bool occupied = probe.Occupied(Angle(pose));
                walked = Advance(walked, pose, occupied);
                if (occupied) break;
            }
            return walked;
        }

        // Where a state change settles. The target end is preferred, then the other end.
        internal static float Settle<TProbe>(bool open, TProbe probe)
            where TProbe : IHatchOccupancy
        {
            float destination = open ? 1f : 0f;
            // The ends are tried first, in this order.
            if (!probe.Occupied(Angle(destination))) return destination;

            float other = 1f - destination;
            if (!probe.Occupied(Angle(other))) return other;

            // Both ends are occupied: scan the poses in between, starting from the
            // target end.
            for (int i = 1; i < SettleScanPoses; i++)
            {
                // Poses sit 5° apart, 1 to 17, and the ends are skipped because they were already
                // tried. Opening scans 85°, 80°, …; closing scans 5°, 10°, ….
                float degrees = HatchGeometry.OpenAngleDegrees * i / SettleScanPoses;
                // The poses are even in angle, not in progress, so each one is mapped back through
                // the ease.
                float progress = ProgressForAngle(open ? HatchGeometry.OpenAngleDegrees - degrees : degrees);
                if (!probe.Occupied(Angle(progress))) return progress;
            }

            // Every pose was occupied: the target end it is.
            return destination;
        }

        // Where a swing stands when its ease reads this many degrees. Ease is monotone,
        // so bisecting it finds the progress.
        internal static float ProgressForAngle(float angleDegrees)
        {
            float degrees = Math.Max(0f, Math.Min(
                HatchGeometry.OpenAngleDegrees, float.IsNaN(angleDegrees) ? 0f : angleDegrees));
            float low = 0f, high = 1f;
            // Forty halvings narrow the interval to 2^-40, finer than float precision.
            for (int i = 0; i < 40; i++)
            {
                float mid = (low + high) * 0.5f;
                if (Angle(mid) < degrees) low = mid; else high = mid;
            }
            return (low + high) * 0.5f;
        }

        // Mid-swing.
        internal static bool IsMoving(float progress, bool open)
        {
            float p = Clamp01(progress);
            return open ? p < 1f : p > 0f;
        }

        /// <summary>
        /// A passage only when commanded open and fully open. Mid-swing the lid is neither a
        /// passage nor a landing.
        /// </summary>
        internal static bool IsPassage(float progress, bool open)
        {
            return open && Clamp01(progress) >= 1f;
        }

        internal static bool IsLanding(float progress, bool open)
        {
            return !open && Clamp01(progress) <= 0f;
        }

        private static float StepSeconds(float seconds)
        {
            // A time that is NaN, infinite or not positive moves nothing. A long frame still moves
            // at most 0.05 s.
            return float.IsNaN(seconds) || float.IsInfinity(seconds) || seconds <= 0f
                ? 0f
                : Math.Min(seconds, MaximumStepSeconds);
        }

        private static float ClampSwing(float swingSeconds)
        {
            // A swing time that is NaN or infinite falls back to the slowest swing, 5 s.
            return float.IsNaN(swingSeconds) || float.IsInfinity(swingSeconds)
                ? MaximumSwingSeconds
                : Math.Max(MinimumSwingSeconds, Math.Min(MaximumSwingSeconds, swingSeconds));
        }

        private static float Clamp01(float value)
        {
            return float.IsNaN(value) ? 0f : Math.Max(0f, Math.Min(1f, value));
        }
    }
}
