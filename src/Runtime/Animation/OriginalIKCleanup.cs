using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;

namespace RenroNor.ConcernedLadders.Runtime.Animation;

/// Removes only lease-owned offsets in a prefix that runs before the native
/// OnAnimatorIK callback. Any schedule/install failure unpatches immediately.
internal sealed class OriginalIKCleanup : MonoBehaviour
{
    const string Owner = "com.renronor.valheim.concernedladders.original-ik-cleanup";
    /// <summary>
    /// One patch serves every rig. The first Schedule installs _hook, and _count counts registered
    /// components, not leases. The patch is removed when the count falls to zero.
    /// </summary>
    static Harmony _hook;
    static int _count;
    NativeIKLease _lease;
    bool _registered;

    internal static void Schedule(Animator animator, NativeIKLease lease)
    {
        // A null animator or a lease with nothing pending schedules nothing and installs no patch.
        if (animator == null || !lease.Pending) return;
        Harmony transaction = null;
        try
        {
            if (_hook == null)
            {
                var method = AccessTools.Method(typeof(CharacterAnimEvent), "OnAnimatorIK", new[] { typeof(int) });
                if (method == null) throw new InvalidOperationException("Native IK cleanup callback disappeared.");
                transaction = new Harmony(Owner);
                // Priority.First puts this prefix ahead of other prefixes on the same method, so
                // offsets are cleared before those prefixes run and before the original body.
                var prefix = new HarmonyMethod(typeof(OriginalIKCleanup), nameof(BeforeNativeIK)){ priority = Priority.First };
                transaction.Patch(method, prefix: prefix);
                // _hook is set only after Patch succeeds. Until then the catch below unpatches
                // through transaction.
                _hook = transaction;
            }
            var cleanup = animator.GetComponent<OriginalIKCleanup>();
            if (cleanup == null) cleanup = animator.gameObject.AddComponent<OriginalIKCleanup>();
            // Each rig holds one pending lease at a time. A second Schedule before the first lease
            // is restored throws, and the hook stays if other rigs are still registered.
            if (cleanup._lease != null && cleanup._lease.Pending)
                throw new InvalidOperationException("A previous rig cleanup must complete before a second lease.");
            cleanup._lease = lease;
            if (!cleanup._registered) { cleanup._registered = true; _count++; }
        }
        catch
        {
            // The hook is removed only when no rig is registered, so a failure here cannot strip
            // the patch from rigs still waiting.
            if (_count == 0)
            {
                try { (_hook ?? transaction)?.UnpatchSelf(); } catch (Exception cleanupFailure) { IKRestoreDiagnostics.Retain("global hook cleanup", cleanupFailure); }
                _hook = null;
            }
            throw;
        }
    }

    static void BeforeNativeIK(CharacterAnimEvent __instance, int layerIndex)
    {
        // Only the base layer's callback restores, so a rig restores at most once per IK pass.
        if (layerIndex != 0) return;
        var cleanup = __instance.GetComponent<OriginalIKCleanup>();
        if (cleanup == null || cleanup._lease == null) return;
        var animator = __instance.GetComponent<Animator>();
        if (animator == null) return;   /* keep the runtime's owner anchor for next frame */
        // If restore throws, the lease stays and is tried again on the next base-layer callback.
        try { cleanup._lease.RestoreInIK(animator); } catch { return; }
        // The lease is cleared only after a successful restore. Unregistering the last rig removes
        // the patch.
        cleanup._lease = null;
        cleanup.Unregister();
    }

    void OnDestroy()
    {
        // A destroyed rig drops its lease unrestored and releases its count.
        _lease = null;
        Unregister();
    }

    void Unregister()
    {
        if (!_registered) return;
        _registered = false;
        // The clamp keeps the count from going negative. Once it reaches zero, the next Schedule
        // installs the patch again.
        _count = Math.Max(0, _count - 1);
        if (_count != 0) return;
        try { _hook?.UnpatchSelf(); } catch { }
        _hook = null;
    }
}

/// A bind-time snapshot of native player humanoid topology.
internal sealed class OriginalRigBinding
{
    internal readonly Player Player;
    internal readonly Animator Animator;
    internal readonly CharacterAnimEvent Events;
    internal readonly Transform[] Ends = new Transform[4];
    internal readonly Transform[] Joints = new Transform[4];
    internal readonly Transform[] Roots = new Transform[4];
    internal readonly Transform Hips;
    internal readonly float[] Reach = new float[4];
    internal readonly Transform[] Landmark = new Transform[4];
    internal readonly float PelvisHeight;
    internal readonly float ShoulderHeight;
    readonly int _controller;
    readonly int _avatar;
    readonly Vector3 _rootScale;
    internal bool BodyBound { get; private set; }
    internal Vector3 BodyFromPelvis { get; private set; }
    internal Quaternion BodyInPlayer { get; private set; }
    internal float LiveBodyTwist { get; private set; }
    internal Vector3 NativePelvisInBody { get; private set; }

