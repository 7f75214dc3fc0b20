/*
 * Registers one trapdoor Hammer piece per DoorFamily once Jotunn reports that vanilla prefabs are
 * available. Each family's donor is cloned, and the clone's parts are replaced with a frame, a
 * hinged lid and a TrapdoorLid component. Install adds the English strings and subscribes
 * Register. Register runs at most once: it unsubscribes, resolves the lid's collision layers and
 * calls Add for every family. Add checks the donor and the clone's recipe against pinned values in
 * TrapdoorBlueprint before building anything, and Verify checks the finished prefab. A family
 * whose donor differs or whose build throws is refused with a log line, and the other families
 * still register.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenroNor.ConcernedLadders.Domain.Families;
using RenroNor.ConcernedLadders.Domain.Doors;
using RenroNor.ConcernedLadders.Runtime;
using RenroNor.Diagnostics;
using RenroNor.Ladders;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RenroNor.ConcernedLadders.Pieces
{
    /// <summary>
    /// Adds the trapdoor's English strings; Install calls it before subscribing to the prefab
    /// event.
    /// </summary>
    internal static class TrapdoorLocalization
    {
        internal static void Register()
        {
            CustomLocalization localization =
                LocalizationManager.Instance.GetLocalization();
            // Passed by ref to AddTranslation, hence the local variable.
            string language = "English";
            localization.AddTranslation(
                ref language, TrapdoorBlueprint.English());
        }
    }

    internal sealed class TrapdoorPieceRegistration : IDisposable
    {
        private readonly Action<string> _log;
        private bool _subscribed;
        /// <summary>
        /// Set by the first Register call and never cleared, which makes registration one-shot and
        /// blocks any later Install.
        /// </summary>
        private bool _attempted;
        /// <summary>
        /// Trapdoor prefab names added to Jotunn, compared ordinally.
        /// </summary>
        private readonly HashSet<string> _registered =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Refused trapdoor prefab names, in family order, for the summary line.
        /// </summary>
        private readonly List<string> _refused = new List<string>();

        internal TrapdoorPieceRegistration(Action<string> log)
        {
            _log = log;
        }

        internal int RegisteredCount { get { return _registered.Count; } }

        internal void Install()
        {
            // Ignored if already subscribed or if Register has already run, so the handler is
            // never attached twice, nor attached after it has become inert.
            if (_subscribed || _attempted) { return; }
            TrapdoorLocalization.Register();
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            _subscribed = true;
        }

        internal void Register()
        {
            if (_attempted) { return; }
            // Flags and unsubscribes first, so a repeated event or a direct call does nothing.
            _attempted = true;
            Dispose();
            // The lid component logs through the same sink.
            TrapdoorLid.Log = _log;
            // A missing layer is logged but does not stop registration; the pieces still register.
            if (!TrapdoorLid.ResolveLayers())
            {
                _log("Concerned Ladders trapdoors: a collision layer the " +
                    "lid checks is missing, so every lid stays shut.");
            }
            foreach (DoorFamily family in DoorFamilies.All)
            {
                Add(family);
            }
            _log("Concerned Ladders trapdoors: " + _registered.Count + " of " +
                DoorFamilies.All.Count + " registered" +
                (_refused.Count == 0 ? "." :
                    "; refused " + string.Join(", ", _refused) + "."));
        }

        private void Add(DoorFamily family)
        {
            string prefab = family.TrapdoorPrefab;
            try
            {
                GameObject donor = PrefabManager.Instance.GetPrefab(family.Donor);
                // The donor, or null when it is absent, is read and compared with the pinned
                // matrix. Any difference refuses the family without an exception and before any
                // clone is made.
                IReadOnlyList<string> drift = TrapdoorBlueprint.DonorMismatches(
                    family, donor == null ? null : DoorPieceKit.Read(donor));
                if (drift.Count > 0)
                {
                    Refuse(family, "the installed donor differs from " +
                        "the pinned matrix: " + string.Join("; ", drift));
                    return;
                }
                TrapdoorMaterials materials = TrapdoorBlueprint.MaterialsFor(family);
                DoorSurface surface = DoorSurfaces.For(family);
                // Lid and frame materials are required from the donor; a worn-frame material is
                // looked up only when the blueprint names one.
                Material lidMaterial = DoorPieceKit.DonorMaterial(donor, materials.Lid);
                Material frame = DoorPieceKit.DonorMaterial(donor, materials.Frame);
                Material wornFrame = materials.FrameWorn == null ? null :
                    DoorPieceKit.DonorMaterial(donor, materials.FrameWorn);
                // Costs come straight from the family, in the family's order, and each is
                // refundable.
                RequirementConfig[] costs =
                    new RequirementConfig[family.Costs.Count];
                for (int index = 0; index < costs.Length; index++)
                {
                    costs[index] = new RequirementConfig(
                        family.Costs[index].Item,
                        family.Costs[index].Amount, 0, true);
                }

                PieceConfig config = new PieceConfig
                {
                    Name = "$" + family.TrapdoorToken,
                    Description = "$cl_trapdoor_description",
                    PieceTable = "Hammer",
                    Category = "Building",
                    Usage = TrapdoorBlueprint.Usage.ToArray(),
                    CraftingStation = family.Station,
                    Requirements = costs
                };
                CustomPiece custom = new CustomPiece(
                    prefab, family.Donor, config);
                GameObject root = custom.PiecePrefab;
                // The build below expects a clone that is not active in the hierarchy; anything
                // else refuses the family.
                if (root == null || root.activeInHierarchy)
                {
                    throw new InvalidOperationException(
                        "Expected an inactive-parent custom prefab clone.");
                }
                Piece piece;
                WearNTear wear;
                Door door;
                // Pulls out the root's Piece, WearNTear and Door for reuse.
                DoorPieceKit.RequireRoot(root, out piece, out wear, out door);
                // The clone's requirements, read back from its Piece, must match the pinned cost;
                // any difference refuses the family.
                IReadOnlyList<string> costDifferences =
                    TrapdoorBlueprint.RequirementMismatches(
                        family, DoorPieceKit.Requirements(piece));
                if (costDifferences.Count > 0)
                {
                    throw new InvalidOperationException(
                        "The clone's requirements are not the " +
                        "pinned cost: " + string.Join("; ", costDifferences));
                }
                int layer = LayerMask.NameToLayer("piece");
                if (layer < 0)
                {
                    throw new InvalidOperationException(
                        "The game's piece collision layer is absent.");
                }
                // Stripping happens only after both pinned checks pass; the door then takes the
                // trapdoor's name token.
                DoorPieceKit.Strip(root);
                root.layer = layer;
                door.m_name = "$" + family.TrapdoorToken;

                // With no worn-frame material, the same new-frame object serves as both the new
                // and the worn presentation.
                GameObject newFrame = FrameRoot(
                    root.transform, "new", frame, surface.Frame, layer);
                GameObject wornFrameRoot = wornFrame == null ? newFrame :
                    FrameRoot(root.transform, "worn", wornFrame, surface.Frame, layer);
                DoorPieceKit.AdoptPresentation(wear, newFrame, wornFrameRoot);
                // Frame colliders sit directly on the root, the only place IsBlueprintPart accepts
                // them.
                foreach (TrapdoorPart part in TrapdoorBlueprint.FrameColliders)
                {
                    Collider(root.transform, part, layer);
                }

                // The lid collider, lid visuals and straps are children of the hinge, placed in
                // hinge space, so turning the hinge moves them all together about the hinge
                // position.
                GameObject hinge = new GameObject("lid_hinge")
                    { layer = layer };
                hinge.transform.SetParent(root.transform, false);
                hinge.transform.localPosition = DoorPieceKit.Vector(
                    TrapdoorBlueprint.HingePosition);
                hinge.transform.localRotation = Quaternion.identity;
                DoorPieceKit.KinematicBody(hinge);
                Collider(hinge.transform, TrapdoorBlueprint.LidCollider, layer);
                TrapdoorPart lid = TrapdoorBlueprint.LidVisual;
                Material hingeMaterial = DoorPieceKit.HingeMaterial(lidMaterial);
                DoorPieceKit.LeafVisuals(hinge.transform, lid.Name, lid.Centre,
                    lid.Size, LeafPattern.For(family), lidMaterial, frame,
                    hingeMaterial, surface, layer);
                foreach (TrapdoorPart strap in TrapdoorBlueprint.HingeStraps)
                {
                    Visual(hinge.transform, strap, hingeMaterial,
                        surface.Leaf, layer);
                }
                // Verify checks this swing time against HatchMotion's bounds.
                TrapdoorLid swing = root.AddComponent<TrapdoorLid>();
                swing.SwingSeconds = family.SwingSeconds;
                // One corner snap point is added for each entry in HatchGeometry.CornerSnaps.
                foreach (ClimbPoint corner in HatchGeometry.CornerSnaps)
                {
                    DoorPieceKit.Snap(root.transform, "$hud_snappoint_corner",
                        DoorPieceKit.Vector(corner), layer);
                }
                // Verify runs before the icon and AddPiece, so a prefab that fails it is never
                // rendered or registered.
                Verify(root, wear);
                DoorPieceKit.Icon(root, piece, prefab, "trapdoor", _log);
                if (!PieceManager.Instance.AddPiece(custom))
                {
                    throw new InvalidOperationException(
                        "Jotunn rejected the custom piece registration.");
                }
                _registered.Add(prefab);
                _log("Registered Concerned Ladders prefab " + prefab +
                    " from " + family.Donor + ".");
            }
            catch (Exception error)
            {
                // Thrown failures end here in Refuse, just as the donor-drift case does.
                Refuse(family, SafeFailure.Brief(error));
            }
        }

        /// <summary>
        /// Records the prefab name for the summary and logs the reason, along with the warning that
        /// placed trapdoors of this family are removed if a world loads in this session.
        /// </summary>
        private void Refuse(DoorFamily family, string reason)
        {
            _refused.Add(family.TrapdoorPrefab);
            _log("Concerned Ladders trapdoor " + family.TrapdoorPrefab +
                " NOT registered: " + reason +
                ". Placed " + family.EnglishTrapdoor + "s are deleted by the " +
                "game if a world is loaded in this session; restart after repair.");
        }

        /// <summary>
        /// Throws unless the strip left only blueprint parts, and exactly one TrapdoorLid sits on
        /// the root itself. It also needs lid_hinge to hold the named lid child with a BoxCollider,
        /// and SwingSeconds to lie within HatchMotion's inclusive bounds. The bounds are written as
        /// negated comparisons, so a NaN swing time also fails.
        /// </summary>
        private static void Verify(GameObject prefab, WearNTear wear)
        {
            DoorPieceKit.VerifyStripped(prefab, wear,
                part => IsBlueprintPart(prefab.transform, part));
            TrapdoorLid[] lids =
                prefab.GetComponentsInChildren<TrapdoorLid>(true);
            Transform hinge = prefab.transform.Find("lid_hinge");
            Transform lid = hinge == null ? null :
                hinge.Find(TrapdoorBlueprint.LidCollider.Name);
            if (lids.Length != 1 || lids[0].gameObject != prefab ||
                lid == null || lid.GetComponent<BoxCollider>() == null ||
                !(lids[0].SwingSeconds >= HatchMotion.MinimumSwingSeconds) || !(lids[0].SwingSeconds <= HatchMotion.MaximumSwingSeconds))
            {
                throw new InvalidOperationException(
                    "The lid runtime, its hinge or its collider is missing or misconfigured.");
            }
        }

        /// <summary>
        /// Treats a transform as blueprint-built when it is a root child named like a frame
        /// collider, or a grandchild under a root child called new, worn or lid_hinge. For example,
        /// root/lid_hinge/strap passes; root/new/a/b fails because the parent of b is not a root
        /// child; the root itself has no parent and fails.
        /// </summary>
        private static bool IsBlueprintPart(Transform root, Transform part)
        {
            Transform parent = part.parent;
            if (parent == null)
            {
                return false;
            }
            if (parent == root)
            {
                return TrapdoorBlueprint.FrameColliders.Any(
                    p => p.Name == part.name);
            }
            string group = parent.name;
            return parent.parent == root &&
                (group == "new" || group == "worn" ||
                    group == "lid_hinge");
        }

        /// <summary>
        /// Makes a named presentation root and fills it with every frame visual in a single
        /// material.
        /// </summary>
        private static GameObject FrameRoot(
            Transform parent, string name, Material material,
            UvRegion region, int layer)
        {
            GameObject root = DoorPieceKit.PresentationRoot(parent, name, layer);
            foreach (TrapdoorPart part in TrapdoorBlueprint.FrameVisuals)
            {
                Visual(root.transform, part, material, region, layer);
            }
            return root;
        }

        /// <summary>
        /// A thin wrapper that passes a blueprint part's name, centre and size to the shared visual
        /// box builder.
        /// </summary>
        private static void Visual(
            Transform parent, TrapdoorPart part, Material material,
            UvRegion region, int layer)
        {
            DoorPieceKit.VisualBox(parent, part.Name, part.Centre,
                part.Size, material, region, layer);
        }

        /// <summary>
        /// The collider counterpart of Visual: a box with no renderer, on the given layer.
        /// </summary>
        private static void Collider(
            Transform parent, TrapdoorPart part, int layer)
        {
            DoorPieceKit.ColliderBox(parent, part.Name, part.Centre,
                part.Size, layer);
        }

        /// <summary>
        /// Detaches Register if it is still attached; further calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (!_subscribed) { return; }
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            _subscribed = false;
        }
    }
}
