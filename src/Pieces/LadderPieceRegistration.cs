/*
 * Registers the ladder build pieces in the hammer once the game's vanilla prefabs become
 * available. Install subscribes Register to that event. Register clones a donor piece for each
 * ladder, strips its visuals and colliders, and rebuilds fresh, worn and broken meshes, one box
 * collider, snap points and a LadderSegment climbing component. The three shipped ladders are
 * essential: one failure marks the whole registration failed and unsubscribes, while optional
 * family ladders only log their failure. The subscription is dropped as soon as all shipped
 * ladders are registered, and extruded meshes are cached and shared across stages and pieces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using RenroNor.ConcernedLadders.Domain;
using RenroNor.ConcernedLadders.Domain.Families;
using RenroNor.ConcernedLadders.Runtime;
using RenroNor.Diagnostics;
using RenroNor.Ladders;
using UnityEngine;

namespace RenroNor.ConcernedLadders.Pieces;

// Three wall-mounted climbables: wood by the workbench, copper and iron by the
// forge. Each is cloned off a vanilla donor piece and rebuilt with its own meshes.
internal sealed class LadderPieceRegistration : IDisposable
{
    /// <summary>
    /// The ids that must all register before IsReady is true; family ladders are not part of this
    /// check.
    /// </summary>
    internal static readonly string[] Shipped = { "tcc_ladder_wood", "tcc_ladder_copper", "tcc_ladder_iron" };

    /// <summary>
    /// Family ladders do not count here, so a failed family ladder leaves the registration ready.
    /// </summary>
    internal bool IsReady => !_failed && Array.TrueForAll(Shipped, _registered.Contains);

    private readonly Action<string> _log;
    private readonly bool _sideModes;
    private readonly bool _families;
    /// <summary>
    /// Extruded meshes keyed by profile, dimensions and UV region, so identical rails and rungs
    /// share one Mesh across the three wear stages and across pieces.
    /// </summary>
    private readonly Dictionary<string, Mesh> _meshes = new Dictionary<string, Mesh>(StringComparer.Ordinal);
    /// <summary>
    /// Ids already added, consulted by Add so a repeated Register call skips them.
    /// </summary>
    private readonly HashSet<string> _registered = new HashSet<string>(StringComparer.Ordinal);
    private bool _subscribed;
    /// <summary>
    /// Set once an essential ladder fails and never cleared; it blocks further Adds and prevents
    /// Install from subscribing again.
    /// </summary>
    private bool _failed;

    internal LadderPieceRegistration(Action<string> log, bool sideModes, bool families = false)
    {
        _log = log;
        _sideModes = sideModes;
        _families = families;
    }

    internal void Install()
    {
        // Guards against subscribing twice and against resubscribing after a failure or completed
        // registration.
        if (_subscribed || _failed || IsReady)
            return;
        LadderLocalization.Register();
        PrefabManager.OnVanillaPrefabsAvailable += Register;
        _subscribed = true;
    }

    internal void Register()
    {
        // Health is given only for the shipped ladders (200, 400 and 800); family ladders pass
        // null and keep the donor's value.
        Add("tcc_ladder_wood", "woodwall", "woodwall", "woodwall", 200, "$cl_ladder_wood",
            "piece_workbench", new[] { new RequirementConfig("Wood", 4, 0, true) }, LadderStyle.Wood, Color.white);
        Add("tcc_ladder_copper", "woodiron_pole", "Copper", "copper", 400, "$cl_ladder_copper", "forge",
            new[] { new RequirementConfig("Copper", 2, 0, true), new RequirementConfig("Wood", 1, 0, true) }, LadderStyle.Copper,
            new Color(1f, 0.84f, 0.7f));
        Add("tcc_ladder_iron", "woodiron_pole", "woodiron_pole", "Ironbeam_mat", 800, "$cl_ladder_iron", "forge",
            new[] { new RequirementConfig("Iron", 2, 0, true), new RequirementConfig("Wood", 1, 0, true) }, LadderStyle.Iron,
            new Color(0.8f, 0.84f, 0.9f), region: BuildFamilies.Of(BuildFamily.Iron).Region);
        // Families are skipped entirely once a shipped ladder has failed, so no partial set is
        // built on a broken registration.
        if (_families && !_failed)
        {
            // The same ladder for every family that follows its donor.
            foreach (var family in BuildFamilies.All)
                if (family.FollowsDonor)
                    AddFamily(family);
        }

        // Registration completes once; a further prefab list appearing later
        // must not build and add identical copies.
        if (IsReady)
            Dispose();
    }

    // One family's ladder, copied off its donor: the donor's recipe entries with a
    // positive amount, its crafting station, and the family's material, tint and region.
    private void AddFamily(BuildFamilyInfo family)
    {
        // For example, a family whose Word is "iron" would yield "tcc_ladder_iron", and Add would
        // skip it because that shipped id is already in _registered.
        string id = "tcc_ladder_" + family.Word;
        try
        {
            GameObject donor = PrefabManager.Instance.GetPrefab(family.Donor);
            Piece donorPiece = donor != null ? donor.GetComponent<Piece>() : null;
            if (donorPiece == null)
                throw new InvalidOperationException("Donor piece unavailable: " + family.Donor);
            // Null entries and entries with a non-positive amount are dropped, and each entry
            // keeps its own recover flag; a missing resource array counts as empty, which then
            // throws below.
            RequirementConfig[] cost = (donorPiece.m_resources ?? Array.Empty<Piece.Requirement>())
                .Where(entry => entry != null && entry.m_resItem != null && entry.m_amount > 0)
                .Select(entry => new RequirementConfig(entry.m_resItem.name, entry.m_amount, 0, entry.m_recover)).ToArray();
            if (cost.Length == 0)
                throw new InvalidOperationException("The donor has no recipe.");
            // A donor without a crafting station leaves the station null.
            string station = donorPiece.m_craftingStation != null ? donorPiece.m_craftingStation.name : null;
            // Detailed railings get the iron style, all others the wood style.
            LadderStyle style = family.Style == RailingStyle.Detailed ? LadderStyle.Iron : LadderStyle.Wood;
            Add(id, family.Donor, family.MaterialPrefab, family.Material, null,
                "$cl_ladder_" + family.Word, station, cost, style,
                new Color(family.Tint.Item1, family.Tint.Item2, family.Tint.Item3),
                region: family.Region, essential: false);
        }
        catch (Exception error)
        {
            // This catch handles failures raised before Add is reached, such as a missing donor or
            // an empty recipe; errors inside Add are handled by Add's own non-essential catch.
            _log("Concerned Ladders family ladder " + id + " NOT registered: " + SafeFailure.Brief(error)
                + ". The other ladders are unaffected.");
        }
    }

    private void Add(string id, string donorName, string materialPrefab, string materialName, float? health, string token,
        string station, RequirementConfig[] cost, LadderStyle style, Color tint,
        RenroNor.ConcernedLadders.Domain.Doors.UvRegion region = default, bool essential = true)
    {
        // Makes repeated Register calls harmless: ids already registered and any call after a
        // fatal failure do nothing.
        if (_failed || _registered.Contains(id))
            return;
        // A region without extent falls back to tiling.
        if (!region.Tiles && region.U1 <= region.U0)
            region = RenroNor.ConcernedLadders.Domain.Doors.UvRegion.Tiling;
        // Declared outside the try block so the catch blocks can see it.
        GameObject prefab = null;
        try
        {
            PieceConfig config = new PieceConfig
            {
                Name = token, Description = "$cl_ladder_description", PieceTable = "Hammer", Category = "Building",
                Usage = new[] { "Building", "Stairs" }, CraftingStation = station, Requirements = cost
            };
            CustomPiece piece = new CustomPiece(id, donorName, config);
            prefab = piece.PiecePrefab;
            // The code edits the clone's components in place and requires that the clone is not
            // active; otherwise it throws.
            if (prefab == null || prefab.activeInHierarchy)
                throw new InvalidOperationException("Expected an inactive-parent custom prefab clone.");

            Piece data = prefab.GetComponent<Piece>();
            WearNTear wear = prefab.GetComponent<WearNTear>();
            ZNetView view = prefab.GetComponent<ZNetView>();
            if (data == null || wear == null || view == null)
                throw new InvalidOperationException("The structural donor is missing Piece, WearNTear or ZNetView.");

            // Looked up on a separate prefab before the clone's children are destroyed, and it
            // throws before any stripping if the material is absent.
            Material material = FindMaterial(materialPrefab, materialName);
            foreach (LODGroup lod in prefab.GetComponentsInChildren<LODGroup>(true))
                UnityEngine.Object.DestroyImmediate(lod);
            foreach (Collider existing in prefab.GetComponents<Collider>())
                UnityEngine.Object.DestroyImmediate(existing);
            // Iterates backwards because DestroyImmediate removes each child at once, so counting
            // down keeps the remaining indices valid.
            for (int index = prefab.transform.childCount - 1; index >= 0; index--)
                UnityEngine.Object.DestroyImmediate(prefab.transform.GetChild(index).gameObject);
            foreach (Renderer renderer in prefab.GetComponents<Renderer>())
                UnityEngine.Object.DestroyImmediate(renderer);
            foreach (MeshFilter filter in prefab.GetComponents<MeshFilter>())
                UnityEngine.Object.DestroyImmediate(filter);

            int layer = LayerMask.NameToLayer("piece");
            if (layer < 0)
                throw new InvalidOperationException("The game's piece collision layer is absent.");
            // Everything built below uses this layer; a missing layer aborts the piece instead of
            // leaving it on the wrong layer.
            prefab.layer = layer;
            // The rebuilt meshes and collider are sized in real units (0.8 m wide, 2 m tall), so
            // any scale left over from the donor is reset.
            prefab.transform.localScale = Vector3.one;
            if (health.HasValue)
                wear.m_health = health.Value;

            // Fresh/worn/broken meshes, shaded darker per stage; no wet or snow visuals.
            wear.m_new = Visual(prefab.transform, "new", material, tint, 1f, style, region, layer);
            wear.m_worn = Visual(prefab.transform, "worn", material, tint, 0.82f, style, region, layer);
            wear.m_broken = Visual(prefab.transform, "broken", material, tint, 0.65f, style, region, layer);
            wear.m_wet = null;
            wear.m_snow = null;
            wear.m_snowWorn = null;
            wear.m_snowBroken = null;
            wear.m_nonSolidRenderers = new List<Renderer>();
            // Only the fresh visual is listed as a fragment root.
            wear.m_fragmentRoots = new[] { wear.m_new };
            // Only the fresh form is shown on the prefab.
            wear.m_worn.SetActive(false);
            wear.m_broken.SetActive(false);

            GameObject collisionObject = new GameObject("collision") { layer = layer };
            collisionObject.transform.SetParent(prefab.transform, false);
            BoxCollider collider = collisionObject.AddComponent<BoxCollider>();
            // The box spans y 0 to 2 and z 0.08 to 0.24, matching the segment's 2 m height below.
            collider.center = new Vector3(0f, 1f, 0.16f);
            collider.size = new Vector3(0.8f, 2f, 0.16f);
            // Bottom and top snap points are always added; the left and right ones are added only
            // when side modes are enabled.
            Snap(prefab.transform, "$hud_snappoint_bottom", Vector(LadderSnapPoints.Bottom), layer);
            Snap(prefab.transform, "$hud_snappoint_top", Vector(LadderSnapPoints.Top), layer);
            if (_sideModes)
            {
                Snap(prefab.transform, "$cl_snap_left", Vector(LadderSnapPoints.LeftSide), layer);
                Snap(prefab.transform, "$cl_snap_right", Vector(LadderSnapPoints.RightSide), layer);
            }

            LadderSegment segment = prefab.AddComponent<LadderSegment>();
            segment.LocalBottom = Vector3.zero;
            segment.LocalTop = new Vector3(0f, 2f, 0f);
            segment.LocalOutward = Vector3.forward;
            segment.Width = 0.8f;
            // One third of a metre gives six rung intervals over the 2 m segment.
            segment.RungPitch = 1f / 3f;
            segment.DisplayName = token;
            // Derived from the collider: the front face is 0.16 + 0.08 = 0.24 and the back face is
            // 0.16 − 0.08 = 0.08.
            segment.FrontFaceDepth = collider.center.z + collider.size.z / 2f;
            segment.BackFaceDepth = collider.center.z - collider.size.z / 2f;
            // The style's profile dimensions.
            segment.RungHalfHeight = style.RungHalfHeight;
            segment.RungHalfDepth = style.RungHalfDepth;
            segment.RungHalfLength = style.RungHalfLength;
            segment.RungRadius = style.RungRadius;
            segment.RailCentre = style.RailCentre;
            segment.RailWidth = style.RailWidth;

            // Icon rendering is skipped in batch mode, and a failed render only logs, leaving the
            // piece's existing icon in place.
            if (!Application.isBatchMode)
            {
                try
                {
                    Sprite sprite = RenderManager.Instance.Render(prefab, RenderManager.IsometricRotation);
                    if (sprite == null || sprite.texture == null || sprite.rect.width <= 0 || sprite.rect.height <= 0)
                        throw new InvalidOperationException("Jotunn returned no usable ladder icon.");
                    data.m_icon = sprite;
                }
                catch (Exception iconError)
                {
                    _log("Ladder icon fallback for " + id + ": " + SafeFailure.Brief(iconError)
                        + ". The piece remains registered; verify the hammer icon before release.");
                }
            }

            // The id is recorded only after the manager accepts the piece, so a rejection leaves
            // it unregistered.
            if (!PieceManager.Instance.AddPiece(piece))
                throw new InvalidOperationException("Jotunn rejected the custom piece registration.");
            _registered.Add(id);
            _log("Registered Concerned Ladders prefab " + id + ".");
        }
        catch (Exception error) when (!essential)
        {
            // A family ladder failing leaves the other ladders in place.
            _log("Concerned Ladders family ladder " + id + " NOT registered: " + SafeFailure.Brief(error)
                + ". Placed ones are deleted by the game if a world is loaded in this session; restart after repair.");
        }
        catch (Exception error)
        {
            // Disposing here unsubscribes, so no further prefab-available event retries, and
            // _failed keeps Install from subscribing again.
            _failed = true;
            Dispose();
            // One of the three shipped ladders failed: stop registering and ask for a restart.
            _log("Concerned Ladders registration FAILED for " + id + ": " + SafeFailure.Brief(error)
                + ". Restart required after repair. Do not open or save a world containing this mod until all three"
                + " pieces register.");
        }
    }

    private static Material FindMaterial(string prefabName, string materialName)
    {
        // The vanilla prefab is fetched by name, so the lookup does not depend on the clone built
        // in Add.
        GameObject donor = PrefabManager.Instance.GetPrefab(prefabName);
        if (donor == null)
            throw new InvalidOperationException("Material donor prefab unavailable: " + prefabName);
        Material material = donor.GetComponentsInChildren<Renderer>(true)
            .SelectMany(renderer => renderer.sharedMaterials)
            .FirstOrDefault(candidate => candidate != null && (candidate.name == materialName || candidate.name == materialName + " (Instance)"));
        if (material == null)
            throw new InvalidOperationException("Named material unavailable: " + materialName + " on " + prefabName);
        return material;
    }

    private GameObject Visual(Transform parent, string name, Material basis, Color tint, float shade, LadderStyle style,
        RenroNor.ConcernedLadders.Domain.Doors.UvRegion region, int layer)
    {
        GameObject holder = new GameObject(name);
        holder.transform.SetParent(parent, false);
        holder.layer = layer;
        // Each stage gets its own copy of the material, so tinting never changes the donor's
        // shared material or the other stages.
        Material material = new Material(basis) { name = basis.name + "_" + name };
        if (material.HasProperty("_Color"))
            material.color *= new Color(tint.r * shade, tint.g * shade, tint.b * shade, 1f);
        // The plain-box path is used only when both rail and rung profiles are Box; any other
        // pairing builds extruded meshes.
        if (style.RailProfile == LadderProfile.Box && style.RungProfile == LadderProfile.Box)
        {
            // Square profiles: two rails and six rungs as plain boxes.
            Box(holder.transform, "left_rail", new Vector3(-style.RailCentre, 1f, LadderStyle.RailPlane),
                new Vector3(style.RailWidth, 2f, style.RailDepth), material, region, layer);
            Box(holder.transform, "right_rail", new Vector3(style.RailCentre, 1f, LadderStyle.RailPlane),
                new Vector3(style.RailWidth, 2f, style.RailDepth), material, region, layer);
            for (int index = 0; index < RungShape.PerSection; index++)
                Box(holder.transform, "rung_" + index, new Vector3(0f, LadderStyle.RungHeight(index), RungShape.Plane),
                    new Vector3(2f * style.RungHalfLength, 2f * style.RungHalfHeight, 2f * style.RungHalfDepth),
                    material, region, layer);
            return holder;
        }
        // Other profiles: extruded rail and rung meshes sharing the same material.
        Mesh rail = Extruded(style.RailProfile, style.RailWidth, style.RailDepth, 2f, region);
        Mesh rung = Extruded(style.RungProfile, 2f * style.RungHalfHeight, 2f * style.RungHalfDepth, 2f * style.RungHalfLength, region);
        // The two rails mirror each other across x = 0 at ±RailCentre, with their centre at y = 1
        // so they cover the full 2 m.
        Part(holder.transform, "left_rail", rail, new Vector3(-style.RailCentre, 1f, LadderStyle.RailPlane), Quaternion.identity, material, layer);
        Part(holder.transform, "right_rail", rail, new Vector3(style.RailCentre, 1f, LadderStyle.RailPlane), Quaternion.identity, material, layer);
        for (int index = 0; index < RungShape.PerSection; index++)
            Part(holder.transform, "rung_" + index, rung, new Vector3(0f, LadderStyle.RungHeight(index), RungShape.Plane),
                Quaternion.Euler(0f, 0f, 90f), material, layer);
        return holder;
    }

    private static void Box(Transform parent, string name, Vector3 centre, Vector3 size, Material material,
        RenroNor.ConcernedLadders.Domain.Doors.UvRegion region, int layer)
    {
        // Tiling regions use a scaled primitive cube; other regions use DoorPieceKit.VisualBox
        // with the region's mapping.
        if (region.Tiles)
        {
            Bar(parent, name, centre, size, material, layer);
            return;
        }
        // The region-mapped sibling of Bar, built through DoorPieceKit.VisualBox.
        DoorPieceKit.VisualBox(parent, name, new ClimbPoint(centre.x, centre.y, centre.z),
            new ClimbPoint(size.x, size.y, size.z), material, region, layer);
    }

    private static void Bar(Transform parent, string name, Vector3 centre, Vector3 size, Material material, int layer)
    {
        GameObject bar = GameObject.CreatePrimitive(PrimitiveType.Cube);
        bar.transform.SetParent(parent, false);
        bar.name = name;
        bar.layer = layer;
        bar.transform.localPosition = centre;
        bar.transform.localScale = size;
        // The primitive's own collider is removed so the single collision box added in Add is the
        // piece's only collider.
        UnityEngine.Object.DestroyImmediate(bar.GetComponent<Collider>());
        // Scaling the unit cube by size gives the box its full dimensions.
        bar.GetComponent<Renderer>().sharedMaterial = material;
    }

    private static void Part(Transform parent, string name, Mesh mesh, Vector3 centre, Quaternion rotation, Material material, int layer)
    {
        GameObject part = new GameObject(name) { layer = layer };
        part.transform.SetParent(parent, false);
        part.transform.localPosition = centre;
        part.transform.localRotation = rotation;
        // Meshes come from the cache and are shared, so they must not be edited per part.
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        part.AddComponent<MeshRenderer>().sharedMaterial = material;
    }

    // The profile extruded along local Y, both end rings capped by fans. With a
    // region, sides map over length and perimeter and caps over the section;
    // tiling keeps a planar mapping.
    private Mesh Extruded(LadderProfile profile, float width, float depth, float length,
        RenroNor.ConcernedLadders.Domain.Doors.UvRegion region)
    {
        // The "R" format round-trips each float, so sizes that differ only slightly still get
        // separate keys.
        string key = profile + ":" + width.ToString("R") + ":" + depth.ToString("R") + ":" + length.ToString("R") + ":" + region.Key;
        // The null check also catches a cached mesh that Unity has since destroyed, which is then
        // rebuilt.
        if (_meshes.TryGetValue(key, out Mesh cached) && cached != null)
            return cached;
        System.Collections.Generic.IReadOnlyList<ProfileVertex> ring = LadderProfiles.Ring(profile, width, depth);
        float half = length / 2f;
        List<Vector3> vertices = new List<Vector3>();
        List<Vector3> normals = new List<Vector3>();
        List<Vector2> uvs = new List<Vector2>();
        List<int> triangles = new List<int>();
        int count = ring.Count;
        // The last ring point's Distance is used as the perimeter for region mapping.
        float perimeter = ring[count - 1].Distance;
        // The bottom ring fills indices 0 to count−1 and the top ring fills count to 2·count−1,
        // which the side triangles below rely on.
        foreach (float y in new[] { -half, half })
            foreach (ProfileVertex point in ring)
            {
                vertices.Add(new Vector3(point.A, y, point.B));
                normals.Add(new Vector3(point.NormalA, 0f, point.NormalB));
                if (region.Tiles)
                {
                    // The tiling V runs 0 to 1 over a 2 m length (y from −1 to 1); shorter lengths
                    // use only part of that range.
                    uvs.Add(new Vector2(point.Distance * 2f, y / 2f + 0.5f));
                }
                else
                {
                    var st = region.Map(y, point.Distance, -half, half, 0f, perimeter);
                    uvs.Add(new Vector2(st.U, st.V));
                }
            }
        // One quad is built per consecutive ring pair, with no edge from the last point back to
        // the first.
        for (int index = 0; index < count - 1; index++)
        {
            // Zero-length steps in Distance mark repeated points; skipping them avoids degenerate
            // quads.
            if (Math.Abs(ring[index + 1].Distance - ring[index].Distance) < 1e-6f)
                continue;
            int bottom = index, bottomNext = index + 1, top = index + count, topNext = index + 1 + count;
            triangles.Add(bottom); triangles.Add(top); triangles.Add(bottomNext);
            triangles.Add(bottomNext); triangles.Add(top); triangles.Add(topNext);
        }
        // Caps get their own vertices with axial normals, so they shade separately from the side
        // normals.
        foreach (float y in new[] { -half, half })
        {
            float normalY = y > 0f ? 1f : -1f;
            int centre = vertices.Count;
            vertices.Add(new Vector3(0f, y, 0f)); normals.Add(new Vector3(0f, normalY, 0f));
            uvs.Add(region.Tiles ? new Vector2(0.5f, 0.5f) : Cap(region, 0f, 0f, width, depth));
            int start = vertices.Count;
            foreach (ProfileVertex point in ring)
            {
                vertices.Add(new Vector3(point.A, y, point.B)); normals.Add(new Vector3(0f, normalY, 0f));
                uvs.Add(region.Tiles ? new Vector2(point.A * 2f + 0.5f, point.B * 2f + 0.5f) : Cap(region, point.A, point.B, width, depth));
            }
            for (int index = 0; index < count - 1; index++)
            {
                if (Math.Abs(ring[index + 1].Distance - ring[index].Distance) < 1e-6f)
                    continue;
                triangles.Add(centre);
                // The winding is reversed for the bottom cap so that each cap faces away from the
                // mesh along its own normal.
                if (normalY > 0f) { triangles.Add(start + index + 1); triangles.Add(start + index); }
                else { triangles.Add(start + index); triangles.Add(start + index + 1); }
            }
        }
        Mesh mesh = new Mesh { name = "tcc_ladder_" + key };
        mesh.SetVertices(vertices); mesh.SetNormals(normals); mesh.SetUVs(0, uvs); mesh.SetTriangles(triangles, 0);
        // Tangents are computed after normals and UVs are set, because the calculation uses both.
        mesh.RecalculateBounds(); mesh.RecalculateTangents();
        // Stored after the mesh is built, so later calls with the same key return this instance.
        _meshes[key] = mesh;
        return mesh;
    }

    private static Vector2 Cap(RenroNor.ConcernedLadders.Domain.Doors.UvRegion region, float a, float b, float width, float depth)
    {
        // Maps a section coordinate within the centred width × depth rectangle; the centre vertex
        // (0, 0) falls mid-region.
        var st = region.Map(a, b, -width / 2f, width / 2f, -depth / 2f, depth / 2f);
        return new Vector2(st.U, st.V);
    }

    private static Vector3 Vector(ClimbPoint point)
    {
        return new Vector3(point.X, point.Y, point.Z);
    }

    private static void Snap(Transform parent, string name, Vector3 position, int layer)
    {
        // The "snappoint" tag marks the child; it has no collider or renderer, only a position.
        GameObject snap = new GameObject(name) { tag = "snappoint", layer = layer };
        snap.transform.SetParent(parent, false);
        snap.transform.localPosition = position;
    }

    public void Dispose()
    {
        // Safe to call repeatedly; only the first call after a subscription removes the handler.
        if (!_subscribed)
            return;
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        _subscribed = false;
    }
}
