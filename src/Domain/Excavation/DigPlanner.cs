/*
 * Turns sampled heights around a footprint into a DigPlan, and later uses that plan to list the
 * vertices to lower, predict a vertex's planned height and judge how far the terrain has reached
 * it. Plan measures the ring first, then the floor, and refuses on the first problem in a fixed
 * order. Lowered and PlannedHeight repeat Plan's per-vertex threshold, so they agree with its
 * counts only while the samples are unchanged.
 */
namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    using System;
    using System.Collections.Generic;

    // The datum is the highest ground on the ring around the rectangle; the floor sits
    // the footprint's depth below it.
    internal static class DigPlanner
    {
        internal static DigPlan Plan(DigSamples samples, DigFootprint footprint, float? waterLevel)
        {
            if (samples == null)
            {
                throw new ArgumentNullException("samples");
            }

            // The samples must describe exactly this footprint's vertices plus a one-vertex ring;
            // any other origin or size is rejected rather than read.
            if (samples.OriginX != footprint.MinX - 1 || samples.OriginZ != footprint.MinZ - 1
                || samples.SideX != footprint.VerticesX + 2
                || samples.SideZ != footprint.VerticesZ + 2)
            {
                throw new ArgumentException("Samples for another rectangle.", "samples");
            }

            ExcavationPlanner.TileRange(
                footprint.MinX, footprint.MaxX, out int firstTileX, out int tileCountX);
            ExcavationPlanner.TileRange(
                footprint.MinZ, footprint.MaxZ, out int firstTileZ, out int tileCountZ);

            int unloaded = 0;
            int notFinite = 0;
            float datum = float.NegativeInfinity;
            float ringMin = float.PositiveInfinity;
            // One pass over the footprint and its ring. Any unloaded or non-finite vertex anywhere
            // counts toward a refusal, and only ring vertices feed datum, the highest ring height,
            // and ringMin.
            for (int z = footprint.MinZ - 1; z <= footprint.MaxZ + 1; z++)
            {
                for (int x = footprint.MinX - 1; x <= footprint.MaxX + 1; x++)
                {
                    if (!samples.IsLoaded(x, z))
                    {
                        unloaded++;
                        continue;
                    }

                    float height = samples.Height(x, z);
                    if (!LadderRules.Finite(height) || !LadderRules.Finite(samples.LimitBase(x, z)))
                    {
                        notFinite++;
                        continue;
                    }

                    if (!footprint.ContainsFloor(x, z))
                    {
                        if (height > datum)
                        {
                            datum = height;
                        }

                        if (height < ringMin)
                        {
                            ringMin = height;
                        }
                    }
                }
            }

            // Unloaded samples are reported before non-finite ones, and these two refusals carry
            // no datum, so Datum stays NaN.
            if (unloaded > 0)
            {
                return Refused(footprint, DigRefusal.Unloaded, unloaded,
                    firstTileX, tileCountX, firstTileZ, tileCountZ);
            }

            if (notFinite > 0)
            {
                return Refused(footprint, DigRefusal.NotFinite, notFinite,
                    firstTileX, tileCountX, firstTileZ, tileCountZ);
            }

            // Past the refusals every ring vertex is loaded and finite, and even a 1 by 1
            // footprint has 12 ring vertices, so the datum is finite here.
            var bottom = datum - footprint.Depth;

            int lowered = 0;
            int alreadyLower = 0;
            int atDepthLimit = 0;
            int aboveUndoLimit = 0;
            float maxLowering = 0f;
            float volume = 0f;
            for (int z = footprint.MinZ; z <= footprint.MaxZ; z++)
            {
                for (int x = footprint.MinX; x <= footprint.MaxX; x++)
                {
                    float height = samples.Height(x, z);
                    // Vertices more than the tolerance below the floor are counted as already
                    // lower and left alone, those within the tolerance need no change, and only
                    // the rest are lowered.
                    if (height < bottom - ExcavationPlanner.LevelTolerance)
                    {
                        alreadyLower++;
                        continue;
                    }

                    if (height <= bottom + ExcavationPlanner.LevelTolerance)
                    {
                        continue;
                    }

                    // A vertex whose floor would lie deeper below its limit base than
                    // MaximumDigBelowBase, less the margin, is counted; one such vertex refuses
                    // the whole dig.
                    if (bottom < samples.LimitBase(x, z) - ExcavationPlanner.MaximumDigBelowBase + ExcavationPlanner.DigLimitMargin)
                    {
                        atDepthLimit++;
                    }

                    if (height - bottom > 7.99f)
                    {
                        aboveUndoLimit++;
                    }

                    lowered++;
                    // For example a vertex at 9.5 over a bottom of 8 adds 1.5 to the volume and
                    // raises maxLowering to at least 1.5.
                    float amount = height - bottom;
                    if (amount > maxLowering)
                    {
                        maxLowering = amount;
                    }

                    volume += amount;
                }
            }

            // The depth limit is checked before the undo limit, and both refusals keep the datum,
            // which DigPreviewShape.Build needs to draw anything.
            if (atDepthLimit > 0)
            {
                return Refused(footprint, DigRefusal.DigLimit, atDepthLimit,
                    firstTileX, tileCountX, firstTileZ, tileCountZ, datum);
            }

            if (aboveUndoLimit > 0)
            {
                return Refused(footprint, DigRefusal.UndoLimit, aboveUndoLimit,
                    firstTileX, tileCountX, firstTileZ, tileCountZ, datum);
            }

            // Height of the lowest ring vertex above the floor; ring heights from 9 to 10 over a
            // bottom of 8 give 1.
            float minWall = ringMin - bottom;

            // A water level below the floor gives a negative depth, which does not flood.
            float waterDepth = waterLevel.HasValue && LadderRules.Finite(waterLevel.Value)
                ? waterLevel.Value - bottom : 0f;
            return new DigPlan(footprint, lowered == 0 ? ExcavationStatus.NothingToDig : ExcavationStatus.Ready,
                DigRefusal.None, 0, datum, lowered, volume, alreadyLower, maxLowering,
                minWall, waterDepth, firstTileX, tileCountX, firstTileZ, tileCountZ);
        }

        // Only the vertices actually lowered.
        internal static IReadOnlyList<DigVertex> Lowered(in DigPlan plan, DigSamples samples)
        {
            // Non-Ready plans yield an empty list; each entry keeps the sampled height as Before
            // and the plan's Bottom as After.
            if (plan.Status != ExcavationStatus.Ready)
            {
                return Array.Empty<DigVertex>();
            }

            var footprint = plan.Footprint;
            // Sized by the count Plan made with the same above-tolerance test, so with unchanged
            // samples the list does not grow.
            var vertices = new List<DigVertex>(plan.LoweredVertices);
            for (int z = footprint.MinZ; z <= footprint.MaxZ; z++)
            {
                for (int x = footprint.MinX; x <= footprint.MaxX; x++)
                {
                    var height = samples.Height(x, z);
                    if (height > plan.Bottom + ExcavationPlanner.LevelTolerance)
                    {
                        vertices.Add(new DigVertex(x, z, height, plan.Bottom));
                    }
                }
            }

            return vertices;
        }

        /// <summary>
        /// Reads each record vertex through the callback and compares it with its After height. A
        /// missing or non-finite read returns Unreadable and a vertex below After by more than the
        /// tolerance returns Overshot, both at once; otherwise any vertex still above gives Pending
        /// and none gives Complete, as does an empty record.
        /// </summary>
        internal static ExcavationProgress Progress(DigRecord record, Func<int, int, float?> read)
        {
            if (record == null)
            {
                throw new ArgumentNullException("record");
            }

            if (read == null)
            {
                throw new ArgumentNullException("read");
            }

            bool anyAbove = false;
            foreach (var vertex in record.Vertices)
            {
                var height = read(vertex.X, vertex.Z);
                if (!height.HasValue || !LadderRules.Finite(height.Value))
                {
                    return ExcavationProgress.Unreadable;
                }

                if (height.Value < vertex.After - ExcavationPlanner.LevelTolerance)
                {
                    return ExcavationProgress.Overshot;
                }

                if (height.Value > vertex.After + ExcavationPlanner.LevelTolerance)
                {
                    anyAbove = true;
                }
            }

            return anyAbove ? ExcavationProgress.Pending : ExcavationProgress.Complete;
        }

        /// <summary>
        /// Bottom for a vertex the plan lowers, otherwise its sampled height, which is also
        /// returned for non-Ready plans and points off the floor; samples.Height throws for points
        /// outside the sampled rectangle.
        /// </summary>
        internal static float PlannedHeight(in DigPlan plan, DigSamples samples, int x, int z)
        {
            float actual = samples.Height(x, z);
            if (plan.Status != ExcavationStatus.Ready || !plan.Footprint.ContainsFloor(x, z))
            {
                return actual;
            }

            return actual > plan.Bottom + ExcavationPlanner.LevelTolerance ? plan.Bottom : actual;
        }

        /// <summary>
        /// No lowering, NaN wall height and zero water depth, keeping the tile range and the datum
        /// when one is given.
        /// </summary>
        private static DigPlan Refused(DigFootprint footprint, DigRefusal refusal,
            int vertices, int firstTileX, int tileCountX, int firstTileZ, int tileCountZ,
            float datum = float.NaN)
        {
            return new DigPlan(footprint, ExcavationStatus.Refused, refusal, vertices, datum,
                0, 0f, 0, 0f, float.NaN, 0f, firstTileX, tileCountX, firstTileZ, tileCountZ);
        }
    }
}
