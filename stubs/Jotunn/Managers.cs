// Stands in for Jotunn's prefab, item and piece managers: find and clone the game's prefabs under
// an inactive holder, keep what a mod adds, and put it into the game's scene, ObjectDB and piece
// tables when the driver raises the game's registration steps (stubs/Driver/Jotunn.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    /// <summary>Finds vanilla prefabs, clones them, and keeps the mod's own prefabs.</summary>
    public class PrefabManager
    {
        private static PrefabManager _instance;
        private readonly Dictionary<string, CustomPrefab> _prefabs = new(StringComparer.Ordinal);
        private GameObject _holder;

        public static PrefabManager Instance => _instance ??= new PrefabManager();

        /// <summary>Raised once the game's scene and ObjectDB hold the vanilla prefabs.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>The inactive parent every clone lives under, so no clone wakes up as a prefab.</summary>
        internal Transform Holder
        {
            get
            {
                if (_holder == null)
                {
                    _holder = new GameObject("_JotunnPrefabs");
                    _holder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_holder);
                }
                return _holder.transform;
            }
        }

        /// <summary>A mod's prefab first, then the scene's, then ObjectDB's items; null when none has it.</summary>
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_prefabs.TryGetValue(name, out CustomPrefab custom) && custom.Prefab != null) return custom.Prefab;
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (found == null && ObjectDB.instance != null) found = ObjectDB.instance.GetItemPrefab(name);
            return found;
        }

        /// <summary>A renamed copy of a known prefab under the inactive holder; null when the base is unknown.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null) JotunnLog.Warning("Cannot clone " + baseName + " into " + name + ": no such prefab.");
            return source == null ? null : CreateClonedPrefab(name, source);
        }

        public GameObject CreateClonedPrefab(string name, GameObject source)
        {
            if (source == null || string.IsNullOrEmpty(name)) return null;
            GameObject clone = UnityEngine.Object.Instantiate(source, Holder, false);
            clone.name = name;
            return clone;
        }

        /// <summary>A bare prefab under the inactive holder, with a ZNetView when asked.</summary>
        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(Holder, false);
            if (addZNetView) prefab.AddComponent<ZNetView>();
            return prefab;
        }

        /// <summary>Keeps a mod's prefab; refuses a nameless one or a second one of the same name.</summary>
        public bool AddPrefab(CustomPrefab prefab)
        {
            if (prefab?.Prefab == null || (_prefabs.TryGetValue(prefab.Prefab.name, out CustomPrefab old) && old.Prefab != null))
            {
                JotunnLog.Warning("Prefab " + prefab?.Prefab?.name + " refused: missing or already added.");
                return false;
            }
            _prefabs[prefab.Prefab.name] = prefab;
            if (ZNetScene.instance != null) Register(prefab.Prefab);
            return true;
        }

        /// <summary>Driver step: the vanilla prefabs exist.</summary>
        internal void RaiseVanillaPrefabsAvailable() => JotunnLog.Raise(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));

        /// <summary>Driver step: every prefab a mod added goes into the scene.</summary>
        internal void RegisterPrefabs()
        {
            foreach (CustomPrefab prefab in _prefabs.Values) Register(prefab.Prefab);
        }

        /// <summary>Puts a mod's prefab into the game's scene so it can be placed by name.</summary>
        internal static void Register(GameObject prefab)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || prefab == null || scene.GetPrefab(prefab.name) == prefab) return;
            scene.AddPrefab(prefab);
        }

        internal static void Reset()
        {
            if (_instance?._holder != null) UnityEngine.Object.DestroyImmediate(_instance._holder);
            _instance = null;
            OnVanillaPrefabsAvailable = null;
        }
    }

    /// <summary>Keeps a mod's items and puts them and their recipes into ObjectDB.</summary>
    public class ItemManager
    {
        private static ItemManager _instance;
        private readonly Dictionary<string, CustomItem> _items = new(StringComparer.Ordinal);

        public static ItemManager Instance => _instance ??= new ItemManager();

        /// <summary>Raised after ObjectDB has taken the mods' items.</summary>
        public static event Action OnItemsRegistered;

        /// <summary>Keeps an item; refuses one without a prefab or ItemDrop, or a second one of the same name.</summary>
        public bool AddItem(CustomItem item)
        {
            if (item?.ItemPrefab == null || item.ItemDrop == null || GetItem(item.ItemPrefab.name) != null)
            {
                JotunnLog.Warning("Item " + item?.ItemPrefab?.name + " refused: missing, without ItemDrop or already added.");
                return false;
            }
            _items[item.ItemPrefab.name] = item;
            return true;
        }

        /// <summary>The item added under a name, while its prefab lives (a destroyed one may be added anew).</summary>
        public CustomItem GetItem(string name) =>
            name != null && _items.TryGetValue(name, out CustomItem item) && item.ItemPrefab != null ? item : null;

        /// <summary>Driver step: ObjectDB takes every item and recipe, then OnItemsRegistered fires.</summary>
        internal void RegisterItems()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) JotunnLog.Warning("No ObjectDB: the mods' items are not registered.");
            else
                foreach (CustomItem item in _items.Values.Where(item => item.ItemPrefab != null))
                {
                    if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
                    Recipe recipe = item.Recipe?.Recipe;
                    if (recipe != null && !db.m_recipes.Contains(recipe)) db.m_recipes.Add(recipe);
                    PrefabManager.Register(item.ItemPrefab);
                }
            JotunnLog.Raise(OnItemsRegistered, nameof(OnItemsRegistered));
        }

        internal static void Reset()
        {
            _instance = null;
            OnItemsRegistered = null;
        }
    }

    /// <summary>Keeps a mod's pieces and puts each into its named piece table and category.</summary>
    public class PieceManager
    {
        private static PieceManager _instance;
        private readonly Dictionary<string, CustomPiece> _pieces = new(StringComparer.Ordinal);

        public static PieceManager Instance => _instance ??= new PieceManager();

        /// <summary>Keeps a piece; refuses one without a prefab or Piece, or a second one of the same name.</summary>
        public bool AddPiece(CustomPiece piece)
        {
            if (piece?.PiecePrefab == null || piece.Piece == null || GetPiece(piece.PiecePrefab.name) != null)
            {
                JotunnLog.Warning("Piece " + piece?.PiecePrefab?.name + " refused: missing, without Piece or already added.");
                return false;
            }
            _pieces[piece.PiecePrefab.name] = piece;
            return true;
        }

        /// <summary>The piece added under a name, while its prefab lives (a destroyed one may be added anew).</summary>
        public CustomPiece GetPiece(string name) =>
            name != null && _pieces.TryGetValue(name, out CustomPiece piece) && piece.PiecePrefab != null ? piece : null;

        /// <summary>
        /// A piece table by the name mods use ("Hammer"), its own name ("_HammerPieceTable") or the
        /// tool carrying it; null when no item in ObjectDB builds with it.
        /// </summary>
        public PieceTable GetPieceTable(string name)
        {
            if (string.IsNullOrEmpty(name) || ObjectDB.instance == null) return null;
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                PieceTable table = item == null ? null : item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
                if (table != null && (table.name == name || table.name == "_" + name + "PieceTable" || item.name == name)) return table;
            }
            return null;
        }

        /// <summary>Driver step: each piece joins its table and category, and the scene.</summary>
        internal void RegisterPieces()
        {
            foreach (CustomPiece piece in _pieces.Values.Where(piece => piece.PiecePrefab != null))
            {
                PieceTable table = GetPieceTable(piece.PieceTable);
                if (table == null)
                {
                    JotunnLog.Warning("Piece " + piece.PiecePrefab.name + " has no piece table " + piece.PieceTable + ".");
                    continue;
                }
                table.AddPiece(piece.PiecePrefab, piece.Category);
                PrefabManager.Register(piece.PiecePrefab);
            }
        }

        internal static void Reset() => _instance = null;
    }
}
