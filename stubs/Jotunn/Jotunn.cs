// Stands in for Jotunn's plugin identity and its network-compatibility declaration, which the
// stand-in loader only records.
using System;

namespace Jotunn
{
    /// <summary>Jotunn's plugin identity, named by dependants' BepInDependency.</summary>
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    /// <summary>Who must have a mod installed for a connection to be allowed.</summary>
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }

    /// <summary>How much of a version must match between peers.</summary>
    public enum VersionStrictness { None, Major, Minor, Patch }

    /// <summary>Declares a mod's network requirements; there is no network here, so it is only kept.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}

namespace Jotunn
{
    /// <summary>Jotunn's own log lines, and the guarded raising of its events.</summary>
    internal static class JotunnLog
    {
        private static readonly BepInEx.Logging.ManualLogSource _source = new BepInEx.Logging.ManualLogSource("Jotunn");

        internal static void Warning(string text) => _source.LogWarning(text);

        /// <summary>
        /// Calls each handler on its own, so one that throws does not starve the rest; the list is
        /// a snapshot, so handlers may unsubscribe themselves while it runs.
        /// </summary>
        internal static void Raise(Action handlers, string name)
        {
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList())
            {
                try { handler(); }
                catch (Exception e) { _source.LogError("A handler of " + name + " failed: " + e); }
            }
        }
    }
}
