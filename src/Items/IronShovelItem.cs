/*
 * Registers the Iron Shovel item in two steps. Install adds English strings and subscribes to
 * Jötunn's vanilla-prefabs event. Register then runs once: it clones PickaxeIron, strips its
 * attacks, damage and build pieces, and swaps in a generated mesh, tinting the donor's materials
 * if that fails. It renders an icon and adds the item to the ItemManager. Every failure is logged
 * rather than thrown. DisableRecipe can later turn the recipe off through the captured recipe and
 * the shared craftable flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using RenroNor.ConcernedLadders.Domain.Doors;
using RenroNor.ConcernedLadders.Domain.Excavation;
using RenroNor.Diagnostics;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using static ItemDrop.ItemData;

namespace RenroNor.ConcernedLadders.Items
{
    /// <summary>
    /// Registers the Iron Shovel as a clone of the iron pickaxe, crafted and repaired at the forge. The
    /// clone loses the pickaxe's attacks, damage and build pieces, draws a generated shovel mesh (or a
    /// tinted copy of the pickaxe model when that fails) and gets its own rendered icon.
    /// </summary>
    internal sealed class IronShovelItem : IDisposable
    {
        private readonly Action<string> _log;
        /// <summary>
        /// Read when Register builds the config and cleared by DisableRecipe, so a later Register
        /// also keeps the recipe off.
        /// </summary>
        private bool _craftable;
        /// <summary>
        /// Captured after registration so DisableRecipe can reach it.
        /// </summary>
        private Recipe _recipe;
        private bool _subscribed;
        /// <summary>
        /// Set when Register starts, so a failed registration is never retried.
        /// </summary>
        private bool _done;

        internal IronShovelItem(Action<string> log, bool craftable)
        {
            _log = log;
            _craftable = craftable;
        }

        /// <summary>
        /// Repeat calls do nothing once subscribed or registered. Keys are stored without the
        /// leading '$', so "$cl_item_iron_shovel" is stored as "cl_item_iron_shovel".
        /// </summary>
        internal void Install()
        {
            if (_subscribed || _done) return;
            Jotunn.Entities.CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
            string lang = "English";
            Dictionary<string, string> items = new Dictionary<string, string>();
            items["$cl_item_iron_shovel".TrimStart('$')] = "Iron Shovel";
            items["$cl_item_iron_shovel_description".TrimStart('$')] = IronShovel.Description();
            items["$cl_hint_shovel_dig".TrimStart('$')] = "Dig";
            items["$cl_hint_shovel_size".TrimStart('$')] = "Fill in (press twice)";
            loc.AddTranslation(ref lang, items);
            // Cloning needs PickaxeIron, so registration waits for this event.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            _subscribed = true;
        }

        private void Register()
        {
            if (_done) return;
            // Marked done and unsubscribed before the try, so even a thrown registration leaves no
            // handler behind.
            _done = true;
            Unsubscribe();
            try
            {
                ItemConfig config = new ItemConfig
                {
                    Name = "$cl_item_iron_shovel",
                    Description = "$cl_item_iron_shovel_description",
                    CraftingStation = "forge",
                    RepairStation = "forge",
                    MinStationLevel = 1,
                    Enabled = _craftable,
                    Requirements = new[]
                    {
                        new RequirementConfig("Iron", 10, 0, true),
                        new RequirementConfig("Wood", 4, 0, true)
                    }
                };
                CustomItem custom = new CustomItem("tcc_iron_shovel", "PickaxeIron", config);
                GameObject prefab = custom.ItemPrefab;
                ItemDrop drop = custom.ItemDrop;
                if (prefab == null || drop == null || drop.m_itemData?.m_shared == null)
                    throw new InvalidOperationException("the donor PickaxeIron was not found or has no ItemDrop");
                if (prefab.activeInHierarchy)
                    // The clone is parented inactively; an active one here is the failure.
                    throw new InvalidOperationException("expected an inactive-parent clone");

                ItemDrop.ItemData data = drop.m_itemData;
                SharedData shared = data.m_shared;
                // A clone of a terrain tool must not tear ground, yet it has to stay a weapon type for the
                // attack input to see it.
                if (!data.IsWeapon())
                    throw new InvalidOperationException("the donor is not a weapon type, so the attack input would never see it");
                if (shared.m_attack == null || shared.m_secondaryAttack == null)
                    throw new InvalidOperationException("the donor has no attack data");
                // Empty animation names leave the clone with no playable attack, which the check
                // below verifies.
                shared.m_attack.m_attackAnimation = "";
                shared.m_secondaryAttack.m_attackAnimation = "";
                // With no attack left, no stamina is spent on one either.
                shared.m_attack.m_attackStamina = 0f;
                shared.m_secondaryAttack.m_attackStamina = 0f;
                // No effects spawn on hits, no damage is dealt and no build pieces appear, and a
                // maximum quality of 1 means no upgrade levels.
                shared.m_spawnOnHitTerrain = null;
                shared.m_spawnOnHit = null;
                shared.m_damages = default;
                shared.m_damagesPerLevel = default;
                shared.m_buildPieces = null;
                shared.m_maxQuality = 1;
                if (data.HavePrimaryAttack() || data.HaveSecondaryAttack())
                    throw new InvalidOperationException("the clone still has a vanilla attack");

                // Materials are shared with the donor, so the fallback tints copies rather than the
                // pickaxe's own.
                if (!ReplaceModel(prefab)) Tint(prefab);
                // The icon is rendered after the model change, so it shows the shovel or the
                // tinted fallback.
                RenderIcon(prefab, shared);

                if (!ItemManager.Instance.AddItem(custom))
                    throw new InvalidOperationException("Jötunn rejected the item registration");
                _recipe = custom.Recipe?.Recipe;
                // Jötunn may build the recipe enabled, so it is switched off here as well when the
                // shovel is not craftable.
                if (!_craftable && _recipe != null) _recipe.m_enabled = false;
                // The quantities in this log message are written out separately from the
                // RequirementConfig values above and must be changed together with them.
                _log.Invoke("Registered tcc_iron_shovel (Iron Shovel, from PickaxeIron: "
                    + shared.m_itemType + ", durability " + Whole(shared.m_maxDurability)
                    + (shared.m_useDurability ? "" : " (unused)")
                    + ", repairable " + shared.m_canBeReparied
                    + "). Recipe" + (_craftable
                        ? ": " : " DISABLED (the shovel cannot dig this session): ")
                    + 10.ToString(CultureInfo.InvariantCulture) + " Iron + "
                    + 4.ToString(CultureInfo.InvariantCulture) + " Wood at forge level "
                    + 1.ToString(CultureInfo.InvariantCulture) + ".");
            }
            catch (Exception e)
            {
                _log.Invoke("Iron Shovel NOT registered: " + SafeFailure.Brief(e)
                    + ". Excavation cannot be used this session.");
            }
        }

        private bool ReplaceModel(GameObject prefab)
        {
            try
            {
                // The model is taken from the attach/pickaxe child drawn with a material named
                // weapons1.
                Transform attach = prefab.transform.Find("attach");
                Transform pickaxe = attach != null ? attach.Find("pickaxe") : null;
                MeshRenderer renderer = pickaxe != null ? pickaxe.GetComponent<MeshRenderer>() : null;
                Material weapons = renderer != null
                    ? Array.Find(renderer.sharedMaterials,
                        material => material != null && material.name == "weapons1")
                    : null;
                if (attach == null || pickaxe == null || weapons == null)
                    throw new InvalidOperationException("the donor has no attach/pickaxe drawn with weapons1");
                // Refuses a model that draws more than the pickaxe, which a plain mesh swap would leave behind.
                foreach (Renderer drawn in attach.GetComponentsInChildren<Renderer>(true))
                    if (drawn != renderer && !(drawn is ParticleSystemRenderer))
                        throw new InvalidOperationException(
                            "the donor's attach draws more than the pickaxe (" + drawn.name + ")");

                // No check above changes the prefab, so when one fails, Tint still works on the
                // untouched donor model.
                CellarMesh model = ShovelModel.Mesh();
                Mesh built = new Mesh
                {
                    name = "tcc_iron_shovel",
                    hideFlags = HideFlags.DontUnloadUnusedAsset
                };
                built.vertices = model.Vertices.Select(p => new Vector3(p.X, p.Y, p.Z)).ToArray();
                built.normals = model.Normals.Select(p => new Vector3(p.X, p.Y, p.Z)).ToArray();
                built.uv = model.Uvs.Select(uv => new Vector2(uv.U, uv.V)).ToArray();
                built.triangles = model.Triangles.ToArray();
                // Bounds and tangents are recomputed after all geometry is set; tangents need the
                // normals and UVs already in place.
                built.RecalculateBounds();
                built.RecalculateTangents();
                MeshFilter filter = pickaxe.GetComponent<MeshFilter>();
                if (filter == null) throw new InvalidOperationException("the donor's pickaxe has no mesh filter");
                pickaxe.name = "shovel";
                // The transform is reset so the generated mesh's own coordinates alone decide
                // placement.
                pickaxe.localPosition = Vector3.zero;
                pickaxe.localRotation = Quaternion.identity;
                pickaxe.localScale = Vector3.one;
                filter.sharedMesh = built;
                // Only the weapons1 material is kept.
                renderer.sharedMaterials = new[] { weapons };
                return true;
            }
            catch (Exception e)
            {
                _log.Invoke("Iron Shovel model fallback: " + SafeFailure.Brief(e)
                    + ". The tinted pickaxe model is shown.");
                return false;
            }
        }

        private static void Tint(GameObject prefab)
        {
            // The tint multiplies each copy's colour: white becomes (0.72, 0.76, 0.84), and alpha
            // is unchanged.
            Color tint = new Color(0.72f, 0.76f, 0.84f, 1f);
            // Renderers may share materials; one tinted copy per source material.
            Dictionary<Material, Material> fresh = new Dictionary<Material, Material>();
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials returns a copy of the array, so the edited array is written back
                // afterwards.
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material source = materials[i];
                    if (source == null) continue;
                    if (!fresh.TryGetValue(source, out Material copy))
                    {
                        copy = new Material(source) { name = source.name + "_tcc_shovel" };
                        // Materials without a _Color property are still copied, but they are left
                        // untinted.
                        if (copy.HasProperty("_Color")) copy.color *= tint;
                        fresh[source] = copy;
                    }
                    materials[i] = copy;
                }
                renderer.sharedMaterials = materials;
            }
        }

        private void RenderIcon(GameObject prefab, SharedData shared)
        {
            // Nothing can be rendered without graphics.
            if (Application.isBatchMode) return;
            try
            {
                Sprite sprite = RenderManager.Instance.Render(prefab, RenderManager.IsometricRotation);
                // A sprite with a missing texture or an empty rectangle counts as a failure, and
                // the donor's icon is kept.
                if (sprite == null || sprite.texture == null || sprite.rect.width <= 0
                    || sprite.rect.height <= 0)
                    throw new InvalidOperationException("Jötunn returned no usable icon");
                shared.m_icons = new[] { sprite };
            }
            catch (Exception e)
            {
                _log.Invoke("Iron Shovel icon fallback: " + SafeFailure.Brief(e)
                    + ". The donor's icon is kept.");
            }
        }

        /// <summary>
        /// Takes effect whether or not registration has happened. The message is logged only when
        /// the recipe was craftable, so repeat calls are silent.
        /// </summary>
        internal void DisableRecipe()
        {
            bool wasCraftable = _craftable;
            _craftable = false;
            Recipe recipe = _recipe;
            if (recipe != null) recipe.m_enabled = false;
            if (wasCraftable)
                _log.Invoke("Iron Shovel recipe disabled for this session: excavation stopped after a fault (see"
                    + " above). Crafted shovels can still be repaired.");
        }

        private static string Whole(float value)
        {
            // The "0" format rounds to a whole number, so 250.4 prints as "250".
            return value.ToString("0", CultureInfo.InvariantCulture);
        }

        // The subscription belongs to start-up; a Dispose must not leave Jötunn pointed at this instance.
        private void Unsubscribe()
        {
            if (!_subscribed) return;
            // Errors while detaching are ignored, and the flag is cleared anyway.
            try { PrefabManager.OnVanillaPrefabsAvailable -= Register; } catch { }
            _subscribed = false;
        }

        /// <summary>
        /// Only the event subscription is undone; an item that was already registered stays.
        /// </summary>
        public void Dispose()
        {
            Unsubscribe();
        }
    }
}
