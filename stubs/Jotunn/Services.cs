// Stands in for Jotunn's smaller managers: skills, translations, console commands, key hints and
// icon rendering, each handing what a mod registers to the game's own class.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    /// <summary>Hands out skill types and teaches them to the game's Skills.</summary>
    public class SkillManager
    {
        private static SkillManager _instance;
        private readonly Dictionary<Skills.SkillType, Skills.SkillDef> _skills = new();

        public static SkillManager Instance => _instance ??= new SkillManager();

        /// <summary>
        /// The identifier's stable hash becomes the skill type, so saved levels find their skill
        /// again next start; None when the identifier is missing or taken.
        /// </summary>
        public Skills.SkillType AddSkill(SkillConfig config)
        {
            if (string.IsNullOrEmpty(config?.Identifier)) return Skills.SkillType.None;
            var type = (Skills.SkillType)(Math.Abs(config.Identifier.GetStableHashCode() % 1000000) + 1000);
            if (_skills.ContainsKey(type))
            {
                JotunnLog.Warning("Skill " + config.Identifier + " refused: its type is already taken.");
                return Skills.SkillType.None;
            }
            var def = new Skills.SkillDef
            {
                m_skill = type, m_description = config.Description, m_icon = config.Icon, m_increseStep = config.IncreaseStep
            };
            _skills[type] = def;
            Skills.s_registered.Add(def);
            // Skills are shown by the token $skill_<type>, the game's naming; it reads as the mod's name.
            if (config.Name != null)
                Localization.instance.AddWord("skill_" + (int)type, Localization.instance.Localize(config.Name));
            return type;
        }

        public Skills.SkillDef GetSkill(Skills.SkillType type) => _skills.TryGetValue(type, out Skills.SkillDef def) ? def : null;

        internal static void Reset()
        {
            if (_instance != null) Skills.s_registered.RemoveAll(def => _instance._skills.ContainsValue(def));
            _instance = null;
        }
    }

    /// <summary>Keeps the mods' translations and feeds them to the game's Localization.</summary>
    public class LocalizationManager
    {
        private static LocalizationManager _instance;
        private readonly CustomLocalization _localization = new CustomLocalization();

        public static LocalizationManager Instance => _instance ??= new LocalizationManager();

        /// <summary>The translations of the calling mod (one mod is loaded here).</summary>
        public CustomLocalization GetLocalization() => _localization;

        /// <summary>Hands one language's tokens to the game, when it is the game's language.</summary>
        internal void Feed(string language, Dictionary<string, string> tokens)
        {
            Localization game = Localization.instance;
            if (game == null || language != game.GetSelectedLanguage()) return;
            foreach (var pair in tokens) game.AddWord(pair.Key, pair.Value);
        }

        /// <summary>Driver step: a Localization made after the mod's start gets every token.</summary>
        internal void FeedAll()
        {
            foreach (var language in _localization.Languages) Feed(language.Key, language.Value);
        }

        internal static void Reset() => _instance = null;
    }

    /// <summary>Keeps the mods' console commands and registers them with the game's console.</summary>
    public class CommandManager
    {
        private static CommandManager _instance;
        private readonly Dictionary<string, ConsoleCommand> _commands = new(StringComparer.OrdinalIgnoreCase);

        public static CommandManager Instance => _instance ??= new CommandManager();

        /// <summary>Adds a command; a nameless one or a second of the same name is refused with a warning.</summary>
        public void AddConsoleCommand(ConsoleCommand command)
        {
            if (string.IsNullOrEmpty(command?.Name) || _commands.ContainsKey(command.Name))
            {
                JotunnLog.Warning("Console command " + command?.Name + " refused: nameless or already added.");
                return;
            }
            _commands[command.Name] = command;
            Register(command);
        }

        public ConsoleCommand GetCommand(string name) => name != null && _commands.TryGetValue(name, out ConsoleCommand c) ? c : null;

        /// <summary>Driver step: a console made after the mod's start learns every command.</summary>
        internal void RegisterCommands()
        {
            foreach (ConsoleCommand command in _commands.Values) Register(command);
        }

        private static void Register(ConsoleCommand command) =>
            Terminal.AddCommand(command.Name, command.Help, command.Run);

        internal static void Reset()
        {
            if (_instance != null) foreach (string name in _instance._commands.Keys) Terminal.RemoveCommand(name);
            _instance = null;
        }
    }

    /// <summary>Keeps the key hints shown while an item is equipped.</summary>
    public class KeyHintManager
    {
        private static KeyHintManager _instance;
        private readonly Dictionary<string, KeyHintConfig> _hints = new(StringComparer.Ordinal);

        public static KeyHintManager Instance => _instance ??= new KeyHintManager();

        /// <summary>False for a hint without an item, or a second hint for the same item.</summary>
        public bool AddKeyHint(KeyHintConfig hint)
        {
            if (string.IsNullOrEmpty(hint?.Item) || _hints.ContainsKey(hint.Item)) return false;
            _hints[hint.Item] = hint;
            return true;
        }

        public void RemoveKeyHint(KeyHintConfig hint)
        {
            if (hint?.Item != null && _hints.TryGetValue(hint.Item, out KeyHintConfig kept) && kept == hint) _hints.Remove(hint.Item);
        }

        /// <summary>The hint shown for an item, or null.</summary>
        public KeyHintConfig GetKeyHint(string item) => item != null && _hints.TryGetValue(item, out KeyHintConfig hint) ? hint : null;

        internal static void Reset() => _instance = null;
    }

    /// <summary>Would render prefab icons; nothing is drawn here, so it returns a blank sprite.</summary>
    public class RenderManager
    {
        private static RenderManager _instance;

        /// <summary>The three-quarter view icons are taken from.</summary>
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(30f, 45f, 0f);

        public static RenderManager Instance => _instance ??= new RenderManager();

        /// <summary>A blank 64x64 sprite named after the prefab; null for no prefab.</summary>
        public Sprite Render(GameObject target, Quaternion rotation)
        {
            if (target == null) return null;
            var texture = new Texture2D(64, 64) { name = target.name + "_icon" };
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = target.name;
            return sprite;
        }
    }
}
