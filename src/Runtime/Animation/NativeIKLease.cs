/*
 * Tracks the values this code writes into a Unity Animator's IK goals, hints and body pose,
 * together with the values that were there first, so they can be put back. GoalInIK, HintInIK and
 * BodyInIK each capture the current animator values, write new ones and set Pending. ReassertInIK
 * writes the recorded values again. RestoreInIK puts back only those values that still match what
 * was written, so a change made afterwards by another writer survives, and then clears all
 * ownership. Because every call reads or writes Animator IK state, callers use it inside Unity's
 * IK callback.
 */
using UnityEngine;

namespace RenroNor.ConcernedLadders.Runtime.Animation
{
    internal sealed class NativeIKLease
    {
        /// <summary>
        /// "Before" holds what the animator had when the goal was captured, and "Last" holds what
        /// this lease wrote. Both are needed so Restore can tell its own value from a later
        /// overwrite.
        /// </summary>
        private struct Goal
        {
            internal bool Owned;
            internal Vector3 BeforePosition, LastPosition;
            internal Quaternion BeforeRotation, LastRotation;
            internal float BeforeWeight, BeforeRotationWeight, LastWeight, LastRotationWeight;
        }

        private struct Hint
        {
            internal bool Owned;
            internal Vector3 BeforePosition, LastPosition;
            internal float BeforeWeight, LastWeight;
        }

        /// <summary>
        /// Both arrays are indexed by limb in the same LH, RH, LF, RF order as Goals and Hints.
        /// </summary>
        private readonly Goal[] _goals = new Goal[4];
        private readonly Hint[] _hints = new Hint[4];
        /// <summary>
        /// The body pose is tracked separately from the limbs because it has no weight setter of
        /// its own; the weight is folded into the written values.
        /// </summary>
        private bool _bodyOwned;
        private Vector3 _bodyBefore, _bodyLast;
        private Quaternion _rotationBefore, _rotationLast;
        // LH RH LF RF -> Unity AvatarIKGoal.LeftHand/RightHand/LeftFoot/RightFoot.
        internal static readonly AvatarIKGoal[] Goals =
        {
            AvatarIKGoal.LeftHand, AvatarIKGoal.RightHand,
            AvatarIKGoal.LeftFoot, AvatarIKGoal.RightFoot
        };
        /// <summary>
        /// Each hint pairs with the goal at the same index: elbows for the hands, knees for the
        /// feet.
        /// </summary>
        internal static readonly AvatarIKHint[] Hints =
        {
            AvatarIKHint.LeftElbow, AvatarIKHint.RightElbow,
            AvatarIKHint.LeftKnee, AvatarIKHint.RightKnee
        };

        /// <summary>
        /// This flag becomes true after any write with a positive weight and is cleared only by
        /// RestoreInIK.
        /// </summary>
        internal bool Pending { get; private set; }

        /// <summary>
        /// Restore immediately, still inside Unity's native IK callback, wherever the values are
        /// still the ones this lease wrote.
        /// </summary>
        internal void RestoreInIK(Animator animator)
        {
            for (int limb = 0; limb < 4; limb++)
            {
                var goal = _goals[limb];
                if (goal.Owned)
                {
                    var bone = Goals[limb];
                    // When the animator no longer holds the value this lease wrote, something else
                    // changed it later. That value is kept instead of being restored.
                    if (Same(animator.GetIKPosition(bone), goal.LastPosition))
                        animator.SetIKPosition(bone, goal.BeforePosition);
                    if (Same(animator.GetIKRotation(bone), goal.LastRotation))
                        animator.SetIKRotation(bone, goal.BeforeRotation);
                    // Weights are compared within 1e-5 because a read-back float may not equal the
                    // written one exactly.
                    if (Mathf.Abs(animator.GetIKPositionWeight(bone) - goal.LastWeight) < 0.00001f)
                        animator.SetIKPositionWeight(bone, goal.BeforeWeight);
                    if (Mathf.Abs(animator.GetIKRotationWeight(bone) - goal.LastRotationWeight) < 0.00001f)
                        animator.SetIKRotationWeight(bone, goal.BeforeRotationWeight);
                }
                // The slot is cleared even when it was not owned, so the next cycle always starts
                // with nothing owned.
                _goals[limb] = default;

                var hint = _hints[limb];
                if (hint.Owned)
                {
                    var bone = Hints[limb];
                    if (Same(animator.GetIKHintPosition(bone), hint.LastPosition))
                        animator.SetIKHintPosition(bone, hint.BeforePosition);
                    if (Mathf.Abs(animator.GetIKHintPositionWeight(bone) - hint.LastWeight) < 0.00001f)
                        animator.SetIKHintPositionWeight(bone, hint.BeforeWeight);
                }
                _hints[limb] = default;
            }
            // The body pose is restored under the same rule: only where it still equals the
            // blended values that BodyInIK wrote.
            if (_bodyOwned)
            {
                if (Same(animator.bodyPosition, _bodyLast)) animator.bodyPosition = _bodyBefore;
                if (Same(animator.bodyRotation, _rotationLast)) animator.bodyRotation = _rotationBefore;
            }
            _bodyOwned = false;
            Pending = false;
        }

