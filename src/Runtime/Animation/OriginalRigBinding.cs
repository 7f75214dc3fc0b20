/*
 * Captures one player's humanoid rig for ladder IK. Create accepts exactly one valid humanoid
 * Animator that carries a CharacterAnimEvent. The constructor then caches the four limb chains,
 * their reach, and the derived pelvis and shoulder heights. Valid later confirms that the same
 * avatar and controller are still in place and the scale is unchanged. BindBodyInIK records the
 * body pose relative to the player once, and Patch turns a limb index into a world-space contact
 * point.
 */
using System;
using UnityEngine;

namespace RenroNor.ConcernedLadders.Runtime.Animation
{
    internal sealed class OriginalRigBinding
    {
        internal readonly Player Player;
        internal readonly Animator Animator;
        internal readonly CharacterAnimEvent Events;
        internal readonly Transform Hips;
        /// <summary>
        /// Index order shared by Ends, Joints, Roots, Reach and Landmark: 0 left hand, 1 right
        /// hand, 2 left foot, 3 right foot.
        /// </summary>
        internal readonly Transform[] Ends = new Transform[4];
        internal readonly Transform[] Joints = new Transform[4];
        internal readonly Transform[] Roots = new Transform[4];
        internal readonly float[] Reach = new float[4];
        internal readonly float PelvisHeight;
        internal readonly float ShoulderHeight;
        internal readonly Transform[] Landmark = new Transform[4];
        /// <summary>
        /// Instance ids captured at bind time; Valid compares against them to detect a replaced
        /// controller or avatar.
        /// </summary>
        private readonly int _controller;
        private readonly int _avatar;
        private readonly Vector3 _rootScale;

        internal bool BodyBound { get; private set; }
        internal Vector3 BodyFromPelvis { get; private set; }
        internal Quaternion BodyInPlayer { get; private set; }
        internal float LiveBodyTwist { get; private set; }
        internal Vector3 NativePelvisInBody { get; private set; }

        private OriginalRigBinding(Player player, Animator animator, CharacterAnimEvent events)
        {
            Player = player;
            Animator = animator;
            Events = events;
            _controller = animator.runtimeAnimatorController.GetInstanceID();
            _avatar = animator.avatar.GetInstanceID();
            _rootScale = player.transform.lossyScale;
            Hips = Bone(HumanBodyBones.Hips);
            var roots = new[] { HumanBodyBones.LeftUpperArm, HumanBodyBones.RightUpperArm, HumanBodyBones.LeftUpperLeg, HumanBodyBones.RightUpperLeg };
            var joints = new[] { HumanBodyBones.LeftLowerArm, HumanBodyBones.RightLowerArm, HumanBodyBones.LeftLowerLeg, HumanBodyBones.RightLowerLeg };
            var ends = new[] { HumanBodyBones.LeftHand, HumanBodyBones.RightHand, HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot };
            for (int i = 0; i < 4; i++)
            {
                Roots[i] = Bone(roots[i]);
                Joints[i] = Bone(joints[i]);
                Ends[i] = Bone(ends[i]);
                // Reach is the length of the root-to-joint-to-end chain. For example, an upper arm
                // of 0.3 plus a forearm of 0.28 gives 0.58.
                Reach[i] = Vector3.Distance(Roots[i].position, Joints[i].position) + Vector3.Distance(Joints[i].position, Ends[i].position);
                // Any chain shorter than 0.2 or longer than 2 world units rejects the whole rig.
                if (Reach[i] < 0.2f || Reach[i] > 2f) throw new InvalidOperationException("Live humanoid limb dimensions are incompatible.");
            }
            // Finger and toe bones are optional; without them, each landmark falls back to the
            // hand or foot bone itself.
            Landmark[0] = (Animator.GetBoneTransform(HumanBodyBones.LeftMiddleProximal) ?? Ends[0]);
            Landmark[1] = (Animator.GetBoneTransform(HumanBodyBones.RightMiddleProximal) ?? Ends[1]);
            Landmark[2] = (Animator.GetBoneTransform(HumanBodyBones.LeftToes) ?? Ends[2]);
            Landmark[3] = (Animator.GetBoneTransform(HumanBodyBones.RightToes) ?? Ends[3]);
            // Pelvis height is 93% of the shorter leg chain. For example, legs of 0.9 and 0.95
            // give 0.9 × 0.93 = 0.837.
            PelvisHeight = Math.Min(Reach[2], Reach[3]) * 0.93f;
            // Adds the distance from the hips to the midpoint of the two upper arms, measured in
            // the current pose. For example, 0.837 + 0.5 gives 1.337.
            ShoulderHeight = PelvisHeight + Vector3.Distance(Hips.position, (Roots[0].position + Roots[1].position) * 0.5f);
        }

