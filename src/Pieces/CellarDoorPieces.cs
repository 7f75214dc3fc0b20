/*
 * Registers the cellar-door building pieces with Jotunn once the vanilla prefabs exist, and adds
 * their English text. Install adds the text and subscribes Register to the prefab-available event.
 * Register then unsubscribes and runs Add for each cellar family. Add clones a donor door, checks
 * the donor and the costs against the blueprint, strips the clone and rebuilds its frame, sloped
 * leaves, runtime and snap points. Verify checks the result before the piece goes to PieceManager.
 * An exception inside Add refuses only that family, and a closing log line reports how many
 * registered and which were refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenroNor.ConcernedLadders.Domain.Doors;
using RenroNor.ConcernedLadders.Runtime;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RenroNor.ConcernedLadders.Pieces;

/// The two cellar-door chutes' English text.
internal static class CellarDoorLocalization
{
    /// <summary>
    /// Adds the translation set from CellarDoors.English under the "English" language key.
    /// </summary>
    internal static void Register()
    {
        var localization = LocalizationManager.Instance.GetLocalization();
        string english = "English";   /* a ref local for the reference overload */
        localization.AddTranslation(ref english, CellarDoors.English());
    }
}

/// Registers the cellar chutes from the shared door kit. They differ from the
/// trapdoors in three things: the frame is built from prism meshes (a cellar
/// is a closed room, so an aperture with no frame around it would be an
/// unbounded hole in one), the cover is a slope of hinged leaves, and
/// CellarLeaves drives the leaves in place of TrapdoorLid.
internal sealed class CellarDoorPieceRegistration : IDisposable
{
    /// <summary>
    /// Prefab names that got through Add. It is an ordinal set, so a repeated prefab name is
    /// counted once in RegisteredCount.
    /// </summary>
    readonly HashSet<string> _registered = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Refused prefab names in refusal order. They are listed in the summary that Register logs.
    /// </summary>
    readonly List<string> _refused = new List<string>();
    readonly Action<string> _log;
    bool _subscribed;
    /// <summary>
    /// Set by the first Register call. After that, Register and Install both return at once, so
    /// building runs at most once per instance.
    /// </summary>
    bool _attempted;
    internal CellarDoorPieceRegistration(Action<string> log) { _log = log; }
    internal int RegisteredCount => _registered.Count;

    internal void Install()
    {
        // A second Install, or an Install after Register has run, subscribes nothing, so the
        // handler is attached at most once.
        if (_subscribed || _attempted) return;
        CellarDoorLocalization.Register();
        PrefabManager.OnVanillaPrefabsAvailable += Register;
        _subscribed = true;
    }

    internal void Register()
    {
        if (_attempted) return;
        _attempted = true;
        // Detaches the event handler before building, so a later raise of
        // OnVanillaPrefabsAvailable does not reach this instance.
        Dispose();
        CellarLeaves.Log = _log;   /* the runtime and the registration keep one log */
        // A false result is only logged, and registration of the pieces goes on.
        if (!TrapdoorLid.ResolveLayers())
            _log("Concerned Ladders cellar doors: a collision layer the leaves check is missing, so every cover stays shut.");
        foreach (var cellar in CellarDoors.All) Add(cellar);
        // For example, with three families and one refused, the line reads "2 of 3 registered;
        // refused <prefab>."
        _log("Concerned Ladders cellar doors: " + _registered.Count + " of " + CellarDoors.All.Count + " registered" +
            (_refused.Count == 0 ? "." : "; refused " + string.Join(", ", _refused) + "."));
    }

