/*
 * Recognises earth fill blocks by their exact prefab name, turns a placed block into a FillBlock
 * spanning from its position upward by its y scale, and spawns new blocks scaled to each block's
 * height. EarthFillTerrainTools installs two Harmony prefixes. One runs before a terrain
 * operation's Awake: a sphere query on the piece layer collects fill blocks, and
 * ExcavationClearing.RemoveFill destroys them. The other runs before Destructible.Damage and lets
 * the local player's hits on fill through only where ward access is granted. The prefixes share
 * static buffers that are emptied around each use, so Install must run before the game calls them,
 * and Dispose unpatches.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using RenroNor.ConcernedLadders.Domain.Excavation;
using RenroNor.Diagnostics;
using UnityEngine;

namespace RenroNor.ConcernedLadders.Excavation
{
    /// <summary>
    /// Recognises earth fill blocks by their prefab name, reads the extent of one and places new ones.
    /// </summary>
    internal static class EarthFillPlacement
    {
        internal static bool IsFill(GameObject target)
        {
            // String equality here is ordinal and case-sensitive; a null target returns false
            // instead of throwing.
            return target != null && Utils.GetPrefabName(target) == "tcc_earth_fill";
        }

        /// <summary>
        /// No null check, so the caller must pass a live block.
        /// </summary>
        internal static FillBlock Read(GameObject block)
        {
            Vector3 at = block.transform.position;
            // The bottom is the position's y and the top adds the local y scale: a block at y=10
            // with scale 2.5 spans 10 to 12.5.
            return new FillBlock(EarthFill.CellAt(at.x, at.z), at.y, at.y + block.transform.localScale.y);
        }

        /// <summary>
        /// The placed list is appended to but never cleared, and the return value counts only
        /// blocks handled in this call.
        /// </summary>
        internal static int Place(GameObject prefab, IReadOnlyList<FillBlock> blocks, List<FillBlock> placed)
        {
            int count = 0;
            foreach (FillBlock block in blocks)
            {
                // The negated comparison also skips NaN heights, along with zero and negative
                // ones.
                if (!(block.Height > 0f)) continue;
                (float x, float y, float z) = EarthFill.Origin(in block);
                ZNetView view = UnityEngine.Object.Instantiate(prefab, new Vector3(x, y, z), Quaternion.identity)
                    .GetComponent<ZNetView>();
                // Width and depth stay 1, so only height varies between blocks. The block is still
                // recorded and counted when the prefab has no ZNetView, and is then left at the
                // prefab's own scale.
                if (view != null) view.SetLocalScale(new Vector3(1f, block.Height, 1f));
                placed.Add(block);
                count++;
            }
            return count;
        }
    }

    /// <summary>
    /// Lets terrain tools clear the earth fill blocks they reach, and lets the local player damage a fill
    /// block only where the ward grants access.
    /// </summary>
    internal sealed class EarthFillTerrainTools : IDisposable
    {
        /// <summary>
        /// Shared buffer for the overlap query: OverlapSphereNonAlloc reports at most 128 colliders
        /// per terrain operation, and any beyond that are not seen.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[128];
        private static readonly List<GameObject> Found = new List<GameObject>();
        /// <summary>
        /// Several colliders can belong to one block, so Seen drops repeats while Found keeps the
        /// discovery order.
        /// </summary>
        private static readonly HashSet<GameObject> Seen = new HashSet<GameObject>();
        /// <summary>
        /// The layer mask is looked up lazily on the first terrain operation. Zero means it has not
        /// been fetched yet.
        /// </summary>
        private static int _mask;
        private static Action<string> _log;
        /// <summary>
        /// After the first failure has been logged, later failures stay silent. Dispose does not
        /// reset this flag.
        /// </summary>
        private static bool _faultLogged;
        private Harmony _harmony;

        /// <summary>
        /// Both target methods are resolved before anything is patched, so a mismatch returns false
        /// with nothing changed. _log is set before patching because the prefixes log through it.
        /// </summary>
        internal bool Install(string harmonyId, Action<string> log)
        {
            try
            {
                MethodInfo awake = AccessTools.Method(typeof(TerrainOp), "Awake");
                MethodInfo damage = AccessTools.Method(typeof(Destructible), "Damage", new[] { typeof(HitData) });
                if (awake == null || damage == null)
                {
                    log("Earth fill: the installed game's terrain tools did not match; the hoe and pickaxe do not clear"
                        + " earth blocks.");
                    return false;
                }
                _log = log;
                _harmony = new Harmony(harmonyId);
                _harmony.Patch(awake, prefix: new HarmonyMethod(typeof(EarthFillTerrainTools),
                    nameof(BeforeTerrainOp)));
                _harmony.Patch(damage, prefix: new HarmonyMethod(typeof(EarthFillTerrainTools),
                    nameof(BeforeDamage)));
                return true;
            }
            catch (Exception e)
            {
                log("Earth fill: terrain tools unavailable (" + SafeFailure.Brief(e)
                    + "); the hammer still removes earth blocks.");
                // Dispose removes whichever patch was already applied before the exception.
                Dispose();
                return false;
            }
        }

        // Before a terrain operation changes the ground, the fill blocks within its reach are removed.
        private static void BeforeTerrainOp(TerrainOp __instance)
        {
            try
            {
                // Nothing is cleared when the game has terrain operations switched off.
                if (TerrainOp.m_forceDisableTerrainOps || __instance == null) return;
                TerrainOp.Settings settings = __instance.m_settings;
                // The reach comes from the tool's prefab name and its level, raise and smooth
                // settings. A zero, negative or NaN radius clears nothing.
                float radius = EarthFill.ClearRadius(Utils.GetPrefabName(__instance.gameObject),
                    settings.m_level, settings.m_levelRadius,
                    settings.m_raise, settings.m_raiseRadius,
                    settings.m_smooth, settings.m_smoothRadius);
                if (!(radius > 0f)) return;
                if (_mask == 0) _mask = LayerMask.GetMask("piece");
                // ClearMargin widens the query beyond the tool's own radius.
                int count = Physics.OverlapSphereNonAlloc(__instance.transform.position, radius + EarthFill.ClearMargin,
                    Hits, _mask, QueryTriggerInteraction.Ignore);
                Found.Clear();
                Seen.Clear();
                for (int i = 0; i < count; i++)
                {
                    Collider overlap = Hits[i];
                    // The slot is nulled so the static buffer does not keep colliders alive
                    // between calls.
                    Hits[i] = null;
                    // The collider can sit on a child object, so the block is found through the
                    // ZNetView on it or its parents.
                    ZNetView view = overlap != null ? overlap.GetComponentInParent<ZNetView>() : null;
                    if (view != null && view.IsValid() && EarthFillPlacement.IsFill(view.gameObject)
                        && Seen.Add(view.gameObject))
                    {
                        Found.Add(view.gameObject);
                    }
                }
                if (Found.Count > 0) ExcavationClearing.RemoveFill(Found);
                // The lists are emptied again so the statics hold no references to destroyed
                // blocks.
                Found.Clear();
                Seen.Clear();
            }
            catch (Exception e)
            {
                if (_faultLogged) return;
                _faultLogged = true;
                _log?.Invoke("Earth fill: clearing blocks for a terrain tool failed (" + SafeFailure.Brief(e)
                    + "); the tool itself is unaffected.");
            }
        }

        /// <summary>
        /// A hit on a fill block by the local player goes through only where the ward grants access; every
        /// other hit is left to the game.
        /// </summary>
        private static bool BeforeDamage(Destructible __instance, HitData hit)
        {
            try
            {
                // Returning true lets the game's Damage run; false skips it.
                if (__instance == null || hit == null) return true;
                if (!EarthFillPlacement.IsFill(__instance.gameObject)) return true;
                Player player = Player.m_localPlayer;
                if (player == null || hit.GetAttacker() != player) return true;
                // Other attackers have already returned true above, so the ward check only ever
                // blocks the local player's hits.
                return PrivateArea.CheckAccess(__instance.transform.position, 0f, true, false);
            }
            catch
            {
                // Any failure lets the hit through unchanged.
                return true;
            }
        }

        public void Dispose()
        {
            try
            {
                // Errors while unpatching are ignored, so the remaining state is still reset.
                _harmony?.UnpatchSelf();
            }
            catch
            {
            }
            _harmony = null;
            _log = null;
            Found.Clear();
            Seen.Clear();
        }
    }

    /// <summary>
    /// Removes excavated objects: pickables are picked first so they hand over what they carry, then
    /// every valid networked object is claimed and destroyed. Objects that are gone or invalid are
    /// skipped and not counted.
    /// </summary>
    internal static class ExcavationClearing
    {
        /// <summary>
        /// The counted result includes only objects actually destroyed. Both lists are cleared on
        /// return, so the caller's lists are consumed.
        /// </summary>
        internal static int Clear(Player player, List<GameObject> toPick, List<GameObject> toRemove)
        {
            int counted = 0;
            foreach (GameObject target in toPick)
            {
                Pickable pickable = target != null ? target.GetComponent<Pickable>() : null;
                if (pickable != null && pickable.CanBePicked())
                {
                    // Picking happens before removal so the pickable can hand over its drops while
                    // it still exists.
                    pickable.Interact(player, false, false);
                }
                // A picked target is still destroyed, and counted if removal succeeds.
                counted += Remove(target);
            }
            foreach (GameObject target in toRemove) counted += Remove(target);
            toPick.Clear();
            toRemove.Clear();
            return counted;
        }

        /// <summary>
        /// Removes only earth fill blocks; any other object is left untouched and not counted.
        /// </summary>
        internal static int RemoveFill(IReadOnlyList<GameObject> blocks)
        {
            int counted = 0;
            foreach (GameObject block in blocks)
            {
                if (block == null || !EarthFillPlacement.IsFill(block)) continue;
                counted += Remove(block);
            }
            return counted;
        }

        /// <summary>
        /// Returns 1 only when the target has a valid ZNetView and a scene exists. Ownership is
        /// claimed first so this client owns the object when it asks the scene to destroy it.
        /// </summary>
        private static int Remove(GameObject target)
        {
            if (target == null) return 0;
            ZNetView view = target.GetComponent<ZNetView>();
            ZNetScene scene = ZNetScene.instance;
            if (view == null || !view.IsValid() || scene == null) return 0;
            view.ClaimOwnership();
            scene.Destroy(target);
            return 1;
        }
    }
}