    OriginalRigBinding(Player player, Animator animator, CharacterAnimEvent events)
    {
        Player = player; Animator = animator; Events = events;
        // Valid compares against these instance IDs and the lossy scale. A swapped controller or
        // avatar, or a rescaled player, makes the binding stale.
        _controller = animator.runtimeAnimatorController.GetInstanceID();
        _avatar = animator.avatar.GetInstanceID();
        _rootScale = player.transform.lossyScale;
        Hips = Bone(HumanBodyBones.Hips);
        var ends = new[] { HumanBodyBones.LeftHand, HumanBodyBones.RightHand, HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot };
        var joints = new[] { HumanBodyBones.LeftLowerArm, HumanBodyBones.RightLowerArm, HumanBodyBones.LeftLowerLeg, HumanBodyBones.RightLowerLeg };
        var roots = new[] { HumanBodyBones.LeftUpperArm, HumanBodyBones.RightUpperArm, HumanBodyBones.LeftUpperLeg, HumanBodyBones.RightUpperLeg };
        for (int i = 0; i < 4; i++)
        {
            Roots[i] = Bone(roots[i]); Joints[i] = Bone(joints[i]); Ends[i] = Bone(ends[i]);
            // Reach is the straight-limb length, upper segment plus lower, e.g. 0.31 + 0.29 = 0.6.
            // Any limb outside 0.2 to 2 rejects the whole rig.
            Reach[i] = Vector3.Distance(Roots[i].position, Joints[i].position) +
                       Vector3.Distance(Joints[i].position, Ends[i].position);
            if (Reach[i] < 0.2f || Reach[i] > 2f) throw new InvalidOperationException("Live humanoid limb dimensions are incompatible.");
        }
        // Finger and toe bones are optional in a humanoid avatar. Without one, the landmark falls
        // back to the hand or foot bone.
        Landmark[0] = animator.GetBoneTransform(HumanBodyBones.LeftMiddleProximal) ?? Ends[0];
        Landmark[1] = animator.GetBoneTransform(HumanBodyBones.RightMiddleProximal) ?? Ends[1];
        Landmark[2] = animator.GetBoneTransform(HumanBodyBones.LeftToes) ?? Ends[2];
        Landmark[3] = animator.GetBoneTransform(HumanBodyBones.RightToes) ?? Ends[3];
        // The shorter leg sets the height: reaches of 0.90 and 0.92 give 0.90 × 0.93 = 0.837.
        // Shoulder height adds the hips-to-shoulder-midpoint distance, e.g. 0.837 + 0.45 = 1.287.
        PelvisHeight = Math.Min(Reach[2], Reach[3]) * 0.93f;
        ShoulderHeight = PelvisHeight + Vector3.Distance(Hips.position, (Roots[0].position + Roots[1].position) * 0.5f);
    }

    internal static OriginalRigBinding Create(Player player)
    {
        if (player == null) throw new ArgumentException("No current player to bind.");
        // Equipment items contain their own humanoid Animators. Bind only the
        // native player surface, excluding native special-effect graphs.
        Animator animator = null; CharacterAnimEvent events = null;
        // Inactive children are included, so a hidden second humanoid with a CharacterAnimEvent
        // still counts.
        foreach (var candidate in player.GetComponentsInChildren<Animator>(true))
        {
            var candidateEvents = candidate.GetComponent<CharacterAnimEvent>();
            if (candidateEvents == null || !candidate.isHuman || candidate.avatar == null || !candidate.avatar.isValid) continue;
            // Exactly one candidate is required. When several match, none is picked.
            if (animator != null) throw new InvalidOperationException("Multiple native humanoid Animators; explicit binding is required.");
            animator = candidate; events = candidateEvents;
        }
        if (animator == null || events == null || animator.runtimeAnimatorController == null)
            throw new InvalidOperationException("No valid native player humanoid/controller was found.");
        return new OriginalRigBinding(player, animator, events);
    }

    /// <summary>
    /// Scale counts as unchanged while the squared difference stays below 1e-6, i.e. under 0.001 in
    /// length.
    /// </summary>
    internal bool Valid => Player != null && Animator != null && Animator.isHuman &&
        Animator.avatar != null && Animator.avatar.isValid && Animator.avatar.GetInstanceID() == _avatar &&
        Animator.runtimeAnimatorController != null && Animator.runtimeAnimatorController.GetInstanceID() == _controller &&
        (Player.transform.lossyScale - _rootScale).sqrMagnitude < 1e-6f;

    internal void BindBodyInIK()
    {
        // Values are captured once. Later calls keep the first values until a new binding is
        // created.
        if (BodyBound) return;
        var playerRotation = Player.transform.rotation;
        BodyInPlayer = Quaternion.identity;
        LiveBodyTwist = Quaternion.Angle(playerRotation, Animator.bodyRotation);
        // Both offsets are hips-to-body deltas in the body's frame, one the negation of the other.
        // LiveBodyTwist is in degrees.
        BodyFromPelvis = Quaternion.Inverse(Animator.bodyRotation) * (Animator.bodyPosition - Hips.position);
        NativePelvisInBody = Quaternion.Inverse(Animator.bodyRotation) * (Hips.position - Animator.bodyPosition);
        BodyBound = true;
    }

    internal Vector3 Patch(int limb)
    {
        var end = Ends[limb]; var target = Landmark[limb];
        // Limbs 0 and 1 are hands and 2 and 3 are feet, following the order of the bone arrays.
        if (limb < 2)
        {
            var offset = target.position - end.position; var length = offset.magnitude;
            // The hand point moves toward the knuckle by at most HandPalmAlong. With the knuckle
            // 0.1 away and a tuning of 0.04, it lands 0.04 along. Below 0.0001 the hand position
            // is returned, which avoids dividing by a near-zero length.
            return length < 0.0001f ? end.position : end.position + offset * (Mathf.Min(ClimbTuning.HandPalmAlong, length) / length);
        }
        // Feet use the toe landmark, lowered along world up by the sole thickness.
        return target.position - Vector3.up * ClimbTuning.SoleThickness;
    }

    Transform Bone(HumanBodyBones bone)
    { var value = Animator.GetBoneTransform(bone); if (value == null) throw new InvalidOperationException("Required humanoid bone missing: " + bone + "."); return value; }
}