        internal static OriginalRigBinding Create(Player player)
        {
            // A null player raises ArgumentException; every other binding failure raises
            // InvalidOperationException.
            if (player == null) throw new ArgumentException("No current player to bind.");
            Animator animator = null;
            CharacterAnimEvent events = null;
            // Inactive children are included, so a disabled humanoid with CharacterAnimEvent also
            // counts and can trigger the multiple-animator error.
            foreach (Animator candidate in player.GetComponentsInChildren<Animator>(true))
            {
                CharacterAnimEvent candidateEvents = candidate.GetComponent<CharacterAnimEvent>();
                if (candidateEvents == null || !candidate.isHuman || candidate.avatar == null || !candidate.avatar.isValid) continue;
                if (animator != null) throw new InvalidOperationException("Multiple native humanoid Animators; explicit binding is required.");
                animator = candidate; events = candidateEvents;
            }
            if (animator == null || events == null || animator.runtimeAnimatorController == null) throw new InvalidOperationException("No valid native player humanoid/controller was found.");
            return new OriginalRigBinding(player, animator, events);
        }

        internal bool Valid
        {
            get
            {
                // The scale check allows a squared drift below 1e-6, that is, a total change of
                // under 0.001 units.
                return Player != null && Animator != null && Animator.isHuman && Animator.avatar != null && Animator.avatar.isValid &&
                    Animator.avatar.GetInstanceID() == _avatar && Animator.runtimeAnimatorController != null &&
                    Animator.runtimeAnimatorController.GetInstanceID() == _controller &&
                    (Player.transform.lossyScale - _rootScale).sqrMagnitude < 0.000001f;
            }
        }

        internal void BindBodyInIK()
        {
            // Captures only once per binding; later calls leave the first capture untouched.
            if (BodyBound) return;
            Quaternion root = Player.transform.rotation;
            // Body rotation stored in the player's frame rather than in world space.
            BodyInPlayer = Quaternion.Inverse(root) * Animator.bodyRotation;
            // Angle in degrees between the player root's rotation and the body rotation; it is 0
            // when they are aligned.
            LiveBodyTwist = Quaternion.Angle(root, Animator.bodyRotation);
            // BodyFromPelvis and NativePelvisInBody are the same hips-to-body offset with opposite
            // signs, both expressed in the body's local frame.
            BodyFromPelvis = Quaternion.Inverse(Animator.bodyRotation) * (Animator.bodyPosition - Hips.position);
            NativePelvisInBody = Quaternion.Inverse(Animator.bodyRotation) * (Hips.position - Animator.bodyPosition);
            BodyBound = true;
        }

        internal Vector3 Patch(int limb)
        {
            Transform end = Ends[limb];
            Transform landmark = Landmark[limb];
            // Limbs 0 and 1 are hands. The point moves from the hand bone toward the middle-finger
            // base by HandPalmAlong, capped at the real distance. If HandPalmAlong were 0.06 and
            // the landmark 0.1 away, the point lands 0.06 along; with the landmark 0.04 away, it
            // lands on the landmark. When the two nearly coincide, the hand position is used.
            if (limb < 2)
            {
                Vector3 along = landmark.position - end.position;
                float distance = along.magnitude;
                if (distance >= 0.0001f)
                    return end.position + along * (Mathf.Min(ClimbTuning.HandPalmAlong, distance) / distance);
                return end.position;
            }
            // Advance to the foot landmark, then leave the sole gap below it.
            return landmark.position - Vector3.up * ClimbTuning.SoleThickness;
        }

        private Transform Bone(HumanBodyBones bone)
        {
            Transform result = Animator.GetBoneTransform(bone);
            if (result == null) throw new InvalidOperationException("Required humanoid bone missing: " + bone + ".");
            return result;
        }
    }
}
