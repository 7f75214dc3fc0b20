// Driver surface standing in for the game's start, the part the real game and BepInEx do around a
// mod: the scene as it is when plugins load (ObjectDB and ZNetScene holding the vanilla prefabs the
// mod names, flat terrain, the local player, camera, HUD, console), the loader that adds the plugin
// component, Jotunn's start events, and the quit. Donors are plain: the components and names the
// mod looks up, blank materials and meshes, plausible costs. Later drivers add donors through
// Item/Piece/Door/Prefab.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using static ItemDrop.ItemData;

namespace StandIn
{
    /// <summary>The stand-in world; example and tests build it, load the plugin, step frames and quit.</summary>
    public static class World
    {
        /// <summary>Height of the flat ground, well above the sea level (30 m) so digs do not flood.</summary>
        public const float Ground = 50f;
        /// <summary>Side of one terrain tile in metres (3 x 3 tiles, the middle one centred on the origin).</summary>
        public const int TileSize = 64;

        static GameObject _prefabs;
        static readonly Dictionary<string, Material> _materials = new Dictionary<string, Material>();

        public static ObjectDB ObjectDB { get; private set; }
        public static ZNetScene Scene { get; private set; }
        public static Player Player { get; private set; }
        /// <summary>The hammer's piece table (the vanilla categories, the vanilla pieces built here).</summary>
        public static PieceTable Hammer { get; private set; }
        public static List<Heightmap> Tiles { get; } = new List<Heightmap>();
        /// <summary>The loaded plugin, until Quit.</summary>
        public static BaseUnityPlugin Plugin { get; private set; }
        /// <summary>The inactive parent of every donor, so none wakes as a placed object.</summary>
        public static Transform Prefabs => _prefabs.transform;

        /// <summary>
        /// A fresh world: the scene reset, the config folder under <paramref name="root"/> (default: the
        /// working folder), then the game's registries, donors, terrain, player, camera, HUD and console.
        /// A plugin still loaded is destroyed first.
        /// </summary>
        public static void Build(string root = null)
        {
            if (Plugin != null) Quit();
            Frames.Reset();
            JotunnEvents.Reset();
            Input.Reset();
            CloseWindows();
            _materials.Clear();
            Tiles.Clear();
            Paths.BepInExRootPath = root ?? Directory.GetCurrentDirectory();
            Paths.ConfigPath = null;

            _prefabs = new GameObject("_GamePrefabs");
            _prefabs.SetActive(false);
            ObjectDB = new GameObject("ObjectDB").AddComponent<ObjectDB>();
            Scene = new GameObject("ZNetScene").AddComponent<ZNetScene>();
            new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
            _ = Localization.instance;

            Items();
            Stations();
            Pieces();
            Doors();
            Terrain();
            LocalPlayer();
            new GameObject("GameCamera").AddComponent<GameCamera>().Snap();
            new GameObject("Hud").AddComponent<Hud>();
            new GameObject("MessageHud").AddComponent<MessageHud>();
            new GameObject("Console").AddComponent<global::Console>();
        }

        /// <summary>
        /// Loads a plugin as BepInEx does (a GameObject, AddComponent, so Awake runs), raises Jotunn's
        /// start events in the game's order and steps one frame (Start, then the first Update).
        /// </summary>
        public static T Load<T>() where T : BaseUnityPlugin
        {
            var host = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(host);
            T plugin = host.AddComponent<T>();
            Plugin = plugin;
            JotunnEvents.StartGame();
            Step();
            return plugin;
        }

        /// <summary>The game quits: the plugin's object is destroyed (OnDestroy runs).</summary>
        public static void Quit()
        {
            if (Plugin != null) UnityEngine.Object.DestroyImmediate(Plugin.gameObject);
            Plugin = null;
        }

        /// <summary>Runs frames of <paramref name="dt"/> seconds each.</summary>
        public static void Step(int frames = 1, float dt = 0.02f)
        {
            for (int i = 0; i < frames; i++) Frames.Step(dt);
        }

        /// <summary>No window open, game rates and terrain switches as at a fresh start.</summary>
        static void CloseWindows()
        {
            InventoryGui.s_visible = Menu.s_visible = StoreGui.s_visible = TextInput.s_visible = global::Console.s_visible = false;
            Minimap.s_open = Hud.s_pieceSelection = Hud.s_radial = GameCamera.s_freeFly = false;
            ZNetView.m_forceDisableInit = TerrainOp.m_forceDisableTerrainOps = false;
            Game.m_staminaRate = Game.m_moveStaminaRate = Game.m_durabilityRate = 1f;
        }

        // ---------------- donors ----------------

