using System;
using RenroNor.Diagnostics;

namespace RenroNor.ConcernedLadders.Runtime.Animation;

/// Keeps the last cleanup failure that a rollback had to swallow, so it can still be read after
/// the original exception has been rethrown.
internal static class IKRestoreDiagnostics
{
    internal static string LastFailure { get; private set; }

    internal static void Retain(string context, Exception failure)
    {
        // Runs inside a catch that rethrows, so it must not throw itself.
        try { LastFailure = context + ": " + SafeFailure.Brief(failure); } catch { }
    }
}
