/*
 * Decides whether a dig may be committed through two ordered gates: BeforeWorldChecks covers
 * settings, registration, busy state, terrain readability and the plan, and WorldChecks covers
 * conditions found in the world. Each returns the first refusal that applies, so the order of the
 * checks sets which reason the caller sees when several hold at once.
 */
namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    internal static class DigGate
    {
        internal static ExcavationCommitRefusal BeforeWorldChecks(
            bool enabled,
            bool available,
            bool registered,
            bool terrainOpsDisabled,
            bool busy,
            ExcavationReadFault fault,
            in DigPlan plan)
        {
            if (!enabled)
            {
                return ExcavationCommitRefusal.Disabled;
            }

            if (!available)
            {
                return ExcavationCommitRefusal.Unavailable;
            }

            if (!registered)
            {
                return ExcavationCommitRefusal.NotRegistered;
            }

            if (terrainOpsDisabled)
            {
                return ExcavationCommitRefusal.TerrainOpsDisabled;
            }

            if (busy)
            {
                return ExcavationCommitRefusal.Busy;
            }

            if (fault != ExcavationReadFault.None)
            {
                return ExcavationCommitRefusal.TerrainUnreadable;
            }

            // A Ready plan that would lower no vertex or no volume is still refused, so only a
            // plan that actually digs passes; NothingToDig keeps its own refusal and every other
            // status maps to PlanRefused.
            switch (plan.Status)
            {
                case ExcavationStatus.Ready:
                    if (plan.LoweredVertices <= 0 || plan.LoweredVolume <= 0f)
                    {
                        return ExcavationCommitRefusal.TargetOutOfRange;
                    }

                    return ExcavationCommitRefusal.None;
                case ExcavationStatus.NothingToDig:
                    return ExcavationCommitRefusal.NothingToDig;
                default:
                    return ExcavationCommitRefusal.PlanRefused;
            }
        }

        internal static ExcavationCommitRefusal WorldChecks(bool wardAllows, bool noBuildArea,
            int obstructions, bool scanOverflow)
        {
            if (!wardAllows)
            {
                return ExcavationCommitRefusal.Protected;
            }

            if (noBuildArea)
            {
                return ExcavationCommitRefusal.NoBuildArea;
            }

            // Overflow is reported before the obstruction count, so when both hold the caller sees
            // ScanOverflow rather than Obstructed.
            if (scanOverflow)
            {
                return ExcavationCommitRefusal.ScanOverflow;
            }

            if (obstructions > 0)
            {
                return ExcavationCommitRefusal.Obstructed;
            }

            return ExcavationCommitRefusal.None;
        }
    }
}