        /// <summary>A prefab under the inactive parent, in the scene's prefab table (with a ZNetView when asked).</summary>
        public static GameObject Prefab(string name, bool netView = true)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Prefabs, false);
            if (netView) go.AddComponent<ZNetView>().m_persistent = true;
            Scene.AddPrefab(go);
            return go;
        }

        /// <summary>One shared blank material per name, with the colour and texture slots the game's shaders have.</summary>
        public static Material Material(string name)
        {
            if (_materials.TryGetValue(name, out Material known)) return known;
            var material = new Material(Shader.Find("Custom/Piece")) { name = name, color = Color.white };
            material.mainTexture = new Texture2D(4, 4) { name = name + "_d" };
            material.SetTexture("_BumpMap", null);
            return _materials[name] = material;
        }

        /// <summary>A drawn child (mesh filter and renderer) carrying the named materials.</summary>
        public static GameObject Model(Transform parent, string name, params string[] materials)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
            go.AddComponent<MeshRenderer>().sharedMaterials = Array.ConvertAll(materials, Material);
            return go;
        }

        /// <summary>An item prefab in ObjectDB and the scene, drawn with the named material (default: its own name).</summary>
        public static ItemDrop Item(string name, ItemType type = ItemType.Material, string material = null)
        {
            GameObject go = Prefab(name);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = "$item_" + name.ToLowerInvariant();
            shared.m_itemType = type;
            shared.m_maxStackSize = type == ItemType.Material ? 50 : 1;
            shared.m_icons = new[] { Sprite.Create(new Texture2D(64, 64) { name = name }, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f) };
            drop.m_itemData.m_dropPrefab = go;
            Model(go.transform, "model", material ?? name.ToLowerInvariant());
            ObjectDB.m_items.Add(go);
            return drop;
        }

        /// <summary>A building piece with its cost at a station, its structure and a drawn body; it joins the hammer's table.</summary>
        public static Piece Piece(string name, string station, WearNTear.MaterialType type, float health, string[] materials,
            params (string Item, int Amount)[] cost)
        {
            GameObject go = Prefab(name);
            go.layer = LayerMask.NameToLayer("piece");
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = "$piece_" + name.ToLowerInvariant();
            piece.m_craftingStation = station == null ? null : Scene.GetPrefab(station).GetComponent<CraftingStation>();
            piece.m_resources = Array.ConvertAll(cost, line => new Piece.Requirement
                { m_resItem = ObjectDB.GetItemPrefab(line.Item).GetComponent<ItemDrop>(), m_amount = line.Amount, m_recover = true });
            WearNTear wear = go.AddComponent<WearNTear>();
            wear.m_materialType = type;
            wear.m_health = health;
            wear.m_burnable = type == WearNTear.MaterialType.Wood || type == WearNTear.MaterialType.HardWood;
            wear.m_new = Model(go.transform, "new", materials);
            go.AddComponent<BoxCollider>().center = new Vector3(0f, 1f, 0f);
            Hammer.AddPiece(go, "Building");
            return piece;
        }

        /// <summary>A door: a piece with a Door, an Animator on the root and its animated leaf "door"
        /// drawn with the leaf material; the frame is drawn with the frame and worn materials.</summary>
        public static Door Door(string name, string token, string station, WearNTear.MaterialType type, float health,
            string open, string close, string leaf, string frame, string worn, params (string Item, int Amount)[] cost)
        {
            Piece piece = Piece(name, station, type, health, new[] { frame }, cost);
            GameObject go = piece.gameObject;
            if (worn != null) piece.GetComponent<WearNTear>().m_worn = Model(go.transform, "worn", worn);
            go.AddComponent<Animator>();
            GameObject door = Model(go.transform, "door", leaf);
            door.AddComponent<BoxCollider>().size = new Vector3(1f, 2f, 0.1f);
            Door component = go.AddComponent<Door>();
            component.m_name = token;
            component.m_openEffects = Effects(open);
            component.m_closeEffects = Effects(close);
            return component;
        }

        /// <summary>An effect list spawning the named sound prefab (made once, kept in the scene).</summary>
        public static EffectList Effects(string prefab)
        {
            GameObject go = Scene.GetPrefab(prefab) ?? Prefab(prefab, false);
            return new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = go } } };
        }

        // ---------------- the vanilla content the mod names ----------------

        static void Items()
        {
            foreach (string name in new[] { "Wood", "RoundLog", "Copper", "Iron", "Tar", "Frostwood", "Gold", "YggdrasilWood", "FlametalNew", "Blackwood" })
                Item(name);

            ItemDrop hammer = Item("Hammer", ItemType.Tool, "hammer");
            var table = new GameObject("_HammerPieceTable");
            table.transform.SetParent(Prefabs, false);
            Hammer = hammer.m_itemData.m_shared.m_buildPieces = table.AddComponent<PieceTable>();

            // The iron pickaxe: two-handed, both attacks, the terrain tool it spawns where it hits the
            // ground, and its model at attach/pickaxe drawn with weapons1.
            ItemDrop pickaxe = Item("PickaxeIron", ItemType.TwoHandedWeapon, "weapons1");
            SharedData shared = pickaxe.m_itemData.m_shared;
            var attach = new GameObject("attach");
            attach.transform.SetParent(pickaxe.transform, false);
            Transform model = pickaxe.transform.Find("model");
            model.SetParent(attach.transform, false);
            model.name = "pickaxe";
            shared.m_useDurability = true;
            shared.m_maxDurability = 175f;
            shared.m_maxQuality = 4;
            shared.m_toolTier = 2;
            shared.m_damages = new HitData.DamageTypes { m_pierce = 18f, m_pickaxe = 35f };
            shared.m_attack = new Attack { m_attackAnimation = "swing_pickaxe", m_attackStamina = 12f, m_attackRange = 2.2f };
            shared.m_secondaryAttack = new Attack { m_attackAnimation = "swing_pickaxe", m_attackStamina = 12f, m_attackRange = 2.2f };
            GameObject dig = Prefab("digg_v3");
            TerrainOp op = dig.AddComponent<TerrainOp>();
            op.m_settings.m_level = false;
            op.m_settings.m_raise = true;
            op.m_settings.m_raiseRadius = 1f;
            op.m_settings.m_raiseDelta = -0.5f;
            op.m_settings.m_raisePower = 1f;
            op.m_settings.m_paintCleared = true;
            shared.m_spawnOnHitTerrain = dig;
        }

        static void Stations()
        {
            foreach (var (name, station, type, cost) in new[] {
                         ("piece_workbench", null, WearNTear.MaterialType.Wood, new[] { ("Wood", 10) }),
                         ("forge", "piece_workbench", WearNTear.MaterialType.Stone, new[] { ("Copper", 6), ("Wood", 4) }),
                         ("blackforge", "piece_workbench", WearNTear.MaterialType.Iron, new[] { ("Copper", 10), ("Iron", 5) }) })
            {
                Piece piece = Piece(name, station, type, 1000f, new[] { name }, cost);
                piece.gameObject.AddComponent<CraftingStation>().m_name = "$piece_" + name.Replace("piece_", "");
                Hammer.AddPiece(piece.gameObject, "Crafting");
            }
        }

        static void Pieces()
        {
            const WearNTear.MaterialType wood = WearNTear.MaterialType.Wood, hard = WearNTear.MaterialType.HardWood, iron = WearNTear.MaterialType.Iron;
            Piece("woodwall", "piece_workbench", wood, 200f, new[] { "woodwall" }, ("Wood", 2));
            Piece("woodiron_pole", "forge", iron, 800f, new[] { "woodiron_pole", "Ironbeam_mat" }, ("Wood", 1), ("Iron", 1));
            Piece("darkwood_pole", "piece_workbench", hard, 250f, new[] { "DarkWood_mat" }, ("Wood", 2), ("Tar", 1));
            Piece("ashwood_pole_2m", "piece_workbench", wood, 250f, new[] { "AshWood_mat" }, ("Blackwood", 2));
            Piece("Piece_flametal_beam", "blackforge", iron, 2000f, new[] { "flametalbeam_mat" }, ("FlametalNew", 2));
            Piece("piece_dvergr_pole", "blackforge", hard, 1000f, new[] { "DvergrTownPieces_Mat" }, ("YggdrasilWood", 2), ("Copper", 1));
            Piece("wood_pole_log", "piece_workbench", wood, 200f, new[] { "logwall" }, ("RoundLog", 2));
            // A 2 x 2 m floor: its top at the pivot, 0.2 m thick, snap points at the top's four corners.
            GameObject floor = Piece("wood_floor", "piece_workbench", wood, 300f, new[] { "woodfloor" }, ("Wood", 2)).gameObject;
            BoxCollider slab = floor.GetComponent<BoxCollider>();
            slab.center = new Vector3(0f, -0.1f, 0f);
            slab.size = new Vector3(2f, 0.2f, 2f);
            foreach (var (x, z) in new[] { (-1f, -1f), (1f, -1f), (-1f, 1f), (1f, 1f) })
            {
                var corner = new GameObject("_snappoint") { tag = "snappoint" };
                corner.transform.SetParent(floor.transform, false);
                corner.transform.localPosition = new Vector3(x, 0f, z);
            }

            // The mud pile: a rock-like Destructible drawn with mud, whose hit and destroy effects the earth fill copies.
            GameObject mud = Prefab("mudpile");
            Model(mud.transform, "model", "mudpile");
            Destructible pile = mud.AddComponent<Destructible>();
            pile.m_health = 40f;
            pile.m_hitEffect = Effects("vfx_RockHit");
            pile.m_destroyedEffect = Effects("vfx_RockDestroyed");
        }

        static void Doors()
        {
            const WearNTear.MaterialType wood = WearNTear.MaterialType.Wood, hard = WearNTear.MaterialType.HardWood, iron = WearNTear.MaterialType.Iron;
            const string open = "sfx_door_open", close = "sfx_door_close", darkOpen = "sfx_darkwood_door_open", darkClose = "sfx_darkwood_door_close";
            Door("wood_door", "$piece_wooddoor", "piece_workbench", wood, 400f, open, close, "door_wood", "woodwall", "woodwall_worn", ("Wood", 4));
            Door("wood_gate", "$piece_woodgate", "piece_workbench", wood, 400f, open, close, "door_wood", "woodwall", "woodwall_worn", ("Wood", 12));
            Door("wood_fence_gate", "$piece_woodfencegate", "piece_workbench", wood, 400f, open, close, "fence_gate_mat", "fence_gate_mat", "fence_gate_worn_mat", ("Wood", 4));
            Door("iron_grate", "$piece_irongate", "forge", iron, 2000f, "sfx_metalgate_open", "sfx_metalgate_close", "fi_village_metal", "metalwall", null, ("Iron", 4));
            Door("darkwood_gate", "$piece_darkwoodgate", "forge", hard, 1000f, darkOpen, darkClose, "DarkWoodGate_door", "DarkWoodGate_mat", "DarkWoodGate_worn",
                ("Wood", 16), ("Iron", 4), ("Tar", 2));
            Door("stave_gate", "$piece_stavegate", "forge", hard, 1000f, darkOpen, darkClose, "TimberGate_mat", "TimberGate_mat", "TimberGate_worn_mat",
                ("Frostwood", 24), ("Gold", 4));
            Door("piece_hexagonal_door", "$piece_hexagonalgate", "blackforge", hard, 1500f, darkOpen, darkClose, "Hexagonal_mat", "Hexagonal_mat", null,
                ("YggdrasilWood", 8), ("Copper", 8));
            Door("ashwood_door", "$piece_ashwood_door", "piece_workbench", wood, 1000f, darkOpen, darkClose, "ashwood_door_mat", "ashwood_door_mat", "ashwood_door_worn_mat",
                ("FlametalNew", 1), ("Blackwood", 5));
            Door("flametal_gate", "$piece_flametalgate", "blackforge", iron, 3000f, "sfx_flametalgate_door_open", "sfx_flametalgate_door_close",
                "flametalgate_mat", "flametalgate_mat", null, ("FlametalNew", 16));
        }

        /// <summary>Flat ground in 3 x 3 tiles, with the terrain's look: a diffuse array of layers, a UV scale and a cliff normal map.</summary>
        static void Terrain()
        {
            var look = new Material(Shader.Find("Custom/Heightmap")) { name = "Terrain" };
            look.SetTexture("_DiffuseArrayTex", new Texture2DArray(512, 512, 8, GraphicsFormat.R8G8B8A8_SRGB, TextureCreationFlags.None) { name = "terrain_diffuse" });
            look.SetFloat("_UVScale", 0.5f);
            look.SetTexture("_CliffNormal", new Texture2D(512, 512) { name = "terrain_cliff_normal" });
            for (int x = -1; x <= 1; x++)
                for (int z = -1; z <= 1; z++)
                {
                    var go = new GameObject("Heightmap " + x + "," + z);
                    go.transform.position = new Vector3(x * TileSize, 0f, z * TileSize);
                    Heightmap tile = go.AddComponent<Heightmap>();
                    tile.m_width = TileSize;
                    tile.m_material = look;
                    tile.SetBaseHeights((wx, wz) => Ground);
                    Tiles.Add(tile);
                }
        }

        /// <summary>
        /// The local player standing at the origin looking at the ground ahead: body (Rigidbody, capsule), its ZNetView, eye, skills, animation
        /// parameters, a humanoid rig in a standing pose with its animation-event receiver, a hammer in
        /// the inventory and full stamina.
        /// </summary>
        static void LocalPlayer()
        {
            var go = new GameObject("Player");
            go.layer = LayerMask.NameToLayer("character");
            go.transform.position = new Vector3(0f, Ground, 0f);
            go.AddComponent<Rigidbody>();
            CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
            capsule.radius = 0.4f;
            capsule.height = 1.85f;
            capsule.center = new Vector3(0f, 0.925f, 0f);
            go.AddComponent<ZNetView>();
            go.AddComponent<Skills>();
            go.AddComponent<ZSyncAnimation>();
            Player player = go.AddComponent<Player>();
            player.m_name = "Stand-in";
            var eye = new GameObject("EyePos");
            eye.transform.SetParent(go.transform, false);
            eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            player.m_eye = eye.transform;
            // A standing player looks at the ground 3 m ahead, so the camera's ray meets the terrain.
            player._lookDir = new Vector3(0f, -1.6f, 3f).normalized;

            var visual = new GameObject("Visual");
            visual.transform.SetParent(go.transform, false);
            Animator animator = visual.AddComponent<Animator>();
            animator.avatar = new Avatar { name = "PlayerAvatar" };
            animator.runtimeAnimatorController = new RuntimeAnimatorController { name = "player" };
            var bones = new Dictionary<HumanBodyBones, Transform>();
            foreach (var (bone, parent, x, y, z) in Rig)
            {
                var t = new GameObject(bone.ToString()).transform;
                t.SetParent(parent == HumanBodyBones.LastBone ? visual.transform : bones[parent], false);
                t.position = visual.transform.TransformPoint(new Vector3(x, y, z));
                bones[bone] = t;
                animator.SetBoneTransform(bone, t);
            }
            visual.AddComponent<CharacterAnimEvent>();

            ItemDrop.ItemData hammer = ObjectDB.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.Clone();
            player._inventory.Add(hammer);
            Player = player;
        }

        /// <summary>A humanoid standing upright facing +z: bone, parent (LastBone = the visual root), position in metres.</summary>
        static readonly (HumanBodyBones, HumanBodyBones, float, float, float)[] Rig =
        {
            (HumanBodyBones.Hips, HumanBodyBones.LastBone, 0f, 1f, 0f),
            (HumanBodyBones.Spine, HumanBodyBones.Hips, 0f, 1.12f, 0f),
            (HumanBodyBones.Chest, HumanBodyBones.Spine, 0f, 1.28f, 0f),
            (HumanBodyBones.Neck, HumanBodyBones.Chest, 0f, 1.5f, 0f),
            (HumanBodyBones.Head, HumanBodyBones.Neck, 0f, 1.6f, 0f),
            (HumanBodyBones.LeftShoulder, HumanBodyBones.Chest, -0.06f, 1.45f, 0f),
            (HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftShoulder, -0.2f, 1.45f, 0f),
            (HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftUpperArm, -0.22f, 1.17f, 0f),
            (HumanBodyBones.LeftHand, HumanBodyBones.LeftLowerArm, -0.24f, 0.92f, 0f),
            (HumanBodyBones.LeftMiddleProximal, HumanBodyBones.LeftHand, -0.25f, 0.84f, 0f),
            (HumanBodyBones.RightShoulder, HumanBodyBones.Chest, 0.06f, 1.45f, 0f),
            (HumanBodyBones.RightUpperArm, HumanBodyBones.RightShoulder, 0.2f, 1.45f, 0f),
            (HumanBodyBones.RightLowerArm, HumanBodyBones.RightUpperArm, 0.22f, 1.17f, 0f),
            (HumanBodyBones.RightHand, HumanBodyBones.RightLowerArm, 0.24f, 0.92f, 0f),
            (HumanBodyBones.RightMiddleProximal, HumanBodyBones.RightHand, 0.25f, 0.84f, 0f),
            (HumanBodyBones.LeftUpperLeg, HumanBodyBones.Hips, -0.1f, 0.95f, 0f),
            (HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftUpperLeg, -0.1f, 0.52f, 0f),
            (HumanBodyBones.LeftFoot, HumanBodyBones.LeftLowerLeg, -0.1f, 0.08f, 0f),
            (HumanBodyBones.LeftToes, HumanBodyBones.LeftFoot, -0.1f, 0.02f, 0.13f),
            (HumanBodyBones.RightUpperLeg, HumanBodyBones.Hips, 0.1f, 0.95f, 0f),
            (HumanBodyBones.RightLowerLeg, HumanBodyBones.RightUpperLeg, 0.1f, 0.52f, 0f),
            (HumanBodyBones.RightFoot, HumanBodyBones.RightLowerLeg, 0.1f, 0.08f, 0f),
            (HumanBodyBones.RightToes, HumanBodyBones.RightFoot, 0.1f, 0.02f, 0.13f),
        };
    }
}
