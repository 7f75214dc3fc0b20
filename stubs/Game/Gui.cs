// Stand-in for the game's windows and text: the console (Terminal, Console, Chat), the windows
// whose "is it open" probes the mod reads (InventoryGui, Menu, Minimap, StoreGui, TextInput),
// the centre/top-left messages (MessageHud), the translation table (Localization) and the
// global rates (Game). Nothing is drawn; what would be shown is kept.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

/// <summary>A text terminal: a typed line runs the command named by its first word.</summary>
public class Terminal : MonoBehaviour
{
    private static readonly Dictionary<string, (string Help, Action<string[]> Run)> _commands =
        new Dictionary<string, (string, Action<string[]>)>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Registers a command by name (Jotunn's CommandManager feeds this).</summary>
    internal static void AddCommand(string name, string help, Action<string[]> run) => _commands[name] = (help, run);
    internal static void RemoveCommand(string name) => _commands.Remove(name);
    protected static void ClearCommands() => _commands.Clear();

    /// <summary>Runs one typed line; an unknown name is reported, as the game's console does.</summary>
    internal void TryRunCommand(string line)
    {
        string[] words = (line ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (!_commands.TryGetValue(words[0], out var command)) { Print("Unknown command: " + words[0]); return; }
        try { command.Run(words[1..]); }
        catch (Exception error) { Print("Command " + words[0] + " failed: " + error.Message); }
    }

    /// <summary>The console's text goes to standard output.</summary>
    public void Print(string text)
    {
        System.Console.Out.WriteLine(text);
        System.Console.Out.Flush();
    }
}

/// <summary>The game's developer console (F5).</summary>
public class Console : Terminal
{
    public static Console instance;
    internal static bool s_visible;

    /// <summary>A new console (a new world) knows no mod commands until Jotunn registers them.</summary>
    private void Awake() { instance = this; ClearCommands(); }
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => s_visible;
}

/// <summary>The chat window; it takes the keyboard while it has focus.</summary>
public class Chat : Terminal
{
    public static Chat instance;
    internal bool _focus;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool HasFocus() => _focus;
}

/// <summary>The inventory/crafting window.</summary>
public class InventoryGui : MonoBehaviour { internal static bool s_visible; public static bool IsVisible() => s_visible; }
/// <summary>The pause menu.</summary>
public class Menu : MonoBehaviour { internal static bool s_visible; public static bool IsVisible() => s_visible; }
/// <summary>The large map.</summary>
public class Minimap : MonoBehaviour { internal static bool s_open; public static bool IsOpen() => s_open; }
/// <summary>The trader's window.</summary>
public class StoreGui : MonoBehaviour { internal static bool s_visible; public static bool IsVisible() => s_visible; }
/// <summary>The text entry dialog (signs, names).</summary>
public class TextInput : MonoBehaviour { internal static bool s_visible; public static bool IsVisible() => s_visible; }

/// <summary>On-screen messages: every message asked for is kept, newest last.</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public TMP_Text m_messageText;
    internal readonly List<(MessageType Type, string Text)> _shown = new List<(MessageType, string)>();

    private void Awake()
    {
        instance = this;
        if (m_messageText == null)
        {
            var text = new GameObject("MessageText");
            text.transform.SetParent(transform, false);
            m_messageText = text.AddComponent<TextMeshProUGUI>();
        }
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false, bool localize = true)
    {
        if (string.IsNullOrEmpty(text)) return;
        if (localize) text = Localization.instance.Localize(text);
        _shown.Add((type, text));
        if (type == MessageType.Center && m_messageText != null) m_messageText.text = text;
    }
}

/// <summary>Translations: "$token" in a text becomes the registered word for it.</summary>
public class Localization
{
    private static Localization _instance;
    private static readonly Regex Token = new Regex(@"\$[A-Za-z0-9_]+");
    private readonly Dictionary<string, string> _words = new Dictionary<string, string>();

    public static Localization instance => _instance ??= new Localization();

    /// <summary>The language the tables are fed for (the stand-in only speaks English).</summary>
    public string GetSelectedLanguage() => "English";

    /// <summary>Adds or replaces a word of the selected language; the key may be given with or without its '$'.</summary>
    public void AddWord(string key, string value)
    {
        if (!string.IsNullOrEmpty(key)) _words[key.TrimStart('$')] = value ?? "";
    }

    /// <summary>Replaces every known token; unknown tokens stay as they are.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return Token.Replace(text, m => _words.TryGetValue(m.Value.Substring(1), out string word) ? word : m.Value);
    }
}

/// <summary>The world session; the mod reads its global rates.</summary>
public class Game : MonoBehaviour
{
    public static float m_staminaRate = 1f;
    public static float m_moveStaminaRate = 1f;
    public static float m_durabilityRate = 1f;
}
