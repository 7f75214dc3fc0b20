/*
 * Registers a build piece of earth that costs no materials and can be broken only by pickaxe
 * damage, then later re-textures it to match the terrain. Install adds the piece's English name
 * and attaches Register to Jotunn's vanilla-prefabs event. Register runs once: it detaches itself
 * through Dispose, copies the donor mud-pile and wood-wall materials, and builds the prefab with a
 * Piece, a Destructible, visual boxes, a collider and corner snap points. ApplyTerrainLook is
 * meant to be called repeatedly, and it does nothing until Register has created the two material
 * copies it re-dresses. LadderLocalization separately adds English text for the ladders and the
 * Climbing skill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using RenroNor.Diagnostics;
using RenroNor.ConcernedLadders.Domain.Doors;
using RenroNor.Ladders;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
namespace RenroNor.ConcernedLadders.Pieces
{
    /// <summary>
    /// Earth fill piece: it needs no materials, and its Destructible takes
    /// damage only from the pickaxe.
    /// </summary>
    internal sealed class EarthFillPieceRegistration : IDisposable
    {
        /// <summary>
        /// Donor prefab and material names. FindMaterial accepts each material name either as it
        /// stands or with Unity's " (Instance)" suffix.
        /// </summary>
        private const string MaterialPrefab = "mudpile";
        private const string MaterialName = "mudpile";
        private const string TopMaterialPrefab = "woodwall";
        private const string TopMaterialName = "woodwall";
        private readonly Action<string> _log;
        /// <summary>
        /// _subscribed records whether Register is attached to the event. _attempted makes
        /// registration one-shot, whether it succeeded or failed.
        /// </summary>
        private bool _subscribed;
        private bool _attempted;
        /// <summary>
        /// Private copies of the donor materials, so re-texturing them later leaves the donor
        /// prefabs' shared materials untouched.
        /// </summary>
        private Material _side;
        private Material _top;
        /// <summary>
        /// _looked ends ApplyTerrainLook after one success or failure. _nextLook is the realtime
        /// before which it won't look again.
        /// </summary>
        private bool _looked;
        private float _nextLook;
        /// <summary>
        /// Stays null until Register succeeds, and is set back to null if registration throws.
        /// </summary>
        internal GameObject Prefab { get; private set; }
        internal EarthFillPieceRegistration(Action<string> log) => _log = log;
        internal void Install()
        {
            // A second Install, or one after Register has run, does nothing, so the handler is
            // never attached twice.
            if (_subscribed || _attempted) return;
            // The key cl_earth_fill is what the piece's m_name "$cl_earth_fill" refers to.
            Jotunn.Entities.CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
            string english = "English";
            localization.AddTranslation(ref english, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["cl_earth_fill"] = "Earth"
            });
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            _subscribed = true;
        }
        private void Register()
        {
            if (_attempted) return;
            // Mark and release the handler before anything that can return or throw:
            // a retry would re-register the same unique piece string and duplicate it.
            _attempted = true;
            Dispose();
            try
            {
                Material donor = FindMaterial(MaterialPrefab, MaterialName);
                // The top is first given the mud's texture, not the wood wall's, so both faces
                // match until ApplyTerrainLook succeeds.
                _side = new Material(donor) { name = "tcc_earth_fill_side" };
                _top = new Material(FindMaterial(TopMaterialPrefab, TopMaterialName)) { name = "tcc_earth_fill_top" };
                // Until the terrain's look arrives the top wears the same mud as the sides.
                DressTop(_top, donor.mainTexture, null);
                GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab("tcc_earth_fill", true);
                // Anything but a non-null, inactive object aborts into the catch, leaving Prefab
                // null.
                if (prefab == null || prefab.activeInHierarchy) throw new InvalidOperationException("Expected an inactive-parent empty prefab.");
                int layer = LayerMask.NameToLayer("piece");
                // NameToLayer returns -1 for an unknown layer name, and -1 can't be assigned as a
                // GameObject layer.
                if (layer < 0) throw new InvalidOperationException("The game's piece collision layer is absent.");
                prefab.layer = layer;
                // Strips any collider, renderer or mesh filter the empty prefab came with, so only
                // the boxes added below give it shape and looks.
                foreach (Collider collider in prefab.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(collider);
                foreach (Renderer renderer in prefab.GetComponents<Renderer>()) UnityEngine.Object.DestroyImmediate(renderer);
                foreach (MeshFilter filter in prefab.GetComponents<MeshFilter>()) UnityEngine.Object.DestroyImmediate(filter);
                ZNetView view = prefab.GetComponent<ZNetView>();
                if (view == null) throw new InvalidOperationException("The empty prefab has no ZNetView.");
                // Persistent, so placed blocks are stored with the world rather than dropped when
                // their area unloads.
                view.m_persistent = true;
                view.m_syncInitialScale = true;
                view.m_type = ZDO.ObjectType.Default;
                Piece piece = prefab.AddComponent<Piece>();
                piece.m_name = "$cl_earth_fill";
                piece.m_description = string.Empty;
                piece.m_canBeRemoved = true;
                // The whole point of the piece: a survival player needs no materials.
                piece.m_resources = Array.Empty<Piece.Requirement>();
                piece.m_craftingStation = null;
                piece.m_primaryTarget = false;
                piece.m_randomTarget = false;
                piece.m_targetNonPlayerBuilt = false;
                // Only pickaxe damage counts; every other damage type is ignored.
                Destructible destructible = prefab.AddComponent<Destructible>();
                destructible.m_destructibleType = DestructibleType.Default;
                // With health 1, tool tier 0 and pickaxe damage at Normal, any pickaxe hit dealing
                // at least 1 pickaxe damage breaks the block at once.
                destructible.m_health = 1f;
                destructible.m_minToolTier = 0;
                destructible.m_damages = PickaxeOnly();
                // Nothing spawns when the block is damaged or destroyed, and no fragments are
                // made.
                destructible.m_spawnWhenDestroyed = null;
                destructible.m_spawnWhenDamaged = null;
                destructible.m_autoCreateFragments = false;
                // Borrows the mud pile's hit and destruction effects when that prefab has a
                // Destructible; otherwise the new one keeps its defaults.
                Destructible donorDestructible = PrefabManager.Instance.GetPrefab(MaterialPrefab)?.GetComponent<Destructible>();
                if (donorDestructible != null)
                {
                    destructible.m_hitEffect = donorDestructible.m_hitEffect;
                    destructible.m_destroyedEffect = donorDestructible.m_destroyedEffect;
                }
                // The collider is a full 1×1×1 cube from y 0 to 1. The visible body ends at 0.99,
                // and the 0.01-thick top slab, centred at 0.995, fills 0.99 to 1.0.
                ClimbPoint collisionCenter = new ClimbPoint(0, 0.5f, 0);
                ClimbPoint collisionSize = new ClimbPoint(1, 1, 1);
                const float earthDepth = 0.99f;
                GameObject visual = new GameObject("earth") { layer = layer };
                visual.transform.SetParent(prefab.transform, false);
                DoorPieceKit.VisualBox(visual.transform, "body", new ClimbPoint(0, earthDepth / 2, 0), new ClimbPoint(1, earthDepth, 1), _side, UvRegion.Tiling, layer);
                DoorPieceKit.VisualBox(visual.transform, "top", new ClimbPoint(0, earthDepth + 0.005f, 0), new ClimbPoint(1, 0.01f, 1), _top, UvRegion.Tiling, layer);
                DoorPieceKit.ColliderBox(prefab.transform, "collision", collisionCenter, collisionSize, layer);
                // Three two-valued loops give 2×2×2 = 8 snap points on the cube's corners: x and z
                // at ±0.5, y at 0 or 1. For example, sideSign -1, height 1 and end 1 put a point
                // at (-0.5, 1, 0.5).
                for (int sideSign = -1; sideSign <= 1; sideSign += 2)
                for (int height = 0; height <= 1; height++)
                for (int end = -1; end <= 1; end += 2)
                {
                    GameObject snap = new GameObject("$hud_snappoint_corner") { tag = "snappoint", layer = layer };
                    snap.transform.SetParent(prefab.transform, false);
                    snap.transform.localPosition = new Vector3(sideSign * 0.5f, height, end * 0.5f);
                }
                // The prefab is handed to the manager only after every step above has succeeded,
                // so a throw leaves nothing half-registered.
                PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(prefab, false));
                Prefab = prefab;
                _log($"Registered Concerned Ladders prefab tcc_earth_fill (earth fill, {donor.name}).");
            }
            catch (Exception error)
            {
                Prefab = null;
                _log($"Concerned Ladders earth fill NOT registered: {SafeFailure.Brief(error)}. Digs leave their sloping sides; placed earth blocks are deleted by the game if a world is loaded in this session.");
            }
        }
        /// <summary>
        /// Gives the fill the terrain's own cliff rock once the world's look exists.
        /// </summary>
        internal void ApplyTerrainLook()
        {
            // Returns early before Register has made both materials, and after one attempt has
            // finished.
            if (_looked || _side == null || _top == null) return;
            Player player = Player.m_localPlayer;
            // Lookups without a terrain material are spaced 2 s apart in real time, so the wait
            // still runs out while game time is paused.
            if (player == null || Time.realtimeSinceStartup < _nextLook) return;
            _nextLook = Time.realtimeSinceStartup + 2f;
            try
            {
                // The terrain material is read from the heightmap under the local player's
                // position.
                Heightmap heightmap = Heightmap.FindHeightmap(player.transform.position);
                Material terrain = heightmap != null ? heightmap.m_material : null;
                // No look yet: try again soon, without saying so.
                if (terrain == null) return;
                // Set before either check below can throw, so no path retries once a terrain
                // material was found. The catch sets it too and logs the cause.
                _looked = true;
                // The look is copied whole, so on hardware without CopyTexture the fill
                // keeps the mud pile it always had.
                if (SystemInfo.copyTextureSupport == CopyTextureSupport.None)
                    throw new InvalidOperationException("this GPU cannot copy textures");
                Texture2DArray array = terrain.GetTexture("_DiffuseArrayTex") as Texture2DArray;
                // Slice 4 is read below, so the array needs at least 5 slices; a depth of 4 or
                // less is rejected.
                if (array == null || array.depth <= 4)
                    throw new InvalidOperationException("the terrain has no diffuse array with the expected slice");
                // Falls back to 0.5 when the terrain material has no _UVScale property.
                float scale = terrain.HasProperty("_UVScale") ? terrain.GetFloat("_UVScale") : 0.5f;
                Texture2D diffuse = Slice(array, 4, "tcc_earth_fill_cliff");
                Texture normal = terrain.GetTexture("_CliffNormal");
                // The sides take the texture at scale 1, while DressTop tiles the same texture 2×2
                // on the top.
                Dress(_side, diffuse, normal, scale);
                // The top takes the same cliff rock.
                DressTop(_top, diffuse, normal);
                _log($"Earth fill wears the terrain's cliff rock (slice 4 of {array.name}, {array.width} px).");
            }
            catch (Exception error)
            {
                _looked = true;
                _log($"Earth fill keeps the mud pile's look: {SafeFailure.Brief(error)}.");
            }
        }
        /// <summary>One terrain-array slice as its own texture, copied with all its
        /// mip levels.</summary>
        private static Texture2D Slice(Texture2DArray array, int slice, string name)
        {
            // mipmapCount is treated as at least 1. The copy gets the array's size, format and
            // level count, so each level copied below matches its target; an array with 11 levels
            // is copied level by level 11 times.
            int levels = Math.Max(1, array.mipmapCount);
            Texture2D copy = new Texture2D(array.width, array.height, array.graphicsFormat, levels,
                levels > 1 ? TextureCreationFlags.MipChain : TextureCreationFlags.None)
            { name = name, wrapMode = TextureWrapMode.Repeat, filterMode = array.filterMode, anisoLevel = array.anisoLevel };
            for (int level = 0; level < levels; level++)
                Graphics.CopyTexture(array, slice, level, copy, 0, level);
            return copy;
        }
        /// <summary>
        /// Sets _UVScale, _BumpMap and _Glossiness only where the material's shader has them;
        /// unlike DressTop it leaves shader keywords alone.
        /// </summary>
        private static void Dress(Material material, Texture2D diffuse, Texture normal, float scale)
        {
            material.mainTexture = diffuse;
            material.mainTextureScale = Vector2.one;
            material.color = Color.white;
            if (material.HasProperty("_UVScale")) material.SetFloat("_UVScale", scale);
            if (normal != null && material.HasProperty("_BumpMap")) material.SetTexture("_BumpMap", normal);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.1f);
        }
        /// <summary>The game's own tool for shaping earth; every other tool and weapon
        /// is immune.</summary>
        private static HitData.DamageModifiers PickaxeOnly()
        {
            // Every listed type, including m_nonPlayer, is Immune; only m_pickaxe is Normal.
            HitData.DamageModifier immune = HitData.DamageModifier.Immune;
            return new HitData.DamageModifiers
            {
                m_blunt = immune,
                m_slash = immune,
                m_pierce = immune,
                m_chop = immune,
                m_pickaxe = HitData.DamageModifier.Normal,
                m_fire = immune,
                m_frost = immune,
                m_lightning = immune,
                m_poison = immune,
                m_spirit = immune,
                m_nonPlayer = immune
            };
        }
        /// <summary>Sets the top's texture and, where the material has the standard
        /// normal-map slot, its normal map.</summary>
        private static void DressTop(Material material, Texture diffuse, Texture normal)
        {
            // The top tiles its texture 2×2 and is tinted white so the texture shows unaltered.
            material.mainTexture = diffuse;
            material.mainTextureScale = new Vector2(2f, 2f);
            material.color = Color.white;
            if (material.HasProperty("_BumpMap"))
            {
                material.SetTexture("_BumpMap", normal);
                // With no normal map the slot is cleared and the _NORMALMAP keyword turned off, so
                // the top is drawn without normal mapping.
                if (normal == null) material.DisableKeyword("_NORMALMAP");
                else material.EnableKeyword("_NORMALMAP");
            }
        }
        /// <summary>
        /// Searches every renderer on the prefab, inactive children included, and takes the first
        /// matching shared material. A missing prefab or material throws, which Register's catch
        /// turns into a logged failure.
        /// </summary>
        private static Material FindMaterial(string prefabName, string materialName)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName)
                ?? throw new InvalidOperationException("Material donor prefab unavailable: " + prefabName);
            return prefab.GetComponentsInChildren<Renderer>(true)
                .SelectMany(renderer => renderer.sharedMaterials)
                .FirstOrDefault(candidate => candidate != null && (candidate.name == materialName || candidate.name == materialName + " (Instance)"))
                ?? throw new InvalidOperationException("Donor material unavailable: " + materialName + " on " + prefabName);
        }
        /// <summary>
        /// Only detaches the handler and does nothing when already detached. Register calls it too,
        /// and the prefab and materials are left in place.
        /// </summary>
        public void Dispose()
        {
            if (!_subscribed) return;
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            _subscribed = false;
        }
    }
    /// <summary>
    /// English user text for the ladders and the Climbing skill's label.
    /// </summary>
    internal static class LadderLocalization
    {
        /// <summary>
        /// Adds the English strings for the ladder pieces, their climb prompts and messages, and
        /// the Climbing skill's name and description under the cl_ keys.
        /// </summary>
        internal static void Register()
        {
            Jotunn.Entities.CustomLocalization localization = Jotunn.Managers.LocalizationManager.Instance.GetLocalization();
            string english = "English";
            localization.AddTranslation(ref english, new System.Collections.Generic.Dictionary<string, string>
            {
                ["cl_ladder_wood"] = "Vertical Wood Ladder",
                ["cl_ladder_copper"] = "Vertical Copper Ladder",
                ["cl_ladder_iron"] = "Vertical Iron Ladder",
                ["cl_ladder_darkwood"] = "Vertical Darkwood Ladder",
                ["cl_ladder_ashwood"] = "Vertical Ashwood Ladder",
                ["cl_ladder_flametal"] = "Vertical Flametal Ladder",
                ["cl_ladder_dvergr"] = "Vertical Dvergr Ladder",
                ["cl_ladder_log"] = "Vertical Log Ladder",
                ["cl_ladder_description"] = "A vertical 2 m ladder. Snap sections end to end, then interact to climb.",
                ["cl_ladder_climb"] = "Climb",
                ["cl_ladder_dismount"] = "Dismount",
                ["cl_ladder_hint"] = "Forward/back: climb • [$KEY_Use] safe dismount • [$KEY_Jump] jump off • [$KEY_Crouch] drop",
                ["cl_ladder_jump"] = "Jump off",
                ["cl_ladder_drop"] = "Drop",
                ["cl_ladder_blocked"] = "The landing is blocked. Descend or jump to let go.",
                ["cl_hover_reach"] = "Move closer to climb",
                ["cl_snap_left"] = "Left side",
                ["cl_snap_right"] = "Right side",
                ["cl_skill_climbing"] = "Climbing",
                ["cl_skill_climbing_description"] = "Climbing ladders. Practice lowers the stamina cost of fast climbing and sliding; at level 20 you can slide down with Run.",
                ["cl_msg_reach"] = "Move closer to the ladder to climb.",
                ["cl_msg_unavailable"] = "You cannot climb right now.",
                ["cl_msg_buildtool"] = "Put away the building tool to climb.",
                ["cl_msg_startup"] = "Ladder climbing is unavailable. Check Concerned Ladders' startup log.",
                ["cl_msg_disabled"] = "Ladder climbing is turned off in Concerned Ladders' settings (General / ClimbingEnabled).",
                ["cl_msg_foreman"] = "Foreman's ladder motor is active. Disable Foreman's Ladders/Enabled and restart to use these ladders.",
                ["cl_msg_invalidrun"] = "This ladder has an invalid or ambiguous connection. Check the segment ends.",
                ["cl_msg_building"] = "Another building piece is in the way:",
                ["cl_msg_ownladder"] = "The ladder's own rails are in the way from here. Approach a clear face.",
                ["cl_msg_terrain"] = "The ground is in the way.",
                ["cl_msg_actor"] = "Someone is in the way.",
                ["cl_msg_obstacle"] = "Something is in the way.",
                ["cl_msg_unchecked"] = "The way could not be checked here. Try again from a clearer spot.",
                ["cl_msg_nolanding"] = "There is no safe landing within reach. Keep climbing, or jump to let go.",
                ["cl_msg_notop"] = "There is no clear landing at the top. Descend or jump to let go.",
                ["cl_msg_nofooting"] = "There is no footing below the ladder. Climb back up, or jump to let go."
            });
        }
    }
}
