/*
 * Defers restoring a NativeIKLease until the animator's own IK callback runs. Schedule attaches
 * one cleanup component per animator and, on first use, installs a Harmony prefix on
 * CharacterAnimEvent.OnAnimatorIK. When that prefix sees layer 0 on an animator whose component
 * holds a lease, it calls RestoreInIK, drops the lease and unregisters the component. A static
 * count of registered components, shared by every instance, decides when the patch is removed
 * again. Destroying a component unregisters it too.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RenroNor.ConcernedLadders.Runtime.Animation
{
    /// <summary>Restores the overlay inside Valheim's own OnAnimatorIK call, then unregisters itself.</summary>
    internal sealed class OriginalIKCleanup : MonoBehaviour
    {
        /// <summary>
        /// Harmony id for the patch; UnpatchSelf removes only the patches made under this id.
        /// </summary>
        private const string Owner = "com.renronor.valheim.concernedladders.original-ik-cleanup";
        private static Harmony _hook;
        /// <summary>
        /// Number of components currently registered. The shared patch is removed when this count
        /// returns to zero.
        /// </summary>
        private static int _count;
        private NativeIKLease _lease;
        private bool _registered;

        internal static void Schedule(Animator animator, NativeIKLease lease)
        {
            // A missing animator, or a lease with nothing pending, makes scheduling a no-op.
            if (animator == null || !lease.Pending) return;
            Harmony patch = null;
            try
            {
                if (_hook == null)
                {
                    MethodInfo method = AccessTools.Method(typeof(CharacterAnimEvent), "OnAnimatorIK", new[] { typeof(int) });
                    if (method == null) throw new InvalidOperationException("Native IK cleanup callback disappeared.");
                    patch = new Harmony(Owner);
                    var prefix = new HarmonyMethod(typeof(OriginalIKCleanup), "BeforeNativeIK")
                    {
                        priority = Priority.First
                    };
                    patch.Patch(method, prefix: prefix);
                    _hook = patch;
                }
                OriginalIKCleanup cleanup = animator.GetComponent<OriginalIKCleanup>();
                if (cleanup == null) cleanup = animator.gameObject.AddComponent<OriginalIKCleanup>();
                // Each animator holds one pending lease at a time, so a second lease throws while
                // the first is still waiting.
                if (cleanup._lease != null && cleanup._lease.Pending)
                    throw new InvalidOperationException("A previous rig cleanup must complete before a second lease.");
                cleanup._lease = lease;
                if (!cleanup._registered)
                {
                    cleanup._registered = true;
                    _count++;
                }
            }
            catch
            {
                // On failure the patch is torn down only if no component is registered, so
                // animators that are already waiting keep the hook. The patch local covers the
                // case where Patch threw before _hook was assigned.
                if (_count == 0)
                {
                    try { (_hook ?? patch)?.UnpatchSelf(); } catch (Exception) { }
                    _hook = null;
                }
                throw;
            }
        }

        private static void BeforeNativeIK(CharacterAnimEvent __instance, int layerIndex)
        {
            // Only the base layer triggers the restore, so it runs once per IK pass even when
            // several layers invoke OnAnimatorIK.
            if (layerIndex != 0) return;
            OriginalIKCleanup cleanup = __instance.GetComponent<OriginalIKCleanup>();
            if (cleanup == null || cleanup._lease == null) return;
            Animator animator = __instance.GetComponent<Animator>();
            if (animator == null) return;
            // If restoring throws, the lease and the registration are both kept, so the next
            // layer-0 IK pass retries.
            try { cleanup._lease.RestoreInIK(animator); }
            catch (Exception) { return; }
            cleanup._lease = null;
            cleanup.Unregister();
        }

        private void OnDestroy()
        {
            _lease = null;
            Unregister();
        }

        private void Unregister()
        {
            if (!_registered) return;
            _registered = false;
            // The count is clamped at zero so that extra unregistrations cannot drive it negative.
            _count = Math.Max(0, _count - 1);
            if (_count != 0) return;
            try { _hook?.UnpatchSelf(); }
            catch (Exception) { }
            _hook = null;
        }
    }
}
