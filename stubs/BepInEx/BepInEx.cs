// Stands in for BepInEx's plugin loader surface: the plugin base class, its metadata attributes
// and the folder paths. The loader itself is the driver, which adds the plugin component.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>Names a plugin: the GUID names its config file, the name labels its log lines.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>Declares a plugin this one needs; the stand-in loader only records it.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string dependencyGuid, string minimumVersion)
        {
            DependencyGUID = dependencyGuid;
            MinimumVersion = minimumVersion;
        }

        public string DependencyGUID { get; }
        public string MinimumVersion { get; }
    }

    /// <summary>
    /// Base of every plugin. Config and Logger are made on first use, so the driver may set
    /// Paths.ConfigPath any time before the plugin's Awake.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile _config;
        private ManualLogSource _logger;

        /// <summary>The plugin's own BepInPlugin attribute (a nameless one if it has none).</summary>
        public BepInPlugin Info =>
            GetType().GetCustomAttribute<BepInPlugin>() ?? new BepInPlugin(GetType().FullName, GetType().Name, "0.0.0");

        /// <summary>The plugin's settings, kept in &lt;ConfigPath&gt;/&lt;GUID&gt;.cfg.</summary>
        public ConfigFile Config =>
            _config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), true, Info);

        /// <summary>The plugin's log, labelled with its name.</summary>
        protected ManualLogSource Logger => _logger ??= new ManualLogSource(Info.Name);
    }

    /// <summary>
    /// The loader's folders. Driver surface: both are settable; by default the root is the
    /// working folder and the config folder is its "config" subfolder.
    /// </summary>
    public static class Paths
    {
        private static string _configPath;

        public static string BepInExRootPath { get; set; } = Directory.GetCurrentDirectory();

        public static string ConfigPath
        {
            get => _configPath ?? Path.Combine(BepInExRootPath, "config");
            set => _configPath = value;
        }
    }
}
