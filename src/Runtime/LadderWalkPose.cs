/*
 * Makes the player's synced animator look like walking while on a ladder. Begin caches the
 * ZSyncAnimation. Apply writes vertical speed as forward speed and forces grounded, not falling
 * and not in water. Clear can zero the pose before dropping the reference. After the first
 * exception, Apply stops writing until Begin is called again.
 */
using System;
using RenroNor.Diagnostics;
using UnityEngine;

namespace RenroNor.ConcernedLadders.Runtime
{
    // A small temporary pose, not a player controller: Valheim still owns collision and position.
    internal sealed class LadderWalkPose
    {
        private ZSyncAnimation _animation; private bool _failed; private readonly Action<string> _log;
        private static readonly int Forward = ZSyncAnimation.GetHash("forward_speed");
        private static readonly int Sideways = ZSyncAnimation.GetHash("sideway_speed");
        private static readonly int Turning = ZSyncAnimation.GetHash("turn_speed");
        private static readonly int InWater = ZSyncAnimation.GetHash("inWater");
        private static readonly int OnGround = ZSyncAnimation.GetHash("onGround");
        private static readonly int Falling = ZSyncAnimation.GetHash("falling");
        internal LadderWalkPose(Action<string> log) { _log = log; }
        internal void Begin(Player player) { _animation = player.GetComponent<ZSyncAnimation>(); _failed = false; }
        internal void Apply(float verticalSpeed)
        {
            if (_animation == null || _failed) return;
            try
            {
                // The speed is clamped to ±1.8; for example, 3 is written as 1.8 and -5 as -1.8.
                _animation.SetFloat(Forward, Mathf.Clamp(verticalSpeed, -1.8f, 1.8f));
                _animation.SetFloat(Sideways, 0f); _animation.SetFloat(Turning, 0f);
                _animation.SetBool(InWater, false); _animation.SetBool(OnGround, true); _animation.SetBool(Falling, false);
            }
            catch (Exception exception)
            {
                _failed = true;
                _log("Ladder walking pose unavailable (" + SafeFailure.Brief(exception) + "); movement remains available.");
            }
        }
        internal void Clear(bool resetOwnedAnimation = true)
        {
            // Apply(0f) runs before the reference is dropped, so the zeroed pose is actually
            // written, unless an earlier failure already stopped Apply.
            if (resetOwnedAnimation) Apply(0f);
            _animation = null;
        }
    }
}