    void Add(CellarDoorFamily cellar)
    {
        var door = cellar.Door;
        var prefab = cellar.Prefab;
        try
        {
            var donor = PrefabManager.Instance.GetPrefab(door.Donor);
            // A missing donor passes null to DonorMismatches. Any mismatch refuses the family
            // before a clone is made.
            var divergence = TrapdoorBlueprint.DonorMismatches(door, donor == null ? null : DoorPieceKit.Read(donor));
            if (divergence.Count > 0)
            {
                Refuse(cellar, "the installed donor differs from the pinned matrix: " + string.Join("; ", divergence));
                return;
            }
            var materials = TrapdoorBlueprint.MaterialsFor(door);
            var surface = DoorSurfaces.For(door);
            var lid = DoorPieceKit.DonorMaterial(donor, materials.Lid);
            var frame = DoorPieceKit.DonorMaterial(donor, materials.Frame);
            // A null worn material means the donor has none for this door. FrameRoot is then built
            // once and used for both conditions.
            var frameWorn = materials.FrameWorn == null ? null : DoorPieceKit.DonorMaterial(donor, materials.FrameWorn);
            var requirements = new RequirementConfig[cellar.Costs.Count];
            for (int i = 0; i < requirements.Length; i++)
                requirements[i] = new RequirementConfig(cellar.Costs[i].Item, cellar.Costs[i].Amount, 0, true);
            var configuration = new PieceConfig
            {
                Name = "$" + cellar.Token,
                Description = "$cl_cellardoor_description",
                PieceTable = "Hammer",
                Category = "Building",
                Usage = CellarBlueprint.Usage.ToArray(),
                CraftingStation = door.Station,
                Requirements = requirements
            };
            var registration = new CustomPiece(prefab, door.Donor, configuration);
            var clone = registration.PiecePrefab;
            // The clone must be inactive, so the components added below do not wake while the
            // prefab is still incomplete.
            if (clone == null || clone.activeInHierarchy) throw new InvalidOperationException("Expected an inactive-parent custom prefab clone.");
            Piece piece; WearNTear wear; Door placed;
            DoorPieceKit.RequireRoot(clone, out piece, out wear, out placed);
            // The clone's requirements, as Jotunn applied them, are compared back to the family's
            // cost list. A difference throws and becomes a refusal.
            var costDifferences = TrapdoorBlueprint.RequirementMismatches(cellar.Costs, DoorPieceKit.Requirements(piece));
            if (costDifferences.Count > 0)
                throw new InvalidOperationException("The clone's requirements are not the cellar door's cost: " + string.Join("; ", costDifferences));
            // NameToLayer returns -1 for an unknown layer name.
            int piecesLayer = LayerMask.NameToLayer("piece");
            if (piecesLayer < 0) throw new InvalidOperationException("The game's piece collision layer is absent.");
            // Stripping happens before any part is added. Verify later uses IsBlueprintPart to
            // tell the added parts from anything the donor left behind.
            DoorPieceKit.Strip(clone);
            clone.layer = piecesLayer;
            placed.m_name = "$" + cellar.Token;   /* a hatch is not a door: it names itself a hatch in the build menu and on hover */

            /* Two frame roots, one per condition, adopted as the placed
               piece's standard presentation alternatives (the same root twice
               when the donor has no worn material). Each puts the donor's
               material for its condition on the blueprint's prism geometry. */
            var fresh = FrameRoot(clone.transform, "new", frame, surface.Frame, piecesLayer);
            var weathered = frameWorn == null ? fresh :
                FrameRoot(clone.transform, "worn", frameWorn, surface.Frame, piecesLayer);
            DoorPieceKit.AdoptPresentation(wear, fresh, weathered);
            // The frame colliders are direct children of the root and are separate from the
            // rendered prisms under the "new" and "worn" roots. Verify requires each one to be
            // convex, not a trigger, and carried by no rigidbody.
            foreach (var shape in CellarBlueprint.FrameMeshes)
            {
                var part = new GameObject(shape.Name) { layer = piecesLayer };
                part.transform.SetParent(clone.transform, false);
                var collider = part.AddComponent<MeshCollider>();
                collider.convex = true;
                collider.sharedMesh = ColliderMesh(shape);
            }
            // Every leaf pivot hangs under this one transform, so its X rotation tilts the whole
            // cover as one slope.
            var slope = new GameObject("slope") { layer = piecesLayer };
            slope.transform.SetParent(clone.transform, false);
            slope.transform.localPosition = DoorPieceKit.Vector(CellarBlueprint.SlopePosition);
            slope.transform.localRotation = Quaternion.Euler(CellarBlueprint.SlopeEulerX, 0f, 0f);
            var hinge = DoorPieceKit.HingeMaterial(lid);
            foreach (var leaf in CellarBlueprint.Leaves)
            {
                // The pivot's name comes from CellarBlueprint.Hinge. Verify and IsBlueprintPart
                // look the pivot up by that same name. The leaf collider and visuals are its
                // children, so they swing with it.
                var pivot = new GameObject(CellarBlueprint.Hinge(leaf)) { layer = piecesLayer };
                pivot.transform.SetParent(slope.transform, false);
                pivot.transform.localPosition = DoorPieceKit.Vector(CellarBlueprint.HingePosition(leaf));
                pivot.transform.localRotation = Quaternion.identity;
                DoorPieceKit.KinematicBody(pivot);
                var collider = CellarBlueprint.LeafCollider(leaf);
                DoorPieceKit.ColliderBox(pivot.transform, collider.Name, collider.Centre, collider.Size, piecesLayer);
                var visual = CellarBlueprint.LeafVisual(leaf);
                DoorPieceKit.LeafVisuals(pivot.transform, visual.Name, visual.Centre, visual.Size,
                    LeafPattern.For(door), lid, frame, hinge, surface, piecesLayer);
                foreach (var mark in CellarBlueprint.HingeMarks(leaf))
                    DoorPieceKit.VisualBox(pivot.transform, mark.Name, mark.Centre, mark.Size, hinge, surface.Leaf, piecesLayer);
            }
            // Verify requires exactly one CellarLeaves, on the root, with SwingSeconds inside the
            // HatchMotion range.
            var runtime = clone.AddComponent<CellarLeaves>();
            runtime.SwingSeconds = door.SwingSeconds;
            foreach (var point in CellarGeometry.CornerSnaps)
                DoorPieceKit.Snap(clone.transform, "$hud_snappoint_corner", DoorPieceKit.Vector(point), piecesLayer);
            // A misbuilt part makes Verify throw, so such a piece never reaches the icon step or
            // PieceManager.
            Verify(clone, wear);
            DoorPieceKit.Icon(clone, piece, prefab, "cellar door", _log);
            // The prefab is recorded as registered only after Jotunn accepts the piece. A
            // rejection throws into the catch below.
            if (!PieceManager.Instance.AddPiece(registration))
                throw new InvalidOperationException("Jotunn rejected the custom piece registration.");
            _registered.Add(prefab);
            _log("Registered Concerned Ladders prefab " + prefab + " from " + door.Donor + ".");
        }
        catch (Exception error)
        {
            // Any exception from any step refuses only this family. Register's loop goes on to the
            // next one.
            Refuse(cellar, RenroNor.Diagnostics.SafeFailure.Brief(error));
        }
    }

