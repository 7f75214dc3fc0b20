/*
 * Builds the short player-facing strings for digging: size names and descriptions, the hover
 * prompt, refusal and read-fault messages, undo results, flight outcomes, and a long numeric plan
 * summary. Several methods build on others: Refusal falls back on Plan and ReadFault, Outcome
 * reuses Dug and Undo, and obstruction messages go through InTheWay, which clips the blocker's
 * name. All numbers go through the invariant culture, so decimals print with a dot in every
 * locale.
 */
using System.Globalization;

namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    internal static class DigText
    {
        /// <summary>
        /// Only WithClearing checks against this length; the other messages are returned whatever
        /// their length.
        /// </summary>
        internal const int MaximumLength = 64;

        internal static string SizeName(DigSize size)
        {
            return "Hole " + size.Name;
        }

        internal static string SizeDescription(DigSize size)
        {
            // Only listed Side and Depth pairs get a tailored sentence; any other pair, for
            // example side 3 and depth 1, falls to the generic line built from size.Name.
            switch (size.Side)
            {
                case 1 when size.Depth == 1:
                    return "A one-metre pit: a step down, a post hole or a sump.";
                case 2 when size.Depth == 1:
                    return "A shallow 2 m square: a sunken floor or a landing.";
                case 2 when size.Depth == 2:
                    return "A 2 m cube you can stand in: a cellar or a stairwell.";
                case 4 when size.Depth == 1:
                    return "A wide, shallow 4 m square: takes a floor down a metre.";
                case 4 when size.Depth == 2:
                    return "A 4 m room you can stand in: a basement.";
                case 4 when size.Depth == 4:
                    return "A tall 4 m room: a basement two floors deep.";
                default:
                    return "A " + size.Name + " m hole with straight earth sides.";
            }
        }

        internal static string Prompt(DigSize size)
        {
            return size.Name + " m: click to dig, scroll for size.";
        }

        /// <summary>
        /// Returns null when there is nothing to warn about, that is a plan that is neither refused
        /// nor empty and stays dry; callers must supply their own fallback.
        /// </summary>
        internal static string Plan(in DigPlan plan)
        {
            if (plan.Status == ExcavationStatus.NothingToDig)
            {
                return "Already dug this deep here.";
            }

            if (plan.Status == ExcavationStatus.Refused)
            {
                switch (plan.Refusal)
                {
                    case DigRefusal.Unloaded: return "Too far away: move closer.";
                    case DigRefusal.NotFinite: return "The ground here cannot be read.";
                    // The 8 m in this sentence is a literal and does not follow
                    // ExcavationPlanner.MaximumDigBelowBase.
                    case DigRefusal.DigLimit: return "Too deep: the game stops 8 m below natural ground.";
                    case DigRefusal.UndoLimit: return "Too much at one spot: dig shallower here.";
                    default: return "Cannot dig here.";
                }
            }

            if (!plan.Floods)
            {
                return null;
            }

            // A flooding plan is reported with its volume first, for example "4x4x2 m: below
            // water, it will flood.".
            return Volume(plan.Footprint) + " m: below water, it will flood.";
        }

        /// <summary>
        /// Returns an empty string, not null, for None; fault is read only for TerrainUnreadable,
        /// plan only for PlanRefused and blocker only for Obstructed.
        /// </summary>
        internal static string Refusal(ExcavationCommitRefusal refusal, ExcavationReadFault fault, in DigPlan plan, string blocker)
        {
            switch (refusal)
            {
                case ExcavationCommitRefusal.None: return string.Empty;
                case ExcavationCommitRefusal.Disabled: return "Digging is switched off.";
                case ExcavationCommitRefusal.Unavailable: return "Digging is unavailable this session.";
                case ExcavationCommitRefusal.NotRegistered: return "Digging is not ready yet.";
                case ExcavationCommitRefusal.TerrainOpsDisabled: return "The game has terrain editing switched off.";
                case ExcavationCommitRefusal.Busy: return "Still digging.";
                case ExcavationCommitRefusal.TerrainUnreadable: return ReadFault(fault);
                // Plan can return null for a plan that is not refused and does not flood, so a
                // generic sentence stands in.
                case ExcavationCommitRefusal.PlanRefused: return Plan(in plan) ?? "Cannot dig here.";
                case ExcavationCommitRefusal.NothingToDig: return "Already dug this deep here.";
                case ExcavationCommitRefusal.Protected: return "A ward protects this ground.";
                case ExcavationCommitRefusal.NoBuildArea: return "You cannot dig here.";
                case ExcavationCommitRefusal.Obstructed: return InTheWay(blocker);
                case ExcavationCommitRefusal.ScanOverflow: return "Too much is in the way.";
                case ExcavationCommitRefusal.SpawnRefused: return "The game refused the dig here.";
                case ExcavationCommitRefusal.NoShovel: return "Hold the shovel to dig.";
                case ExcavationCommitRefusal.NotReady: return "Not now: finish what you are doing.";
                case ExcavationCommitRefusal.ShovelWorn: return "The shovel needs repair.";
                case ExcavationCommitRefusal.NotEnoughStamina: return "Too tired: rest first.";
                case ExcavationCommitRefusal.OnLadder: return "Not from a ladder.";
                case ExcavationCommitRefusal.NotAimed: return "Aim at the ground.";
                case ExcavationCommitRefusal.NoPreview: return "Hold the outline still, then dig.";
                case ExcavationCommitRefusal.PreviewChanged: return "The ground changed: check the outline.";
                default: return "Cannot dig here.";
            }
        }

        internal static string ReadFault(ExcavationReadFault fault)
        {
            switch (fault)
            {
                case ExcavationReadFault.Rebuilding: return "The ground is still settling.";
                // A rebuild in progress and tiles that disagree both show the same settling
                // message, since the player can only wait in either case.
                case ExcavationReadFault.TilesDisagree: return "The ground is still settling.";
                case ExcavationReadFault.UnsupportedLattice: return "This ground cannot be dug.";
                case ExcavationReadFault.LegacyTerrainModifier: return "An old terrain edit here blocks digging.";
                default: return "The ground here cannot be read.";
            }
        }

        internal static string Aim(ExcavationAim aim, string blocker)
        {
            switch (aim)
            {
                case ExcavationAim.Blocked: return InTheWay(blocker);
                case ExcavationAim.TooFar: return "Too far: move closer.";
                default: return "Aim at the ground.";
            }
        }

        /// <summary>
        /// The clearing count is added only when the longer line still fits MaximumLength;
        /// otherwise the original line comes back unchanged. For example, a 60-character line plus
        /// " Clears 3." (10 characters) would be 70, so the plain line is returned.
        /// </summary>
        internal static string WithClearing(string line, int cleared)
        {
            if (cleared <= 0)
            {
                return line;
            }

            // A zero or negative count never reaches here, so a dig with nothing cleared keeps its
            // original line.
            string widened = line + " Clears " + N(cleared) + ".";
            return widened.Length <= MaximumLength ? widened : line;
        }

        internal static string Dug(DigFootprint footprint)
        {
            return "Dug " + Volume(footprint) + " m.";
        }

        internal static string UndoArmed
        {
            get { return "Press again to fill the last hole back in."; }
        }

        internal static string Undo(UndoRefusal refusal)
        {
            switch (refusal)
            {
                case UndoRefusal.None: return "Filled the last hole back in.";
                case UndoRefusal.Nothing: return "Nothing to fill back in.";
                case UndoRefusal.Unloaded: return "Too far away to fill it in: move closer.";
                case UndoRefusal.Changed: return "Cannot fill it in: the ground changed since.";
                case UndoRefusal.PieceInside: return "Cannot fill it in: something is in the hole.";
                case UndoRefusal.Busy: return "Still digging.";
                default: return "Cannot fill it in.";
            }
        }

        internal static string Outcome(ExcavationOutcome outcome, DigFlightKind kind, DigFootprint footprint)
        {
            switch (outcome)
            {
                // A completed flight reports a dig as its size and any other kind as a finished
                // fill-in, reusing the success text of Undo.
                case ExcavationOutcome.Complete: return kind == DigFlightKind.Dig ? Dug(footprint) : Undo(UndoRefusal.None);
                case ExcavationOutcome.Overshot: return "The ground moved more than planned: see the log.";
                case ExcavationOutcome.Unreadable: return "Could not check the result: see the log.";
                case ExcavationOutcome.TimedOut: return "The change did not arrive in time: see the log.";
                // Any other outcome yields an empty string rather than null.
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Builds the diagnostic line in stages. A refused plan stops after the refusal and its
        /// count of points. A NothingToDig plan stops before costs. Otherwise the stamina and
        /// durability costs come from DigCost applied to LoweredVolume, and a flood note is added
        /// last.
        /// </summary>
        internal static string Detail(in DigPlan plan)
        {
            DigFootprint footprint = plan.Footprint;
            // The prefix reads, for example, "4x4x2 m at (10, 20)-(14, 24)", taking the corners
            // straight from the footprint bounds.
            string line = Volume(footprint) + " m at (" + N(footprint.MinX) + ", " + N(footprint.MinZ) + ")-(" + N(footprint.MaxX) + ", " + N(footprint.MaxZ) + ")";

            if (plan.Status == ExcavationStatus.Refused)
            {
                return line + ": refused, " + plan.Refusal.ToString() + " at " + N(plan.RefusalVertices) + " point(s). " + (Plan(in plan) ?? string.Empty);
            }

            string text = line + ": floor at " + F(plan.Bottom) + " m (ground " + F(plan.Datum) + " m); lowers " + N(plan.LoweredVertices) + " point(s), " + F(plan.LoweredVolume) + " m3, leaves " + N(plan.AlreadyLower) + " already lower; walls " + F(plan.MinWallHeight) + " to " + F(footprint.Depth) + " m.";

            if (plan.Status == ExcavationStatus.NothingToDig)
            {
                return text + " Nothing to dig.";
            }

            text = text + " Costs " + F(DigCost.Stamina(plan.LoweredVolume)) + " stamina and " + F(DigCost.Durability(plan.LoweredVolume)) + " durability.";

            if (!plan.Floods)
            {
                return text;
            }

            return text + " The floor is " + F(plan.WaterDepth) + " m below the water and will flood.";
        }

        /// <summary>
        /// One decimal place, invariant culture: 12f prints as "12.0" and 0.04f as "0.0".
        /// </summary>
        private static string F(float value)
        {
            return value.ToString("0.0", CultureInfo.InvariantCulture);
        }

        private static string InTheWay(string blocker)
        {
            // A null or empty blocker becomes "Something", so the sentence always has a subject.
            return Clip(string.IsNullOrEmpty(blocker) ? "Something" : blocker) + " is in the way.";
        }

        private static string Size(DigFootprint footprint)
        {
            return N(footprint.Width) + "x" + N(footprint.Length);
        }

        private static string Volume(DigFootprint footprint)
        {
            return Size(footprint) + "x" + N(footprint.Depth);
        }

        private static string N(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static string Clip(string name)
        {
            // Names longer than 32 characters are cut to 31 plus an ellipsis, so the result is at
            // most 32 characters; a 40-character name comes back as its first 31 and "…".
            return name.Length > 32 ? name.Substring(0, 31) + "…" : name;
        }
    }
}
