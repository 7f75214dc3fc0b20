// Stands in for Jotunn's entities: a mod's custom piece, item, recipe, prefab, translations and
// console command, each holding an inactive-parented clone or the data to register.
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>A prefab the mod built itself, to be registered with the game's scene.</summary>
    public class CustomPrefab
    {
        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
            FixReference = fixReference;
        }

        public GameObject Prefab { get; }
        /// <summary>Kept only: there are no mock references to fix here.</summary>
        public bool FixReference { get; }
    }

    /// <summary>A building piece cloned from a vanilla donor, with its config applied to the clone.</summary>
    public class CustomPiece
    {
        /// <summary>Clones the donor under Jotunn's inactive holder; PiecePrefab is null when the donor is unknown.</summary>
        public CustomPiece(string name, string baseName, PieceConfig config)
        {
            Config = config ?? new PieceConfig();
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            if (PiecePrefab == null) return;
            Piece = PiecePrefab.GetComponent<Piece>();
            Config.Apply(PiecePrefab);
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig Config { get; }
        public string PieceTable => Config.PieceTable;
        public string Category => Config.Category;
    }

    /// <summary>The recipe that crafts a custom item.</summary>
    public class CustomRecipe
    {
        public CustomRecipe(Recipe recipe) { Recipe = recipe; }

        public Recipe Recipe { get; }
    }

    /// <summary>An item cloned from a vanilla donor, with its names and recipe from the config.</summary>
    public class CustomItem
    {
        /// <summary>Clones the donor under Jotunn's inactive holder; ItemPrefab is null when the donor is unknown.</summary>
        public CustomItem(string name, string basePrefabName, ItemConfig config)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (ItemPrefab == null) return;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            if (ItemDrop == null || config == null) return;
            config.Apply(ItemDrop);
            Recipe recipe = config.MakeRecipe(ItemDrop);
            if (recipe != null) Recipe = new CustomRecipe(recipe);
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; }
    }

    /// <summary>A mod's translations, language by language, token (without '$') to text.</summary>
    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> _languages = new();

        /// <summary>Adds or replaces tokens for a language and hands them to the game at once.</summary>
        public void AddTranslation(ref string language, Dictionary<string, string> tokens)
        {
            if (string.IsNullOrEmpty(language) || tokens == null) return;
            if (!_languages.TryGetValue(language, out Dictionary<string, string> table))
                _languages[language] = table = new Dictionary<string, string>();
            foreach (var pair in tokens) table[pair.Key.TrimStart('$')] = pair.Value;
            LocalizationManager.Instance.Feed(language, table);
        }

        /// <summary>The tokens of one language (empty when none).</summary>
        public IReadOnlyDictionary<string, string> GetTranslations(string language) =>
            _languages.TryGetValue(language, out Dictionary<string, string> table) ? table : new Dictionary<string, string>();

        internal IEnumerable<KeyValuePair<string, Dictionary<string, string>>> Languages => _languages;
    }

    /// <summary>A console command a mod adds; the game's console calls Run with the words after the name.</summary>
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
    }
}
