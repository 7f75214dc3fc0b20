// Driver surface for the Jotunn stand-in (stubs/Jotunn): raises Jotunn's events and registration
// steps in the order the game reaches them. The real library does this from its own patches of
// the game, which do not exist here.
using Jotunn.Managers;

namespace StandIn
{
    /// <summary>The game's start as Jotunn sees it; example and tests call these after loading the plugin.</summary>
    public static class JotunnEvents
    {
        /// <summary>
        /// All steps in the game's order: vanilla prefabs available (mods clone and add), ObjectDB
        /// takes the items (OnItemsRegistered), the piece tables take the pieces, the scene takes
        /// the remaining prefabs; translations and commands reach a Localization or console made late.
        /// </summary>
        public static void StartGame()
        {
            VanillaPrefabsAvailable();
            ItemsRegistered();
            PiecesRegistered();
            LocalizationManager.Instance.FeedAll();
            CommandManager.Instance.RegisterCommands();
        }

        /// <summary>Raises PrefabManager.OnVanillaPrefabsAvailable; the scene and ObjectDB must hold the vanilla prefabs.</summary>
        public static void VanillaPrefabsAvailable() => PrefabManager.Instance.RaiseVanillaPrefabsAvailable();

        /// <summary>Puts the added items and recipes into ObjectDB, then raises ItemManager.OnItemsRegistered.</summary>
        public static void ItemsRegistered() => ItemManager.Instance.RegisterItems();

        /// <summary>Puts the added pieces into their piece tables and the added prefabs into the scene.</summary>
        public static void PiecesRegistered()
        {
            PieceManager.Instance.RegisterPieces();
            PrefabManager.Instance.RegisterPrefabs();
        }

        /// <summary>Forgets everything the managers hold and every event subscriber, for the next test's start.</summary>
        public static void Reset()
        {
            PrefabManager.Reset();
            ItemManager.Reset();
            PieceManager.Reset();
            SkillManager.Reset();
            LocalizationManager.Reset();
            CommandManager.Reset();
            KeyHintManager.Reset();
        }
    }
}