    void Refuse(CellarDoorFamily cellar, string reason)
    {
        _refused.Add(cellar.Prefab);
        _log("Concerned Ladders cellar door " + cellar.Prefab + " NOT registered: " + reason + ". " +
            "Placed " + cellar.English + "s are deleted by the game if a world is loaded in this session; restart after repair.");
    }

    static Mesh ColliderMesh(CellarMesh shape)
    {
        // The collider mesh is keyed on the shape's name alone. FrameRoot's render meshes add the
        // UV region's key, so one prism can have a separate render mesh for each region.
        return DoorPieceKit.UnityMesh("cellar_" + shape.Name + "_tile", () => shape);
    }

    /// <summary>
    /// Builds one presentation root with a MeshFilter and MeshRenderer for each
    /// CellarGeometry.Frame prism. It adds no colliders of its own.
    /// </summary>
    static GameObject FrameRoot(Transform parent, string name, Material material, UvRegion region, int layer)
    {
        var root = DoorPieceKit.PresentationRoot(parent, name, layer);
        foreach (var prism in CellarGeometry.Frame)
        {
            var part = new GameObject(prism.Name) { layer = layer };
            part.transform.SetParent(root.transform, false);
            part.AddComponent<MeshFilter>().sharedMesh = DoorPieceKit.UnityMesh(
                "cellar_" + prism.Name + "_" + region.Key, () => CellarBlueprint.Mesh(prism, region));
            var renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
        }
        return root;
    }

