/*
 * Sets the local player's locomotion animator parameters while on a ladder, so the walk animation
 * runs at a speed driven by vertical speed. Begin fetches ZSyncAnimation and clears the failure
 * flag. Apply writes the parameters. Clear can write an idle pose first and then drops the
 * reference. The first exception in Apply disables posing until the next Begin.
 */
using System;
using UnityEngine;

namespace RenroNor.ConcernedLadders.Runtime
{
    /// <summary>
    /// Drives the walking animation parameters of the local player while on a ladder. Any
    /// failure to set them disables the pose and movement proceeds unposed.
    /// </summary>
    internal sealed class LadderWalkPose
    {
        private ZSyncAnimation _animation;
        private bool _failed;
        private readonly Action<string> _log;

        private static readonly int Forward = ZSyncAnimation.GetHash("forward_speed");
        private static readonly int Sideways = ZSyncAnimation.GetHash("sideway_speed");
        private static readonly int Turning = ZSyncAnimation.GetHash("turn_speed");
        private static readonly int InWater = ZSyncAnimation.GetHash("inWater");
        private static readonly int OnGround = ZSyncAnimation.GetHash("onGround");
        private static readonly int Falling = ZSyncAnimation.GetHash("falling");

        internal LadderWalkPose(Action<string> log) { _log = log; }

        internal void Begin(Player player)
        {
            _animation = player.GetComponent<ZSyncAnimation>();
            _failed = false;
        }

        internal void Apply(float verticalSpeed)
        {
            if (_animation == null || _failed) return;
            try
            {
                // Speed is clamped to ±1.8. For example, 2.5 becomes 1.8 and -3 becomes -1.8.
                _animation.SetFloat(Forward, Mathf.Clamp(verticalSpeed, -1.8f, 1.8f));
                _animation.SetFloat(Sideways, 0.0f);
                _animation.SetFloat(Turning, 0.0f);
                // The water, ground and falling flags are forced to grounded values on every call,
                // along with zero sideways and turning speed.
                _animation.SetBool(InWater, false);
                _animation.SetBool(OnGround, true);
                _animation.SetBool(Falling, false);
            }
            catch (Exception error)
            {
                _failed = true;
                _log("Ladder walking pose unavailable (" +
                     RenroNor.Diagnostics.SafeFailure.Brief(error) +
                     "); movement remains available.");
            }
        }

        /// <summary>
        /// Apply(0) has to run before the reference is cleared, because it does nothing once
        /// _animation is null. If Begin never ran, or posing has failed, the idle write is skipped.
        /// </summary>
        internal void Clear(bool resetOwnedAnimation = true)
        {
            // Clear idle explicitly at ladder release.
            if (resetOwnedAnimation) Apply(0.0f);
            _animation = null;
        }
    }
}
