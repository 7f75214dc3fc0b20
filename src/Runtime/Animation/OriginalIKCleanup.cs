/*
 * Clears native IK offsets held by a NativeIKLease, through a shared Harmony prefix on
 * CharacterAnimEvent.OnAnimatorIK. Schedule installs the prefix on first use and attaches one
 * component per animator to hold the lease. A static count tracks the components registered. When
 * a restore completes or a component is destroyed, the count drops, and at zero the prefix is
 * removed.
 */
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
    static Harmony _hook;
    static int _count;
    NativeIKLease _lease;
    bool _registered;

    internal static void Schedule(Animator animator, NativeIKLease lease)
    {
        // Without a pending lease there is nothing to restore, so no patch or component is
        // created.
        if (animator == null || !lease.Pending) return;
        Harmony transaction = null;
        try
        {
            if (_hook == null)
            {
                var method = AccessTools.Method(typeof(CharacterAnimEvent), "OnAnimatorIK", new[] { typeof(int) });
                if (method == null) throw new InvalidOperationException("Native IK cleanup callback disappeared.");
                transaction = new Harmony(Owner);
                var prefix = new HarmonyMethod(typeof(OriginalIKCleanup), nameof(BeforeNativeIK)){ priority = Priority.First };
                transaction.Patch(method, prefix: prefix);
                _hook = transaction;
            }
            var cleanup = animator.GetComponent<OriginalIKCleanup>();
            if (cleanup == null) cleanup = animator.gameObject.AddComponent<OriginalIKCleanup>();
            // Each animator holds at most one unfinished lease. The exception leaves the earlier
            // lease in place and reaches the catch below.
            if (cleanup._lease != null && cleanup._lease.Pending)
                throw new InvalidOperationException("A previous rig cleanup must complete before a second lease.");
            cleanup._lease = lease;
            // The count rises once per component, however many leases it receives over time.
            if (!cleanup._registered) { cleanup._registered = true; _count++; }
        }
        catch
        {
            // The patch is removed only when no component depends on it. It is either the
            // installed hook or the one this call just created.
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
        // Only the base layer's callback restores the lease.
        if (layerIndex != 0) return;
        var cleanup = __instance.GetComponent<OriginalIKCleanup>();
        if (cleanup == null || cleanup._lease == null) return;
        var animator = __instance.GetComponent<Animator>();
        if (animator == null) return;   /* keep the runtime's owner anchor for next frame */
        // A failed restore keeps the lease, so it is tried again on the next layer-0 callback.
        try { cleanup._lease.RestoreInIK(animator); } catch { return; }
        cleanup._lease = null;
        cleanup.Unregister();
    }

    void OnDestroy()
    {
        _lease = null;
        Unregister();
    }

    void Unregister()
    {
        if (!_registered) return;
        _registered = false;
        // Clamped so that an extra unregister cannot drive the count below zero.
        _count = Math.Max(0, _count - 1);
        if (_count != 0) return;
        // Failures while unpatching are ignored, and the hook is cleared either way, so the next
        // Schedule installs a fresh one.
        try { _hook?.UnpatchSelf(); } catch { }
        _hook = null;
    }
}
