/*
 * Decides whether a recorded dig can still be filled in, and tracks a fill-in as it lands. Check
 * and Progress read current heights through a callback that returns null for ground that cannot be
 * read. RaiseOperations works out how many raise steps a vertex needs to climb back to its height
 * before the dig.
 */
using System;

namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    internal static class DigUndo
    {
        internal const float RaiseStep = 8f;

        internal static UndoRefusal Check(DigRecord record, Func<int, int, float?> read)
        {
            if (record == null)
            {
                return UndoRefusal.Nothing;
            }

            if (read == null)
            {
                throw new ArgumentNullException("read");
            }

            // The first failing vertex decides the result, and for each vertex an unreadable
            // height is reported as Unloaded before its height is compared with After.
            foreach (DigVertex vertex in record.Vertices)
            {
                float? height = read(vertex.X, vertex.Z);

                if (!height.HasValue || !LadderRules.Finite(height.Value))
                {
                    return UndoRefusal.Unloaded;
                }

                if (Math.Abs(height.Value - vertex.After) > ExcavationPlanner.LevelTolerance)
                {
                    return UndoRefusal.Changed;
                }
            }

            return UndoRefusal.None;
        }

        internal static int RaiseOperations(DigVertex vertex)
        {
            float dug = vertex.Before - vertex.After;

            // Each operation raises at most RaiseStep (8 m). The tiny subtraction keeps an exact
            // multiple from rounding up to an extra step: dug 8 gives ceil(0.9999) = 1, and dug
            // 8.5 gives 2.
            return dug <= 0f ? 0 : (int)Math.Ceiling(dug / RaiseStep - 0.0001);
        }

        /// <summary>
        /// Unlike Check, this dereferences record and read without a null check, so callers must
        /// pass both.
        /// </summary>
        internal static ExcavationProgress Progress(DigRecord record, Func<int, int, float?> read)
        {
            bool pending = false;

            foreach (DigVertex vertex in record.Vertices)
            {
                float? height = read(vertex.X, vertex.Z);

                if (!height.HasValue || !LadderRules.Finite(height.Value))
                {
                    return ExcavationProgress.Unreadable;
                }

                // A vertex above its Before height by more than LevelTolerance stops the scan as
                // Overshot. One still below that height marks the fill as pending. Complete needs
                // every vertex within tolerance of Before.
                if (height.Value > vertex.Before + ExcavationPlanner.LevelTolerance)
                {
                    return ExcavationProgress.Overshot;
                }

                if (height.Value < vertex.Before - ExcavationPlanner.LevelTolerance)
                {
                    pending = true;
                }
            }

            return pending ? ExcavationProgress.Pending : ExcavationProgress.Complete;
        }
    }
}
