/*
 * Registers three ladder pieces for the hammer with Jotunn once vanilla prefabs are available.
 * Each ladder clones a structural donor prefab, strips its own visuals, colliders and children,
 * then rebuilds new, worn and broken visuals, one box collider, snap points and a LadderSegment.
 * Install hooks Register to PrefabManager.OnVanillaPrefabsAvailable, and Register unhooks through
 * Dispose once all three ids are recorded. Any exception while building a piece sets a sticky
 * failure flag that blocks every later Add and unhooks the event. Extruded meshes are cached by
 * profile and size, so the rails and the wear states of one ladder share geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using RenroNor.ConcernedLadders.Domain;
using RenroNor.ConcernedLadders.Runtime;
using RenroNor.Diagnostics;
using RenroNor.Ladders;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RenroNor.ConcernedLadders.Pieces
{
    /// <summary>
    /// Owns the event subscription and the mesh cache for the ladder pieces; Dispose only removes
    /// the subscription.
    /// </summary>
    internal sealed class LadderPieceRegistration : IDisposable
    {
        private readonly Action<string> _log;
        private readonly bool _sideModes;
        /// <summary>
        /// Keys come from Extruded as profile plus round-trip width, depth and length, so equal
        /// dimensions map to one Mesh.
        /// </summary>
        private readonly Dictionary<string, Mesh> _meshes = new Dictionary<string, Mesh>(StringComparer.Ordinal);
        /// <summary>
        /// Holds only ids whose AddPiece call succeeded; a second Register pass uses it to skip
        /// ladders already added.
        /// </summary>
        private readonly HashSet<string> _registered = new HashSet<string>(StringComparer.Ordinal);
        private bool _subscribed;
        /// <summary>
        /// Set by any failed Add and never cleared, so a failed registration stays failed for the
        /// object's life.
        /// </summary>
        private bool _failed;
        /// <summary>
        /// The count of 3 must match the three Add calls in Register.
        /// </summary>
        internal bool IsReady { get { return !_failed && _registered.Count == 3; } }

        internal LadderPieceRegistration(Action<string> log, bool sideModes)
        {
            _log = log;
            _sideModes = sideModes;
        }

        internal void Install()
        {
            // Guards against double subscription and against resubscribing after a failure or a
            // finished registration.
            if (_subscribed || _failed || IsReady) return;
            LadderLocalization.Register();
            // The event may fire more than once; repeated passes are harmless because Add skips
            // registered ids and all work once failed.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            _subscribed = true;
        }

        internal void Register()
        {
            // Health doubles from wood to copper to iron (200, 400, 800); the tint is multiplied
            // into a copy of the donor material.
            Add("tcc_ladder_wood", "woodwall", "woodwall", "woodwall", 200f, "$cl_ladder_wood",
                "piece_workbench", new[] { new RequirementConfig("Wood", 4, 0, true) },
                LadderStyle.Wood, Color.white);
            Add("tcc_ladder_copper", "woodiron_pole", "Copper", "copper", 400f, "$cl_ladder_copper",
                "forge", new[]
                {
                    new RequirementConfig("Copper", 2, 0, true),
                    new RequirementConfig("Wood", 1, 0, true)
                },
                LadderStyle.Copper, new Color(1F, 0.84F, 0.70F, 1F));
            Add("tcc_ladder_iron", "woodiron_pole", "woodiron_pole", "Ironbeam_mat", 800F, "$cl_ladder_iron",
                "forge", new[]
                {
                    new RequirementConfig("Iron", 2, 0, true),
                    new RequirementConfig("Wood", 1, 0, true)
                },
                LadderStyle.Iron, new Color(0.80F, 0.84F, 0.90F, 1F));

            // Only a full set unhooks here; a partial set either stayed subscribed or was already
            // unhooked by the failure path in Add.
            if (_registered.Count == 3) Dispose();
        }

        private void Add(string id, string donorName, string materialPrefab, string materialName,
            float health, string token, string station, RequirementConfig[] cost,
            LadderStyle style, Color tint)
        {
            // Also stops the remaining ladders of the same Register pass once an earlier one has
            // failed.
            if (_failed || _registered.Contains(id)) return;
            GameObject prefab = null;
            try
            {
                var pieceConfiguration = new PieceConfig
                {
                    Name = token,
                    Description = "$cl_ladder_description",
                    PieceTable = "Hammer",
                    Category = "Building",
                    Usage = new[] { "Building", "Stairs" },
                    CraftingStation = station,
                    Requirements = cost
                };
                var custom = new CustomPiece(id, donorName, pieceConfiguration);
                prefab = custom.PiecePrefab;
                // The code needs a clone that is not active in the hierarchy before it edits
                // components; a null or active clone aborts this ladder.
                if (prefab == null || prefab.activeInHierarchy) throw new InvalidOperationException("Expected an inactive-parent custom prefab clone.");

                var piece = prefab.GetComponent<Piece>();
                var wear = prefab.GetComponent<WearNTear>();
                var view = prefab.GetComponent<ZNetView>();
                // These three components are kept from the donor and reused; WearNTear is
                // reconfigured below instead of added.
                if (piece == null || wear == null || view == null) throw new InvalidOperationException("The structural donor is missing Piece, WearNTear or ZNetView.");
                var material = FindMaterial(materialPrefab, materialName);
                // LODGroups are removed from the whole tree first, then root colliders, every
                // child, root renderers and root filters, leaving a bare root for the rebuilt
                // visuals.
                foreach (var lod in prefab.GetComponentsInChildren<LODGroup>(true)) Object.DestroyImmediate(lod);
                foreach (var collider in prefab.GetComponents<Collider>()) Object.DestroyImmediate(collider);
                // Walks children from the last index down, so destroying one never shifts the
                // index of those still to visit.
                for (var child = prefab.transform.childCount - 1; child >= 0; child--) Object.DestroyImmediate(prefab.transform.GetChild(child).gameObject);
                foreach (var renderer in prefab.GetComponents<Renderer>()) Object.DestroyImmediate(renderer);
                foreach (var filter in prefab.GetComponents<MeshFilter>()) Object.DestroyImmediate(filter);

                var layer = LayerMask.NameToLayer("piece");
                // NameToLayer returns -1 for an unknown name, which would be an invalid layer to
                // assign.
                if (layer < 0) throw new InvalidOperationException("The game's piece collision layer is absent.");
                prefab.layer = layer;
                prefab.transform.localScale = Vector3.one;
                wear.m_health = health;
                // Shade darkens the tint per wear state: 1 for new, 0.82 for worn, 0.65 for
                // broken.
                wear.m_new = Visual(prefab.transform, "new", material, tint, 1F, style, layer);
                wear.m_worn = Visual(prefab.transform, "worn", material, tint, 0.82F, style, layer);
                wear.m_broken = Visual(prefab.transform, "broken", material, tint, 0.65F, style, layer);
                // Clears the wet and snow variants, which would still point at donor visuals that
                // were just destroyed.
                wear.m_wet = null; wear.m_snow = null; wear.m_snowWorn = null; wear.m_snowBroken = null; wear.m_nonSolidRenderers = new List<Renderer>();
                // Only the new visual starts shown; the worn and broken objects start hidden.
                wear.m_fragmentRoots = new[] { wear.m_new }; wear.m_worn.SetActive(false); wear.m_broken.SetActive(false);
                var collisionObject = new GameObject("collision") { layer = layer };
                collisionObject.transform.SetParent(prefab.transform, false);
                var collider = collisionObject.AddComponent<BoxCollider>();
                // The box spans y 0 to 2 and z 0.08 to 0.24, matching the rails built at y 1 and z
                // 0.16 in Visual.
                collider.center = new Vector3(0F, 1F, 0.16F);
                collider.size = new Vector3(0.8F, 2F, 0.16F);
                Snap(prefab.transform, "$hud_snappoint_bottom", Vector(LadderSnapPoints.Bottom), layer);
                Snap(prefab.transform, "$hud_snappoint_top", Vector(LadderSnapPoints.Top), layer);
                // Left and right snap points are added only when side modes were enabled at
                // construction.
                if (_sideModes)
                {
                    Snap(prefab.transform, "$cl_snap_left", Vector(LadderSnapPoints.LeftSide), layer);
                    Snap(prefab.transform, "$cl_snap_right", Vector(LadderSnapPoints.RightSide), layer);
                }
                var segment = prefab.AddComponent<LadderSegment>();
                // LocalTop at y 2 matches the collider height; a rung pitch of 1/3 over 2 units
                // gives six steps, and Visual builds six rungs.
                segment.LocalBottom = Vector3.zero; segment.LocalTop = new Vector3(0F, 2F, 0F);
                segment.LocalOutward = Vector3.forward; segment.Width = 0.8F; segment.RungPitch = 1F / 3F;
                segment.DisplayName = token;
                // From the box: front = 0.16 + 0.16 × 0.5 = 0.24, back = 0.16 − 0.08 = 0.08.
                segment.FrontFaceDepth = collider.center.z + collider.size.z * 0.5F;
                segment.BackFaceDepth = collider.center.z - collider.size.z * 0.5F;
                segment.RungHalfHeight = style.RungHalfHeight; segment.RungHalfDepth = style.RungHalfDepth;
                segment.RungHalfLength = style.RungHalfLength; segment.RungRadius = style.RungRadius;
                segment.RailCentre = style.RailCentre; segment.RailWidth = style.RailWidth;
                // Icon rendering is skipped in batch mode.
                if (!Application.isBatchMode)
                {
                    try
                    {
                        var icon = RenderManager.Instance.Render(prefab, RenderManager.IsometricRotation);
                        // An icon missing its texture or with a zero-sized rect is treated as a
                        // failure.
                        if (icon == null || icon.texture == null || icon.rect.width <= 0F || icon.rect.height <= 0F) throw new InvalidOperationException("Jotunn returned no usable ladder icon.");
                        piece.m_icon = icon;
                    }
                    catch (Exception error)
                    {
                        // An icon failure is only logged; the piece keeps whatever icon the clone
                        // already had and registration goes on.
                        _log("Ladder icon fallback for " + id + ": " + SafeFailure.Brief(error) +
                            ". The piece remains registered; verify the hammer icon before release.");
                    }
                }
                // A rejected AddPiece falls into the outer catch, failing the whole registration.
                if (!PieceManager.Instance.AddPiece(custom)) throw new InvalidOperationException("Jotunn rejected the custom piece registration.");
                // The id is recorded only after Jotunn accepts the piece, so IsReady counts only
                // real registrations.
                _registered.Add(id); _log("Registered Concerned Ladders prefab " + id + ".");
            }
            catch (Exception error)
            {
                // Pieces already handed to Jotunn stay registered; only the event subscription is
                // removed.
                _failed = true; Dispose();
                _log("Concerned Ladders registration FAILED for " + id + ": " + SafeFailure.Brief(error) +
                    ". Restart required after repair. Do not open or save a world containing this mod until all three pieces register.");
            }
        }

        /// <summary>
        /// Returns the donor's shared material, not a copy; Visual copies it before tinting.
        /// </summary>
        private static Material FindMaterial(string prefabName, string materialName)
        {
            var prefab = PrefabManager.Instance.GetPrefab(prefabName);
            if (prefab == null) throw new InvalidOperationException("Material donor prefab unavailable: " + prefabName);
            // Searches renderers on inactive children too, and accepts Unity's " (Instance)" name
            // suffix, so "copper" also matches "copper (Instance)".
            var material = prefab.GetComponentsInChildren<Renderer>(true).SelectMany(renderer => renderer.sharedMaterials)
                .FirstOrDefault(candidate => candidate != null &&
                    (candidate.name == materialName || candidate.name == materialName + " (Instance)"));
            if (material == null) throw new InvalidOperationException("Named material unavailable: " + materialName + " on " + prefabName);
            return material;
        }

        /// <summary>
        /// Builds one wear-state child with two rails and six rungs, all using a tinted copy of the
        /// basis material.
        /// </summary>
        private GameObject Visual(Transform parent, string name, Material basis, Color tint, float shade, LadderStyle style, int layer)
        {
            var visual = new GameObject(name);
            visual.transform.SetParent(parent, false);
            visual.layer = layer;
            // Copying keeps the tint off the donor's shared material, which other prefabs still
            // render with.
            var material = new Material(basis);
            material.name = basis.name + "_" + name;
            // Example for copper worn: tint (1, 0.84, 0.70) × 0.82 gives (0.82, 0.6888, 0.574),
            // multiplied into the existing colour with alpha kept at 1.
            if (material.HasProperty("_Color")) material.color = material.color * new Color(tint.r * shade, tint.g * shade, tint.b * shade, 1F);
            // Only when both profiles are rectangular are cube primitives used; any other mix uses
            // extruded meshes.
            if (style.RailProfile == LadderProfile.Rectangle && style.RungProfile == LadderProfile.Rectangle)
            {
                Bar(visual.transform, "left_rail", new Vector3(-style.RailCentre, 1F, 0.16F),
                    new Vector3(style.RailWidth, 2F, style.RailDepth), material, layer);
                Bar(visual.transform, "right_rail", new Vector3(style.RailCentre, 1F, 0.16F),
                    new Vector3(style.RailWidth, 2F, style.RailDepth), material, layer);
                for (var rung = 0; rung < 6; rung++) Bar(visual.transform, "rung_" + rung,
                    new Vector3(0F, LadderStyle.RungHeight(rung), 0.16F),
                    new Vector3(style.RungHalfLength * 2F, style.RungHalfHeight * 2F, style.RungHalfDepth * 2F), material, layer);
                return visual;
            }

            // Extruded meshes run along local y and are centred on their origin, so a rail at y 1
            // with length 2 spans y 0 to 2.
            var one = Extruded(style.RailProfile, style.RailWidth, style.RailDepth, 2F);
            var crossWidth = style.RungHalfHeight * 2F;
            var crossDepth = style.RungHalfDepth * 2F;
            var crossLength = style.RungHalfLength * 2F;
            // Passing the rung height as the width makes it lie vertical once the rung is rotated
            // to horizontal below.
            var two = Extruded(style.RungProfile, crossWidth, crossDepth, crossLength);
            Part(visual.transform, "left_rail", one, new Vector3(-style.RailCentre, 1F, 0.16F),
                Quaternion.identity, material, layer);
            Part(visual.transform, "right_rail", one, new Vector3(style.RailCentre, 1F, 0.16F),
                Quaternion.identity, material, layer);
            for (var rung = 0; rung < 6; rung++) Part(visual.transform, "rung_" + rung, two,
                new Vector3(0F, LadderStyle.RungHeight(rung), 0.16F),
                Quaternion.Euler(0F, 0F, 90F), material, layer);
            return visual;
        }

        private static void Bar(Transform parent, string name, Vector3 centre, Vector3 size,
            Material material, int layer)
        {
            var bar = GameObject.CreatePrimitive(PrimitiveType.Cube);
            bar.transform.SetParent(parent, false);
            bar.name = name; bar.layer = layer;
            bar.transform.localPosition = centre; bar.transform.localScale = size;
            // Destroys the primitive's own collider, so only the single box added in Add collides.
            Object.DestroyImmediate(bar.GetComponent<Collider>());
            bar.GetComponent<Renderer>().sharedMaterial = material;
        }

        private static void Part(Transform parent, string name, Mesh mesh,
            Vector3 centre, Quaternion rotation, Material material, int layer)
        {
            var part = new GameObject(name) { layer = layer };
            part.transform.SetParent(parent, false);
            part.transform.localPosition = centre;
            part.transform.localRotation = rotation;
            // Mesh and material are shared, not copied, across parts and wear states.
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        private Mesh Extruded(LadderProfile profile, float width, float depth, float length)
        {
            // The "R" format round-trips floats, so two dimensions that differ in any bit get
            // different keys.
            var key = profile + ":" + width.ToString("R") + ":" + depth.ToString("R") +
                ":" + length.ToString("R");
            Mesh mesh;
            // The null check also catches a cached Mesh that Unity has since destroyed, which is
            // then rebuilt.
            if (_meshes.TryGetValue(key, out mesh) && mesh != null) return mesh;
            var vertices = LadderProfiles.Ring(profile, width, depth);
            var end = length * 0.5F;
            var position = new List<Vector3>(); var normal = new List<Vector3>();
            var uv = new List<Vector2>(); var triangles = new List<int>();
            var count = vertices.Count;
            // Builds two rings of side vertices, bottom at −end then top at +end; vertex i of the
            // top ring sits at i + count.
            foreach (var y in new[] { -end, end })
                foreach (var point in vertices)
                {
                    position.Add(new Vector3(point.A, y, point.B));
                    normal.Add(new Vector3(point.NormalA, 0f, point.NormalB));
                    // v maps y onto the length; for length 2, y −1 gives 0 and y 1 gives 1.
                    uv.Add(new Vector2(point.Distance * 2F, y / 2F + 0.5F));
                }
            for (var index = 0; index + 1 < count; index++)
            {
                // Skips edges whose two points share a Distance, which would give zero-width side
                // quads.
                if (Math.Abs(vertices[index + 1].Distance - vertices[index].Distance) < 0.000001F)
                    continue;
                var a = index; var b = index + 1; var c = index + count; var d = index + 1 + count;
                // Each side quad is two triangles joining a ring edge to the matching edge of the
                // other ring.
                triangles.Add(a); triangles.Add(c); triangles.Add(b);
                triangles.Add(b); triangles.Add(c); triangles.Add(d);
            }
            foreach (var y in new[] { -end, end })
            {
                var sign = y > 0F ? 1F : -1F;
                // Each cap gets its own centre vertex and a copy of the ring with a normal along
                // the axis, separate from the side vertices with outward normals.
                var centre = position.Count; position.Add(new Vector3(0F, y, 0F)); normal.Add(new Vector3(0F, sign, 0F)); uv.Add(new Vector2(0.5F, 0.5F));
                var offset = position.Count;
                foreach (var point in vertices) { position.Add(new Vector3(point.A, y, point.B)); normal.Add(new Vector3(0F, sign, 0F)); uv.Add(new Vector2(point.A * 2F + 0.5F, point.B * 2F + 0.5F)); }
                for (var index = 0; index + 1 < count; index++)
                {
                    if (Math.Abs(vertices[index + 1].Distance - vertices[index].Distance) < 0.000001F)
                        continue;
                    triangles.Add(centre);
                    // Winding is reversed between the two caps so each faces away from the mesh.
                    if (sign > 0F) { triangles.Add(offset + index + 1); triangles.Add(offset + index); }
                    else { triangles.Add(offset + index); triangles.Add(offset + index + 1); }
                }
            }
            mesh = new Mesh { name = "tcc_ladder_" + key };
            mesh.SetVertices(position); mesh.SetNormals(normal); mesh.SetUVs(0, uv);
            // Bounds and tangents are computed after the triangles are set.
            mesh.SetTriangles(triangles, 0); mesh.RecalculateBounds(); mesh.RecalculateTangents();
            _meshes[key] = mesh; return mesh;
        }

        private static Vector3 Vector(ClimbPoint point) { return new Vector3(point.X, point.Y, point.Z); }
        private static void Snap(Transform parent, string name, Vector3 position, int layer)
        {
            // The snappoint tag and the localization token as name make an empty child act as a
            // snap point.
            var point = new GameObject(name) { tag = "snappoint", layer = layer };
            point.transform.SetParent(parent, false); point.transform.localPosition = position;
        }
        public void Dispose()
        {
            // Safe to call repeatedly; after the first call it returns at once.
            if (!_subscribed) return;
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            _subscribed = false;
        }
    }
}
