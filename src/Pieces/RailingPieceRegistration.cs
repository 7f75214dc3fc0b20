/*
 * Turns each railing listed in RailingFamilies.All into a Hammer build piece by having Jotunn
 * clone a donor game prefab and then rebuilding the clone's looks, collision and snap points.
 * Install adds the English strings and subscribes Register to the vanilla-prefabs-available event.
 * Register runs at most once: it unsubscribes, calls Add for each railing and logs a tally. Add
 * strips the clone of the donor's LODs, root colliders, children, renderers and mesh filters. It
 * then attaches a generated mesh in three tinted wear states, plus box colliders and snap points
 * from RailingGeometry. A railing that throws anywhere in Add is recorded as refused, and the
 * remaining railings are still tried.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenroNor.ConcernedLadders.Domain.Families;
using RenroNor.ConcernedLadders.Domain.Doors;
using RenroNor.ConcernedLadders.Domain.Railings;
using RenroNor.Diagnostics;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RenroNor.ConcernedLadders.Pieces
{
    internal sealed class RailingPieceRegistration : IDisposable
    {
        /// <summary>
        /// Receives every progress and failure line; it is also handed to the icon builder.
        /// </summary>
        private readonly Action<string> _log;
        /// <summary>
        /// True only while Register is attached to the prefab event; Dispose clears it.
        /// </summary>
        private bool _subscribed;
        /// <summary>
        /// Set by the first Register call and never cleared, which makes registration one-shot and
        /// makes any later Install a no-op.
        /// </summary>
        private bool _attempted;
        /// <summary>
        /// Prefab names that Jotunn accepted, compared ordinally so names stay case-sensitive.
        /// </summary>
        private readonly HashSet<string> _registered =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Prefab names whose Add failed, kept in the order they were tried, for the summary line.
        /// </summary>
        private readonly List<string> _refused = new List<string>();

        internal RailingPieceRegistration(Action<string> log)
        {
            _log = log;
        }

        internal int RegisteredCount { get { return _registered.Count; } }

        /// <summary>
        /// Translations are added before subscribing so the piece name tokens have text once the
        /// pieces exist. The guard stops a second subscription, and stops a subscription after
        /// Register has run, when the handler could no longer do anything.
        /// </summary>
        internal void Install()
        {
            if (_subscribed || _attempted) { return; }
            CustomLocalization localization =
                LocalizationManager.Instance.GetLocalization();
            // AddTranslation takes the language by ref, so it needs a local variable.
            string language = "English";
            localization.AddTranslation(
                ref language, RailingFamilies.English());
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            _subscribed = true;
        }

        internal void Register()
        {
            if (_attempted) { return; }
            // The flag is set before any work, so a repeated event or a direct call cannot
            // register the railings twice.
            _attempted = true;
            // Detaches the event handler; when Register was called without Install, this does
            // nothing.
            Dispose();
            foreach (RailingPiece railing in RailingFamilies.All)
            {
                Add(railing);
            }
            // For example, with twelve railings and one failure, the line reads "11 of 12
            // registered; refused" followed by that prefab name.
            _log("Concerned Ladders railings: " + _registered.Count +
                " of " + RailingFamilies.All.Count + " registered" +
                (_refused.Count == 0 ? "." :
                    "; refused " + string.Join(", ", _refused) + "."));
        }

        private void Add(RailingPiece railing)
        {
            BuildFamilyInfo family = railing.Family;
            try
            {
                // A missing donor prefab, or one without a Piece component, aborts only this
                // railing.
                GameObject donor = PrefabManager.Instance.GetPrefab(family.Donor);
                Piece donorPiece = donor == null ? null :
                    donor.GetComponent<Piece>();
                if (donorPiece == null)
                {
                    throw new InvalidOperationException(
                        "Donor piece unavailable: " + family.Donor);
                }
                // An explicit cost list wins, and every item on it is refundable. Otherwise the
                // donor's recipe is copied, skipping null entries, entries without an item and
                // non-positive amounts, and keeping each entry's own refund flag. A donor with no
                // resources array gives an empty list.
                RequirementConfig[] costs = railing.Costs != null
                    ? railing.Costs.Select(line =>
                        new RequirementConfig(
                            line.Item, line.Amount, 0, true)).ToArray()
                    : (donorPiece.m_resources ?? new Piece.Requirement[0])
                        .Where(entry => entry != null &&
                            entry.m_resItem != null && entry.m_amount > 0)
                        .Select(entry => new RequirementConfig(
                            entry.m_resItem.name, entry.m_amount, 0,
                            entry.m_recover)).ToArray();
                // A railing with no cost at all is refused rather than registered for free.
                if (costs.Length == 0)
                {
                    throw new InvalidOperationException(
                        "No recipe for " + railing.Prefab);
                }
                // The family's station name wins. Otherwise the donor's station name is used, and
                // with neither, null is passed.
                string station = family.Station ??
                    (donorPiece.m_craftingStation != null
                        ? donorPiece.m_craftingStation.name : null);

                PieceConfig config = new PieceConfig
                {
                    Name = "$" + railing.Token,
                    Description = "$cl_railing_description",
                    PieceTable = "Hammer",
                    Category = "Building",
                    Usage = new[] { "Building", "Stairs" },
                    CraftingStation = station,
                    Requirements = costs
                };
                // Jotunn builds the clone from the prefab named by family.Donor, under the
                // railing's own prefab name.
                CustomPiece custom = new CustomPiece(
                    railing.Prefab, family.Donor, config);
                GameObject prefab = custom.PiecePrefab;
                // The rebuild below expects a clone that is not active in the hierarchy; anything
                // else is treated as a failure.
                if (prefab == null || prefab.activeInHierarchy)
                {
                    throw new InvalidOperationException(
                        "Expected an inactive-parent custom prefab clone.");
                }
                Piece piece = prefab.GetComponent<Piece>();
                WearNTear wear = prefab.GetComponent<WearNTear>();
                // These three donor components are kept and reused; if any is missing, the railing
                // is refused.
                if (piece == null || wear == null ||
                    prefab.GetComponent<ZNetView>() == null)
                {
                    throw new InvalidOperationException(
                        "The structural donor is missing Piece, WearNTear or ZNetView.");
                }
                // The material is looked up before any stripping, so a missing material refuses
                // the railing before the clone is altered.
                Material material = FindMaterial(
                    family.MaterialPrefab, family.Material);
                // Everything visual and solid from the donor goes: LOD groups anywhere below the
                // root, then the root's colliders, every child object, and the root's renderers
                // and mesh filters.
                foreach (LODGroup lod in
                    prefab.GetComponentsInChildren<LODGroup>(true))
                {
                    UnityEngine.Object.DestroyImmediate(lod);
                }
                foreach (Collider collider in prefab.GetComponents<Collider>())
                {
                    UnityEngine.Object.DestroyImmediate(collider);
                }
                // Walks the children from the last index down, because each DestroyImmediate
                // shifts later indices at once; a forward walk would skip every other child.
                for (int child = prefab.transform.childCount - 1;
                     child >= 0; child--)
                {
                    UnityEngine.Object.DestroyImmediate(
                        prefab.transform.GetChild(child).gameObject);
                }
                foreach (Renderer renderer in
                    prefab.GetComponents<Renderer>())
                {
                    UnityEngine.Object.DestroyImmediate(renderer);
                }
                foreach (MeshFilter filter in prefab.GetComponents<MeshFilter>())
                {
                    UnityEngine.Object.DestroyImmediate(filter);
                }

                // The root, the wear-state bodies, the collider holders and the snap points all go
                // on this layer.
                int layer = LayerMask.NameToLayer("piece");
                if (layer < 0)
                {
                    throw new InvalidOperationException(
                        "The game's piece collision layer is absent.");
                }
                prefab.layer = layer;
                // Clears any donor scale so the generated geometry and collider sizes are in
                // unscaled units.
                prefab.transform.localScale = Vector3.one;
                // Without a family health value, the donor's health is kept.
                if (family.Health.HasValue) { wear.m_health = family.Health.Value; }
                // The mesh name joins style, angle and region key, so railings that share all
                // three share a name; the lambda builds the geometry from RailingDesign's parts
                // for that style and angle.
                Mesh mesh = DoorPieceKit.UnityMesh(
                    "railing_" + railing.Style + "_" + railing.Angle + "_" +
                        family.Region.Key,
                    () => RailingMesh.Build(railing.Prefab,
                        RailingDesign.Parts(railing.Style, railing.Angle),
                        family.Region));
                Color tint = new Color(family.Tint.Item1, family.Tint.Item2,
                    family.Tint.Item3, 1f);
                // All wear states share the mesh but each gets its own tinted material. A tint of
                // (0.8, 0.6, 0.4) stays (0.8, 0.6, 0.4) when new, becomes (0.656, 0.492, 0.328)
                // when worn and (0.52, 0.39, 0.26) when broken.
                wear.m_new = Visual(
                    prefab.transform, "new", mesh, material, tint, 1f, layer);
                wear.m_worn = Visual(
                    prefab.transform, "worn", mesh, material, tint, 0.82f, layer);
                wear.m_broken = Visual(
                    prefab.transform, "broken", mesh, material, tint, 0.65f, layer);
                // Railings have no wet or snow variants, so those slots are emptied.
                wear.m_wet = null;
                wear.m_snow = null;
                wear.m_snowWorn = null;
                wear.m_snowBroken = null;
                wear.m_nonSolidRenderers = new List<Renderer>();
                // The new-state body is the only fragment root, and the centre-of-mass offset is
                // zeroed for the rebuilt shape.
                wear.m_fragmentRoots = new[] { wear.m_new };
                wear.m_comOffset = Vector3.zero;
                // Only the new state starts visible.
                wear.m_worn.SetActive(false);
                wear.m_broken.SetActive(false);

                // Each collider gets its own child holder, which carries the position and the
                // pitch/yaw rotation so the box can be tilted. The box's centre and size are in
                // that holder's local space.
                IReadOnlyList<RailingCollider> colliders =
                    RailingGeometry.Colliders(railing.Angle);
                for (int index = 0; index < colliders.Count; index++)
                {
                    RailingCollider part = colliders[index];
                    GameObject holder = new GameObject(
                        "collision_" + index) { layer = layer };
                    holder.transform.SetParent(prefab.transform, false);
                    holder.transform.localPosition = new Vector3(
                        part.Origin.X, part.Origin.Y, part.Origin.Z);
                    holder.transform.localRotation = Quaternion.Euler(
                        part.Pitch, part.Yaw, 0f);
                    BoxCollider collider = holder.AddComponent<BoxCollider>();
                    collider.center = new Vector3(
                        part.Centre.X, part.Centre.Y, part.Centre.Z);
                    collider.size = new Vector3(
                        part.Size.X, part.Size.Y, part.Size.Z);
                }
                // Every railing gets a bottom snap; a newel gets no top snap.
                Snap(prefab.transform, "$hud_snappoint_bottom",
                    RailingGeometry.BottomSnap, layer);
                if (railing.Angle != RailingAngle.Newel)
                {
                    Snap(prefab.transform, "$hud_snappoint_top",
                        RailingGeometry.TopSnap(railing.Angle), layer);
                }
                // IconView supplies the pitch and yaw of the rotation passed to the icon renderer.
                var view = railing.IconView;
                DoorPieceKit.Icon(prefab, piece, railing.Prefab, "railing", _log,
                    Quaternion.Euler(view.Item1, view.Item2, 0f));
                // A rejected registration counts as a failure, just like any exception.
                if (!PieceManager.Instance.AddPiece(custom))
                {
                    throw new InvalidOperationException(
                        "Jotunn rejected the custom piece registration.");
                }
                _registered.Add(railing.Prefab);
                _log("Registered Concerned Ladders prefab " + railing.Prefab +
                    " from " + family.Donor + ".");
            }
            catch (Exception error)
            {
                // Any failure, including one after the clone was partly rebuilt, is logged along
                // with the warning that placed railings of this kind are removed if a world loads
                // in this session.
                _refused.Add(railing.Prefab);
                _log("Concerned Ladders railing " + railing.Prefab +
                    " NOT registered: " + SafeFailure.Brief(error) +
                    ". Placed " + railing.English + "s are deleted by the game " +
                    "if a world is loaded in this session; restart after repair.");
            }
        }

        /// <summary>
        /// Builds one wear-state child holding the shared mesh and its own copy of the material. A
        /// material without a _Color property is copied untinted; otherwise its colour is
        /// multiplied by the tint darkened by shade, with alpha kept at 1.
        /// </summary>
        private static GameObject Visual(
            Transform parent, string name, Mesh mesh, Material basis,
            Color tint, float shade, int layer)
        {
            GameObject body = new GameObject(name) { layer = layer };
            body.transform.SetParent(parent, false);
            Material copy = new Material(basis);
            copy.name = basis.name + "_tcc_railing_" + name;
            if (copy.HasProperty("_Color"))
            {
                copy.color = copy.color * new Color(
                    tint.r * shade, tint.g * shade, tint.b * shade, 1f);
            }
            body.AddComponent<MeshFilter>().sharedMesh = mesh;
            body.AddComponent<MeshRenderer>().sharedMaterial = copy;
            return body;
        }

        /// <summary>
        /// Adds an empty child tagged snappoint at the given local position; its name is a
        /// localization token.
        /// </summary>
        private static void Snap(
            Transform parent, string name, Point3 position, int layer)
        {
            GameObject snap = new GameObject(name) { tag = "snappoint", layer = layer };
            snap.transform.SetParent(parent, false);
            snap.transform.localPosition = new Vector3(
                position.X, position.Y, position.Z);
        }

        /// <summary>
        /// Searches every renderer on the material donor, inactive ones included, and takes the
        /// first shared material named exactly materialName or with Unity's " (Instance)" suffix.
        /// It throws if the donor prefab or the material is absent, which refuses the railing.
        /// </summary>
        private static Material FindMaterial(string prefabName, string materialName)
        {
            GameObject donor = PrefabManager.Instance.GetPrefab(prefabName);
            if (donor == null)
            {
                throw new InvalidOperationException(
                    "Material donor prefab unavailable: " + prefabName);
            }
            return donor.GetComponentsInChildren<Renderer>(true)
                .SelectMany(renderer => renderer.sharedMaterials)
                .FirstOrDefault(candidate => candidate != null && (
                    candidate.name == materialName ||
                    candidate.name == materialName + " (Instance)")) ??
                throw new InvalidOperationException(
                    "Donor material unavailable: " + materialName +
                    " on " + prefabName);
        }

        /// <summary>
        /// Further calls do nothing once unsubscribed; Register itself calls this.
        /// </summary>
        public void Dispose()
        {
            if (!_subscribed) { return; }
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            _subscribed = false;
        }
    }
}
