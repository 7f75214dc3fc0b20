/*
 * Checks DigSnap placement and DigPlanner on synthetic ground. Ground fills DigSamples over the
 * footprint and a one-vertex ring around it. The tests cover what the default size digs, how a new
 * hole lines up beside an existing one or with the world grid, and that Unloaded outranks
 * NotFinite and DigLimit outranks UndoLimit. They also check a floor already below the bottom.
 */
using System.Collections.Generic;
using RenroNor.ConcernedLadders.Domain.Excavation;

namespace RenroNor.ConcernedLadders.Tests.Domain.Excavation
{
    public class DigPlanTests
    {
        /// <summary>
        /// Samples the footprint and its ring; every vertex not named by <paramref name="height"/> stands at 10.
        /// </summary>
        private static DigSamples Ground(DigFootprint footprint, Func<int, int, float> height, float limitBase = 10f)
        {
            // Begin must precede Set; every vertex of the footprint and ring gets the same limit
            // base.
            DigSamples samples = new DigSamples();
            samples.Begin(footprint);
            // Running from Min − 1 to Max + 1 inclusive covers the ring; for corners 0 and 2 that
            // is x and z from −1 to 3, 25 samples.
            for (int z = footprint.MinZ - 1; z <= footprint.MaxZ + 1; z++)
            {
                for (int x = footprint.MinX - 1; x <= footprint.MaxX + 1; x++)
                {
                    samples.Set(x, z, height(x, z), limitBase);
                }
            }

            return samples;
        }

        [Fact]
        public void ASizeDigsItsSideAndDepthBelowTheRing()
        {
            DigSize size = DigSizes.All[DigSizes.DefaultIndex];
            // With no holes dug yet, (5, 6) lands at MinX 4 and MinZ 6.
            DigFootprint footprint = DigSnap.Place(5, 6, size, new List<DigFootprint>());

            // Flat ground at 10; passing 9 as the last argument is the case that makes the plan
            // report Floods.
            DigPlan plan = DigPlanner.Plan(Ground(footprint, (x, z) => 10f), footprint, 9f);

            Assert.Equal((4, 6, 2, 2, 2), (footprint.MinX, footprint.MinZ, footprint.Width, footprint.Length, footprint.Depth));
            Assert.Equal(ExcavationStatus.Ready, plan.Status);
            // The bottom is the ground height 10 less the depth 2.
            Assert.Equal(8f, plan.Bottom);
            // Nine vertices, a 3×3 grid over the 2×2 footprint, each lowered 2 m, give a volume of
            // 18.
            Assert.Equal(9, plan.LoweredVertices);
            Assert.Equal(18f, plan.LoweredVolume);
            Assert.True(plan.Floods);
        }

        [Fact]
        public void AHoleBesideAFreshOneLinesUpWithItAndAFarOneKeepsTheWorldGrid()
        {
            // A side of 4 and a depth of 2, next to an existing 4×4 hole spanning 3 to 7.
            DigSize size = new DigSize(4, 2);
            List<DigFootprint> dug = new List<DigFootprint> { DigFootprint.FromCorners(3, 3, 7, 7, 2) };

            // Placed beside the hole, the new one starts at its edge x = 7 and shares its z span
            // of 3 to 7.
            DigFootprint beside = DigSnap.Place(8, 4, size, dug);
            // Away from any hole, 30 lands at 28, as 5 landed at 4 and 6 at 6 above: each a
            // multiple of the side.
            DigFootprint far = DigSnap.Place(30, 30, size, dug);

            Assert.Equal((7, 3, 11, 7), (beside.MinX, beside.MinZ, beside.MaxX, beside.MaxZ));
            Assert.Equal((28, 28), (far.MinX, far.MinZ));
        }

        [Fact]
        public void UnreadableGroundRefusesUnloadedBeforeNotFinite()
        {
            DigFootprint footprint = DigFootprint.FromCorners(0, 0, 2, 2, 2);
            // The centre vertex reads NaN, and every other vertex reads 10.
            DigSamples samples = Ground(footprint, (x, z) => x == 1 && z == 1 ? float.NaN : 10f);

            DigPlan notFinite = DigPlanner.Plan(samples, footprint, null);
            // Marking the ring corner unloaded makes the second plan report Unloaded although the
            // NaN remains, so Unloaded is checked first; each count covers only the winning
            // reason's one vertex.
            samples.SetUnloaded(-1, -1);
            DigPlan unloaded = DigPlanner.Plan(samples, footprint, null);

            Assert.Equal((ExcavationStatus.Refused, DigRefusal.NotFinite, 1), (notFinite.Status, notFinite.Refusal, notFinite.RefusalVertices));
            Assert.Equal((ExcavationStatus.Refused, DigRefusal.Unloaded, 1), (unloaded.Status, unloaded.Refusal, unloaded.RefusalVertices));
        }

        [Fact]
        public void TooDeepRefusesTheDigLimitBeforeTheUndoLimit()
        {
            DigFootprint footprint = DigFootprint.FromCorners(0, 0, 2, 2, 2);
            Func<int, int, float> spike = (x, z) => x == 1 && z == 1 ? 20f : 10f;

            // With limit base 10, only the 20 m spike trips the undo limit, and the datum is the
            // surrounding 10. With limit base 20, all nine floor vertices trip the dig limit,
            // which is reported even though the spike is still there.
            DigPlan undoLimit = DigPlanner.Plan(Ground(footprint, spike), footprint, null);
            DigPlan digLimit = DigPlanner.Plan(Ground(footprint, spike, 20f), footprint, null);

            Assert.Equal((DigRefusal.UndoLimit, 1, 10f), (undoLimit.Refusal, undoLimit.RefusalVertices, undoLimit.Datum));
            Assert.Equal((DigRefusal.DigLimit, 9), (digLimit.Refusal, digLimit.RefusalVertices));
        }

        [Fact]
        public void GroundAlreadyBelowTheFloorLeavesNothingToDig()
        {
            DigFootprint footprint = DigFootprint.FromCorners(0, 0, 2, 2, 2);

            // Floor vertices at 7 already sit below the bottom of 8 (10 − 2), so all nine count as
            // already lower and nothing is dug.
            DigPlan plan = DigPlanner.Plan(Ground(footprint, (x, z) => footprint.ContainsFloor(x, z) ? 7f : 10f), footprint, null);

            Assert.Equal((ExcavationStatus.NothingToDig, 9), (plan.Status, plan.AlreadyLower));
        }
    }
}
