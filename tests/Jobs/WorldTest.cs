using System.IO;
using System.Text.RegularExpressions;
using StandIn;

namespace RenroNor.ConcernedLadders.Tests.Jobs;

/// <summary>
/// A job test's own start: the plugin's config folder lives in a fresh temporary folder, and the
/// plugin is quit and the folder removed after each test.
/// </summary>
public abstract class WorldTest : IDisposable
{
    protected readonly string _root = Directory.CreateTempSubdirectory("cb-").FullName;

    protected string ConfigFile => Path.Combine(_root, "config", Plugin.PluginGuid + ".cfg");

    public virtual void Dispose()
    {
        World.Quit();
        Directory.Delete(_root, true);
    }

    /// <summary>Sets a key false in the config file, as a player does before the next start.</summary>
    protected void SwitchOff(string section, string key) =>
        File.WriteAllText(ConfigFile, Regex.Replace(File.ReadAllText(ConfigFile),
            @"(\[" + section + @"\][^\[]*?\n" + key + " = )true", "${1}false"));
}
