// Stands in for BepInEx's configuration: a plain ini-like file of [Section] blocks with
// `## description` comments and `key = value` lines, read once and rewritten on every change.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>One bound setting, whatever its type; the file writes these.</summary>
    public abstract class ConfigEntryBase
    {
        private protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
    }

    /// <summary>A typed setting; setting Value rewrites the file.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, defaultValue, description)
        {
            _value = defaultValue;
        }

        public override Type SettingType => typeof(T);

        public T Value
        {
            get => _value;
            // Setting the value raises no SettingChanged event and applies no acceptable-value
            // clamp in this stub, unlike BepInEx, whose setter clamps the value and raises
            // SettingChanged on every change.
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    /// <summary>
    /// A settings file. Values found in the file win over the defaults at Bind; keys in the file
    /// that nothing binds are kept and written back.
    /// </summary>
    public class ConfigFile
    {
        private readonly BepInPlugin _owner;
        private readonly Dictionary<(string Section, string Key), string> _read = new();
        private readonly Dictionary<(string Section, string Key), ConfigEntryBase> _entries = new();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (File.Exists(configPath)) Read(File.ReadAllLines(configPath));
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Returns the setting under section/key, taking the file's value when it parses.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (_entries.TryGetValue((section, key), out ConfigEntryBase known))
                return known as ConfigEntry<T>
                    ?? throw new ArgumentException("Setting " + section + "." + key + " is already bound as " + known.SettingType.Name);
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_read.TryGetValue((section, key), out string text) && TryParse(text, typeof(T), out object parsed))
                entry.BoxedValue = parsed;
            _entries[(section, key)] = entry;
            // Binding saves the file even when SaveOnConfigSet is false in this stub, unlike
            // BepInEx, which saves after Bind only when SaveOnConfigSet is true.
            Save();
            return entry;
        }

        /// <summary>Rewrites the whole file: bound settings with their descriptions, then unbound leftovers.</summary>
        public void Save()
        {
            var text = new StringBuilder();
            if (_owner != null)
                text.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version)
                    .Append("\n## Plugin GUID: ").Append(_owner.GUID).Append("\n\n");
            var keys = _entries.Keys.Concat(_read.Keys).Distinct();
            foreach (var section in keys.GroupBy(k => k.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var id in section.OrderBy(k => k.Key, StringComparer.Ordinal))
                {
                    if (_entries.TryGetValue(id, out ConfigEntryBase entry))
                    {
                        foreach (string line in (entry.Description ?? "").Split('\n'))
                            if (line.Trim().Length > 0) text.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                        text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n')
                            .Append("# Default value: ").Append(ToText(entry.DefaultValue)).Append('\n')
                            .Append(id.Key).Append(" = ").Append(ToText(entry.BoxedValue)).Append("\n\n");
                    }
                    else
                        text.Append(id.Key).Append(" = ").Append(_read[id]).Append("\n\n");
                }
            }
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, text.ToString().TrimEnd('\n') + "\n");
        }

        private void Read(IEnumerable<string> lines)
        {
            string section = "";
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int split = line.IndexOf('=');
                if (split > 0) _read[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
        }

        // Booleans are written lower-case as the loader does; everything else invariantly.
        private static string ToText(object value) =>
            value is bool b ? (b ? "true" : "false")
            : value == null ? "" : TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value);

        private static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            try
            {
                // Values are parsed with TypeDescriptor converters and enums with case-insensitive
                // Enum.Parse in this stub, unlike BepInEx, which uses its own TomlTypeConverter,
                // so a type with no registered converter there can still parse here.
                if (type == typeof(string)) value = text;
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else value = TypeDescriptor.GetConverter(type).ConvertFromString(null, CultureInfo.InvariantCulture, text);
                return value != null || !type.IsValueType;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
