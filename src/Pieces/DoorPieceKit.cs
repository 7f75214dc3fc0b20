/*
 * Builds door pieces from a donor door prefab. Read and Requirements turn the donor's components
 * into plain DonorFacts values. RequireRoot, Strip and AdoptPresentation reduce a clone of the
 * donor to its root components plus a bare "door" leaf, and point its wear states at new
 * presentation roots. VerifyStripped then checks that result. The box helpers fill those roots
 * with cached meshes, colliders and snap points, and Icon renders the finished prefab's icon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using RenroNor.ConcernedLadders.Domain.Doors;
using RenroNor.Ladders;
using UnityEngine;

namespace RenroNor.ConcernedLadders.Pieces
{
    internal static class DoorPieceKit
    {
        /// <summary>
        /// Each fact is read defensively, so a donor missing any component still yields a record.
        /// Missing values get a marker: Health is NaN without WearNTear, Material is -1, strings
        /// are null and flags are false.
        /// </summary>
        internal static DonorFacts Read(GameObject donor)
        {
            var piece = donor.GetComponent<Piece>();
            var wear = donor.GetComponent<WearNTear>();
            var door = donor.GetComponent<Door>();
            return new DonorFacts
            {
                HasPiece = piece != null,
                HasWearNTear = wear != null,
                HasDoor = door != null,
                HasNetView = donor.GetComponent<ZNetView>() != null,
                HasRootAnimator = donor.GetComponent<Animator>() != null,
                HasLeaf = donor.transform.Find("door") != null,
                Station = piece != null && piece.m_craftingStation != null ? piece.m_craftingStation.name : null,
                Requirements = piece == null
                    ? Array.Empty<ObservedRequirement>()
                    : DoorPieceKit.Requirements(piece),
                Health = wear != null ? wear.m_health : float.NaN,
                Material = wear != null ? (int)wear.m_materialType : -1,
                Burnable = wear != null && wear.m_burnable,
                DoorName = door != null ? door.m_name : null,
                HasKeyItem = door != null && door.m_keyItem != null,
                CanNotBeClosed = door != null && door.m_canNotBeClosed,
                ChecksGuardStone = door != null && door.m_checkGuardStone,
                HasOpenEnable = door != null && door.m_openEnable != null,
                OpenEffect = door != null ? Effects(door.m_openEffects) : null,
                CloseEffect = door != null ? Effects(door.m_closeEffects) : null,
            };
        }

        /// <summary>
        /// The result has one entry per slot of m_resources, in the same order. A null slot becomes
        /// (null, 0, false) rather than being skipped, so indices stay aligned with the donor's
        /// list. A null m_resources gives an empty list.
        /// </summary>
        internal static IReadOnlyList<ObservedRequirement> Requirements(Piece piece)
        {
            var requirements = piece.m_resources ?? Array.Empty<Piece.Requirement>();
            var observed = new ObservedRequirement[requirements.Length];
            for (var i = 0; i < requirements.Length; i++)
            {
                var requirement = requirements[i];
                observed[i] = requirement == null
                    ? new ObservedRequirement(null, 0, false)
                    : new ObservedRequirement(
                        requirement.m_resItem != null ? requirement.m_resItem.name : null,
                        requirement.m_amount,
                        requirement.m_recover);
            }
            return observed;
        }

        private static string Effects(EffectList effects)
        {
            // Returns null when there is no list. This keeps "no effect list" distinct from an
            // empty list, which joins to "".
            if (effects?.m_effectPrefabs == null)
            {
                return null;
            }
            return string.Join(",", effects.m_effectPrefabs.Select(effect =>
                effect != null && effect.m_prefab != null ? effect.m_prefab.name : "<none>"));
        }

        // -- materials ----------------------------------------------------------

        internal static Material DonorMaterial(GameObject donor, string name)
        {
            // Searches every renderer, inactive ones included, across all material slots, and
            // returns the first match. A name plus " (Instance)" also matches, because Unity gives
            // that suffix to a material copied per renderer. It throws when nothing matches
            // instead of returning null.
            return donor.GetComponentsInChildren<Renderer>(true)
                .SelectMany(renderer => renderer.sharedMaterials)
                .FirstOrDefault(candidate => candidate != null &&
                    (candidate.name == name || candidate.name == name + " (Instance)"))
                ?? throw new InvalidOperationException(
                    "Donor material unavailable: " + name + " on " + donor.name);
        }

        // A copy of the leaf's material, darkened.
        internal static Material HingeMaterial(Material leaf)
        {
            // Copying keeps the donor's shader and textures, and the suffix keeps the copy's name
            // distinct from the leaf's.
            var material = new Material(leaf)
            {
                name = leaf.name + "_tcc_hinge",
            };
            if (material.HasProperty("_Color"))
            {
                // Only RGB is scaled, by 0.35, and alpha is kept; a colour of (0.8, 0.6, 0.4, 1)
                // becomes (0.28, 0.21, 0.14, 1). Shaders without _Color get an undarkened copy.
                material.color *= new Color(0.35f, 0.35f, 0.35f, 1f);
            }
            return material;
        }

        // -- the prefab ---------------------------------------------------------

        internal static void RequireRoot(GameObject prefab, out Piece piece,
            out WearNTear wear, out Door door)
        {
            // Returns the three components through out parameters. The throw also covers ZNetView
            // and Animator, which the later steps need on the root but which are not returned.
            piece = prefab.GetComponent<Piece>();
            wear = prefab.GetComponent<WearNTear>();
            door = prefab.GetComponent<Door>();
            if (piece == null || wear == null || door == null ||
                prefab.GetComponent<ZNetView>() == null || prefab.GetComponent<Animator>() == null)
            {
                throw new InvalidOperationException(
                    "The clone lost a root component the donor had.");
            }
        }

        // Destroys the root's LOD groups, colliders, renderers and mesh filters,
        // every child except the "door" leaf, and everything on the leaf but its
        // transform.
        internal static void Strip(GameObject prefab)
        {
            foreach (var component in prefab.GetComponents<LODGroup>())
            {
                UnityEngine.Object.DestroyImmediate(component);
            }
            foreach (var component in prefab.GetComponents<Collider>())
            {
                UnityEngine.Object.DestroyImmediate(component);
            }
            foreach (var component in prefab.GetComponents<Renderer>())
            {
                UnityEngine.Object.DestroyImmediate(component);
            }
            foreach (var component in prefab.GetComponents<MeshFilter>())
            {
                UnityEngine.Object.DestroyImmediate(component);
            }

            // The donor's leaf is kept, so the animation bound to this hierarchy
            // keeps resolving.
            Transform leaf = null;
            // Runs backwards because destroying a child immediately shifts the indices of the ones
            // after it. Only the first child named "door" found this way is kept, and any others
            // are destroyed.
            for (var i = prefab.transform.childCount - 1; i >= 0; i--)
            {
                var child = prefab.transform.GetChild(i);
                if (leaf == null && child.name == "door")
                {
                    leaf = child;
                    continue;
                }
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
            if (leaf == null)
            {
                throw new InvalidOperationException("The clone has no 'door' leaf.");
            }
            for (var i = leaf.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.DestroyImmediate(leaf.GetChild(i).gameObject);
            }
            // Every component except Transform and Rigidbody goes in this pass.
            foreach (var component in leaf.GetComponents<Component>())
            {
                if (component is Transform || component is Rigidbody)
                {
                    continue;
                }
                UnityEngine.Object.DestroyImmediate(component);
            }
            // Rigidbodies are removed in a second pass, after the other leaf components that may
            // depend on one are gone.
            foreach (var rigidbody in leaf.GetComponents<Rigidbody>())
            {
                UnityEngine.Object.DestroyImmediate(rigidbody);
            }
        }

        internal static GameObject PresentationRoot(Transform parent, string name, int layer)
        {
            // The new root is parented without keeping world position, so it sits at the parent's
            // local origin.
            var root = new GameObject(name) { layer = layer };
            root.transform.SetParent(parent, false);
            return root;
        }

        // Every published wear state is a blueprint-local root; the donor's
        // wet, snow, fragment and non-solid presentation is dropped.
        internal static void AdoptPresentation(WearNTear wear, GameObject fresh, GameObject worn)
        {
            // One root serves as both worn and broken, so these states look the same.
            wear.m_new = fresh;
            wear.m_worn = worn;
            wear.m_broken = worn;
            if (worn != fresh)
            {
                // Only the fresh root starts visible. When a single root is passed for both, it
                // stays active.
                worn.SetActive(false);
            }
            wear.m_wet = null;
            wear.m_snow = null;
            wear.m_snowWorn = null;
            wear.m_snowBroken = null;
            // These are set to empty collections rather than null.
            wear.m_nonSolidRenderers = new List<Renderer>();
            wear.m_fragmentRoots = Array.Empty<GameObject>();
            // Local placeholders cannot promise donor center-of-mass behavior.
            wear.m_comOffset = Vector3.zero;
        }

        // A registered placement must match the blueprint: no inherited renderer
        // or collider, wear states on the piece's own roots, and a bare leaf.
        internal static void VerifyStripped(GameObject prefab, WearNTear wear,
            Func<Transform, bool> isBlueprintPart)
        {
            // Inactive objects are included, so a hidden donor part still fails the check.
            // isBlueprintPart decides what counts as built here.
            foreach (var collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                if (!isBlueprintPart(collider.transform))
                {
                    throw new InvalidOperationException(
                        "A donor collider survived on " + collider.name + ".");
                }
            }
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (!isBlueprintPart(renderer.transform))
                {
                    throw new InvalidOperationException(
                        "A donor renderer survived on " + renderer.name + ".");
                }
            }
            // Each state must be a direct child of the root, not merely somewhere under it.
            foreach (var state in new[] { wear.m_new, wear.m_worn, wear.m_broken })
            {
                if (state == null || state.transform.parent != prefab.transform)
                {
                    throw new InvalidOperationException(
                        "A wear state does not point at the piece's own presentation root.");
                }
            }
            // The leaf is kept but it is a bare animation target now.
            var leaf = prefab.transform.Find("door");
            // A single component means only the Transform is left.
            if (leaf == null || leaf.childCount != 0 || leaf.GetComponents<Component>().Length != 1)
            {
                throw new InvalidOperationException(
                    "The animated leaf is not a bare transform.");
            }
        }

        internal static void KinematicBody(GameObject pivot)
        {
            // Kinematic with no gravity, so the pivot moves only through its transform.
            var body = pivot.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
        }

        // -- meshes, cells, visuals, colliders ----------------------------------

        private static readonly Dictionary<string, Mesh> Meshes =
            new Dictionary<string, Mesh>(StringComparer.Ordinal);

        internal static Mesh UnityMesh(string key, Func<CellarMesh> build)
        {
            // The null check also catches a cached mesh that Unity has since destroyed, which is
            // then rebuilt under the same key.
            if (Meshes.TryGetValue(key, out var existing) && existing != null)
            {
                return existing;
            }
            // The build delegate runs only on a cache miss.
            var portable = build();
            var mesh = new Mesh
            {
                name = "tcc_door_" + key,
                hideFlags = HideFlags.DontUnloadUnusedAsset,
            };
            mesh.vertices = portable.Vertices.Select(Vector).ToArray();
            mesh.normals = portable.Normals.Select(Vector).ToArray();
            mesh.uv = portable.Uvs.Select(uv => new Vector2(uv.U, uv.V)).ToArray();
            mesh.triangles = portable.Triangles.ToArray();
            // Bounds and tangents are derived after the triangles are set, because both depend on
            // the final geometry.
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            Meshes[key] = mesh;
            return mesh;
        }

        internal static void VisualBox(Transform parent, string name, ClimbPoint centre,
            ClimbPoint size, Material material, UvRegion region, int layer)
        {
            // The key holds only the size, with up to five decimals and an invariant "."
            // separator, plus the UV region. A box of 0.1 by 2 by 0.05 gives "box_0.1x2x0.05_"
            // followed by the region key, so every box of that size and region shares one mesh.
            var key = FormattableString.Invariant(
                $"box_{size.X:0.#####}x{size.Y:0.#####}x{size.Z:0.#####}_{region.Key}");
            // The mesh is built at the origin and the centre is applied through the transform,
            // which is why position is left out of the key.
            var mesh = UnityMesh(key, () => CellarBlueprint.Mesh(
                CellarBlueprint.BoxPrism(key, new ClimbPoint(0, 0, 0), size), region));
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = DoorPieceKit.Vector(centre);
            go.transform.localRotation = Quaternion.identity;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        internal static void LeafVisuals(Transform parent, string name, ClimbPoint centre,
            ClimbPoint size, LeafLook look, Material board, Material rail, Material strap,
            DoorSurface surface, int layer)
        {
            foreach (var piece in LeafPattern.Parts(name, centre, size, look))
            {
                // A rail gets the frame UV region and the rail material. Straps and boards use the
                // leaf region, with strap and board materials respectively.
                var material = piece.Role == LeafPieceRole.Rail ? rail
                    : piece.Role == LeafPieceRole.Strap ? strap
                    : board;
                VisualBox(parent, piece.Name, piece.Centre, piece.Size, material,
                    piece.Role == LeafPieceRole.Rail ? surface.Frame : surface.Leaf, layer);
            }
        }

        internal static void ColliderBox(Transform parent, string name, ClimbPoint centre,
            ClimbPoint size, int layer)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            var box = go.AddComponent<BoxCollider>();
            // The new object stays at the parent's origin, and the offset is carried by the
            // collider's centre instead.
            box.center = DoorPieceKit.Vector(centre);
            box.size = DoorPieceKit.Vector(size);
        }

        internal static void Snap(Transform parent, string name, Vector3 position, int layer)
        {
            // The "snappoint" tag is what identifies the object as a snap point; its local
            // position is the point itself.
            var go = new GameObject(name) { tag = "snappoint", layer = layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
        }

        internal static void Icon(GameObject prefab, Piece piece, string id, string what,
            Action<string> log)
        {
            // Uses Jotunn's isometric rotation as the default view.
            Icon(prefab, piece, id, what, log, RenderManager.IsometricRotation);
        }

        // Renders the piece icon with Jotunn; on failure the donor's icon stays.
        internal static void Icon(GameObject prefab, Piece piece, string id, string what,
            Action<string> log, Quaternion rotation)
        {
            if (Application.isBatchMode)
            {
                // There is no camera to render from on a dedicated server.
                return;
            }
            try
            {
                var icon = RenderManager.Instance.Render(prefab, rotation);
                // A result with no texture or an empty rect counts as a failure and goes through
                // the same fallback as an exception.
                if (icon == null || icon.texture == null || icon.rect.width <= 0f || icon.rect.height <= 0f)
                {
                    throw new InvalidOperationException("Jotunn returned no usable " + what + " icon.");
                }
                // The icon is assigned only on success, so any failure leaves the existing icon in
                // place.
                piece.m_icon = icon;
            }
            catch (Exception e)
            {
                // The first letter of what is capitalised, so "leaf" gives "Leaf icon fallback for
                // …".
                log(char.ToUpperInvariant(what[0]) + what.Substring(1) + " icon fallback for " + id + ": "
                    + Diagnostics.SafeFailure.Brief(e) + ". The donor's icon is shown.");
            }
        }

        internal static Vector3 Vector(ClimbPoint point)
        {
            // A straight component copy, with no axis swap or scaling.
            return new Vector3(point.X, point.Y, point.Z);
        }
    }
}
