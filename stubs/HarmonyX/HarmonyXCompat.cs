// Stands in for HarmonyX's Harmony.UnpatchSelf(), which BepInEx's Harmony fork has and
// Lib.Harmony 2.4.3 lacks.
namespace HarmonyLib
{
    /// <summary>Lets src's Dispose paths call HarmonyX's UnpatchSelf on the real Lib.Harmony.</summary>
    public static class HarmonyXCompat
    {
        /// <summary>Removes every patch this Harmony id owns, and no other owner's.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