        /// <summary>
        /// Writes the owned goals and hints again, without capturing "before" again and without
        /// touching bodyPosition.
        /// </summary>
        internal void ReassertInIK(Animator animator)
        {
            // This has an effect only between the capture calls and RestoreInIK. After a restore
            // no slot is owned, so nothing is written. The body pose is never written again here.
            for (int limb = 0; limb < 4; limb++)
            {
                var goal = _goals[limb];
                if (goal.Owned)
                {
                    var bone = Goals[limb];
                    animator.SetIKPosition(bone, goal.LastPosition);
                    animator.SetIKRotation(bone, goal.LastRotation);
                    animator.SetIKPositionWeight(bone, goal.LastWeight);
                    animator.SetIKRotationWeight(bone, goal.LastRotationWeight);
                }
                var hint = _hints[limb];
                if (hint.Owned)
                {
                    animator.SetIKHintPosition(Hints[limb], hint.LastPosition);
                    animator.SetIKHintPositionWeight(Hints[limb], hint.LastWeight);
                }
            }
        }

        /// <summary>
        /// A weight of zero or less returns without recording anything, and any record already in
        /// this limb's slot is kept. Calling twice for one limb before a restore captures the first
        /// call's written values as "Before". The rotation weight is always set equal to the
        /// position weight.
        /// </summary>
        internal void GoalInIK(
            Animator animator,
            int limb,
            Vector3 position,
            Quaternion rotation,
            float weight)
        {
            if (weight <= 0f) return;
            var bone = Goals[limb];
            _goals[limb] = new Goal
            {
                Owned = true,
                BeforePosition = animator.GetIKPosition(bone),
                BeforeRotation = animator.GetIKRotation(bone),
                BeforeWeight = animator.GetIKPositionWeight(bone),
                BeforeRotationWeight = animator.GetIKRotationWeight(bone),
                LastPosition = position,
                LastRotation = rotation,
                LastWeight = weight,
                LastRotationWeight = weight
            };
            animator.SetIKPosition(bone, position);
            animator.SetIKRotation(bone, rotation);
            animator.SetIKPositionWeight(bone, weight);
            animator.SetIKRotationWeight(bone, weight);
            Pending = true;
        }

        /// <summary>
        /// This follows the same rules as GoalInIK, but for the elbow or knee hint, which has only
        /// a position and a position weight.
        /// </summary>
        internal void HintInIK(Animator animator, int limb, Vector3 position, float weight)
        {
            if (weight <= 0f) return;
            var bone = Hints[limb];
            _hints[limb] = new Hint
            {
                Owned = true,
                BeforePosition = animator.GetIKHintPosition(bone),
                BeforeWeight = animator.GetIKHintPositionWeight(bone),
                LastPosition = position,
                LastWeight = weight
            };
            animator.SetIKHintPosition(bone, position);
            animator.SetIKHintPositionWeight(bone, weight);
            Pending = true;
        }

        /// <summary>
        /// The body is blended from its current pose toward the target by the weight. For example,
        /// weight 0.5 with a current y of 1.0 and a target y of 1.2 writes y = 1.1. Vector3.Lerp
        /// and Quaternion.Slerp clamp t to 0..1, so any weight above 1 acts as 1.
        /// </summary>
        internal void BodyInIK(Animator animator, Vector3 position, Quaternion rotation, float weight)
        {
            if (weight <= 0f) return;
            _bodyBefore = animator.bodyPosition;
            _rotationBefore = animator.bodyRotation;
            _bodyLast = Vector3.Lerp(_bodyBefore, position, weight);
            _rotationLast = Quaternion.Slerp(_rotationBefore, rotation, weight);
            animator.bodyPosition = _bodyLast;
            animator.bodyRotation = _rotationLast;
            _bodyOwned = true;
            Pending = true;
        }

        /// <summary>
        /// The squared distance must be under 1e-8, which means the positions are closer than 1e-4
        /// units.
        /// </summary>
        private static bool Same(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 0.00000001f;
        /// <summary>
        /// The absolute dot product treats q and -q as the same rotation, since both describe one
        /// orientation.
        /// </summary>
        private static bool Same(Quaternion a, Quaternion b) => Mathf.Abs(Quaternion.Dot(a, b)) > 0.999999f;
    }
}