    static void Verify(GameObject prefab, WearNTear wear)
    {
        /* The frame: every frame mesh is a convex, non-trigger mesh collider
           with a mesh, and no rigidbody carries it. */
        DoorPieceKit.VerifyStripped(prefab, wear, part => IsBlueprintPart(prefab.transform, part));
        foreach (var shape in CellarBlueprint.FrameMeshes)
        {
            var part = prefab.transform.Find(shape.Name);
            var collider = part == null ? null : part.GetComponent<MeshCollider>();
            // UnderBody also catches a rigidbody on any ancestor up to the root, not only on the
            // part itself.
            if (collider == null || !collider.convex || collider.sharedMesh == null || collider.isTrigger || UnderBody(part, prefab.transform))
                throw new InvalidOperationException("The frame collider " + shape.Name + " is missing or not a static convex mesh.");
        }

        /* The cover: under the slope, each leaf's pivot is a kinematic body
           without gravity and carries its leaf's box collider. */
        var slope = prefab.transform.Find("slope");
        if (slope == null) throw new InvalidOperationException("The cellar door has no slope transform.");
        foreach (var leaf in CellarBlueprint.Leaves)
        {
            // Leaves are found by their hinge name under "slope", matching the names Add gave
            // them.
            var pivot = slope.Find(CellarBlueprint.Hinge(leaf));
            var body = pivot == null ? null : pivot.GetComponent<Rigidbody>();
            var collider = pivot == null ? null : pivot.Find(CellarBlueprint.LeafCollider(leaf).Name);
            if (body == null || !body.isKinematic || body.useGravity || collider == null || collider.GetComponent<BoxCollider>() == null)
                throw new InvalidOperationException("The " + leaf + " leaf's pivot, body or collider is missing or misconfigured.");
        }

        var runtime = prefab.GetComponentsInChildren<CellarLeaves>(true);
        // Written as a negated range test so that a NaN SwingSeconds also fails.
        if (runtime.Length != 1 || runtime[0].gameObject != prefab || !(runtime[0].SwingSeconds >= HatchMotion.MinimumSwingSeconds && runtime[0].SwingSeconds <= HatchMotion.MaximumSwingSeconds))
            throw new InvalidOperationException("The leaf runtime is missing, duplicated or misconfigured.");
        // Inactive children are counted too. Together with the name lookups below, this check
        // means any collider left from the donor, or any extra collider, fails the piece.
        if (prefab.GetComponentsInChildren<Collider>(true).Length != CellarBlueprint.QueryIgnores.Count)
            throw new InvalidOperationException("The cellar door's colliders are not exactly the ones its leaves ignore.");
        foreach (var name in CellarBlueprint.QueryIgnores)
        {
            var part = prefab.transform.Find(name);
            if (part == null || part.GetComponent<Collider>() == null)
                throw new InvalidOperationException("The leaf runtime's own collider " + name + " is missing.");
        }
        // The cover is driven only by CellarLeaves, so a TrapdoorLid surviving the strip fails the
        // piece.
        if (prefab.GetComponentsInChildren<TrapdoorLid>(true).Length != 0)
            throw new InvalidOperationException("A cellar door must not carry the trapdoor lid runtime.");
    }

    /// <summary>
    /// Walks from the part up to the root, inclusive. It returns true at the first Rigidbody found,
    /// and false on reaching the root or running out of parents.
    /// </summary>
    static bool UnderBody(Transform part, Transform root)
    {
        for (var cursor = part; cursor != null; cursor = cursor.parent)
        {
            if (cursor.GetComponent<Rigidbody>() != null) return true;
            if (cursor == root) return false;
        }
        return false;
    }

    /// <summary>
    /// Accepts three placements: a frame-mesh name directly under the root, any child of the "new"
    /// or "worn" roots, and any child of a named leaf pivot under "slope". For example,
    /// root/slope/&lt;hinge&gt;/&lt;leaf collider&gt; is true, while root/slope itself is false.
    /// </summary>
    static bool IsBlueprintPart(Transform root, Transform part)
    {
        var parent = part.parent;
        if (parent == null) return false;
        if (parent == root) return CellarBlueprint.FrameMeshes.Any(shape => shape.Name == part.name);
        if (parent.parent == root) return parent.name == "new" || parent.name == "worn";   /* the two presentation variants */
        var grandparent = parent.parent;
        return grandparent != null && grandparent.name == "slope" && grandparent.parent == root &&
            CellarBlueprint.Leaves.Any(leaf => CellarBlueprint.Hinge(leaf) == parent.name);
    }

    /// <summary>
    /// Only detaches the handler. Repeated calls do nothing once unsubscribed.
    /// </summary>
    public void Dispose()
    {
        if (!_subscribed) return;
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        _subscribed = false;
    }
}
