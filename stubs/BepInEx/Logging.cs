// Stands in for BepInEx's logging: a named source whose lines go to standard output in the
// loader's console format.
using System;

namespace BepInEx.Logging
{
    /// <summary>The severities the loader prints.</summary>
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    /// <summary>Writes `[Level  :Source] text` lines to standard output.</summary>
    public class ManualLogSource
    {
        private static readonly object _gate = new object();

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        /// <summary>Driver surface: every line written, for tests that read the log without stdout.</summary>
        public static event Action<string> LineWritten;

        public void Log(LogLevel level, object data)
        {
            string line = "[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data;
            lock (_gate)
            {
                // Spelled out: the game's global Console would win over System's.
                System.Console.Out.WriteLine(line);
                System.Console.Out.Flush();
            }
            LineWritten?.Invoke(line);
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
