/*
 * Tracks at most one dig that has been sent and whose terrain change is being watched. TryStart
 * arms it with a record and a start time, Narrow may swap the record for a subset of its vertices,
 * and each Observe call turns a read fault and a progress reading into an outcome, ending the
 * flight on anything but Waiting. Abandon ends it without an outcome.
 */
namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    using System;

    internal sealed class DigInFlight
    {
        /// <summary>
        /// A flight still Waiting more than this many seconds after StartedAt becomes TimedOut.
        /// </summary>
        internal const float TimeoutSeconds = 10f;

        internal bool IsActive { get; private set; }
        internal DigFlightKind Kind { get; private set; }
        internal DigRecord Record { get; private set; }
        internal float StartedAt { get; private set; }

        internal bool TryStart(DigFlightKind kind, DigRecord record, float now)
        {
            // A second start is refused while one is active, so a flight must end through Observe
            // or Abandon first.
            if (this.IsActive || record == null || !LadderRules.Finite(now))
            {
                return false;
            }

            this.Kind = kind;
            this.Record = record;
            this.StartedAt = now;
            this.IsActive = true;
            return true;
        }

        internal bool Narrow(DigRecord placed)
        {
            // The replacement may not hold more vertices than the current record, and each of its
            // vertices must equal one in it on position and on both heights, compared exactly;
            // otherwise the record is left unchanged.
            if (!this.IsActive || this.Record == null || placed == null
                || placed.Vertices.Count > this.Record.Vertices.Count)
            {
                return false;
            }

            foreach (DigVertex vertex in placed.Vertices)
            {
                bool found = false;
                foreach (DigVertex expected in this.Record.Vertices)
                {
                    if (expected.X == vertex.X && expected.Z == vertex.Z
                        && expected.Before == vertex.Before && expected.After == vertex.After)
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    return false;
                }
            }

            this.Record = placed;
            return true;
        }

        /// <summary>
        /// Throws when nothing is in flight, so callers must check IsActive first.
        /// </summary>
        internal ExcavationOutcome Observe(ExcavationReadFault fault, ExcavationProgress progress,
            float now)
        {
            if (!this.IsActive)
            {
                throw new InvalidOperationException("Nothing in flight.");
            }

            ExcavationOutcome outcome;
            // Rebuilding and TilesDisagree keep the flight waiting; any other fault ends it as
            // Unreadable.
            if (fault == ExcavationReadFault.Rebuilding)
            {
                outcome = ExcavationOutcome.Waiting;
            }
            else if (fault == ExcavationReadFault.TilesDisagree)
            {
                outcome = ExcavationOutcome.Waiting;
            }
            else if (fault != ExcavationReadFault.None)
            {
                outcome = ExcavationOutcome.Unreadable;
            }
            else
            {
                switch (progress)
                {
                    case ExcavationProgress.Complete:
                        outcome = ExcavationOutcome.Complete;
                        break;
                    case ExcavationProgress.Overshot:
                        outcome = ExcavationOutcome.Overshot;
                        break;
                    case ExcavationProgress.Pending:
                        outcome = ExcavationOutcome.Waiting;
                        break;
                    default:
                        outcome = ExcavationOutcome.Unreadable;
                        break;
                }
            }

            if (outcome == ExcavationOutcome.Waiting)
            {
                // For example a flight started at 100 and still pending at 110.5 times out; a
                // non-finite clock also times out instead of waiting forever.
                if (!LadderRules.Finite(now) || now - this.StartedAt > TimeoutSeconds)
                {
                    outcome = ExcavationOutcome.TimedOut;
                }
            }

            // Every outcome except Waiting ends the flight; Record stays readable afterwards.
            if (outcome != ExcavationOutcome.Waiting)
            {
                this.IsActive = false;
            }

            return outcome;
        }

        internal bool Abandon()
        {
            if (!this.IsActive)
            {
                return false;
            }

            this.IsActive = false;
            return true;
        }
    }
}
