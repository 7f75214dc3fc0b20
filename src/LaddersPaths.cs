using System.IO;
using BepInEx;

namespace RenroNor.ConcernedLadders
{
    /// <summary>Where the ladders mod's own config and diagnostics live.</summary>
    internal static class LaddersPaths
    {
        internal static string Root
        {
            get
            {
                // Built on every read from BepInEx's config folder, under
                // JalveNexMods/ConcernedLadders.
                return Path.Combine(Paths.ConfigPath, "JalveNexMods", "ConcernedLadders");
            }
        }
    }
}
