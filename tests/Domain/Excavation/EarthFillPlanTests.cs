using System.Collections.Generic;
using System.Linq;
using RenroNor.ConcernedLadders.Domain.Excavation;

namespace RenroNor.ConcernedLadders.Tests.Domain.Excavation
{
    public class EarthFillPlanTests
    {
        /// <summary>A 2 m hole over vertices 2 to 4; its border is the ring of cells 1 to 4.</summary>
        private static readonly DigFootprint Hole = DigFootprint.FromCorners(2, 2, 4, 4, 2);

        /// <summary>Ground rising 0.1 a metre in x, a 55 m mound where the hole goes, and vertex (1, 1) unread.</summary>
        private static float? Ground(int x, int z) =>
            x == 1 && z == 1 ? null : x >= 2 && x <= 4 && z >= 2 && z <= 4 ? 55f : 50f + 0.1f * x;

        // Each free border cell rises from the floor to the highest of its corners off the floor; unread, taken
        // or too shallow (under 0.25 m) cells get no block.
        [Fact]
        public void BorderBlocksTopsMeetTheGroundBesideTheHole()
        {
            var blocks = new List<FillBlock>();
            EarthFill.Plan(Hole, 48f, Ground, new HashSet<FillCell> { new FillCell(1, 2) }, blocks);

            var tops = blocks.ToDictionary(block => (block.Cell.X, block.Cell.Z), block => block.Top);
            Assert.Equal(10, tops.Count);
            Assert.DoesNotContain((1, 1), tops.Keys);
            Assert.DoesNotContain((1, 2), tops.Keys);
            Assert.All(blocks, block => Assert.Equal(48f, block.Bottom));
            Assert.Equal(50.3f, tops[(2, 1)], 4);
            Assert.Equal(50.1f, tops[(1, 3)], 4);

            EarthFill.Plan(Hole, 50.3f, Ground, new HashSet<FillCell>(), blocks);
            Assert.Empty(blocks);
        }

        // Earth inside the new hole goes, and so does a neighbour's that would hang above the new floor.
        [Fact]
        public void BlocksInTheHoleOrAboveItsFloorAreTakenOut()
        {
            Assert.True(EarthFill.TakesOut(Hole, 48f, new FillBlock(new FillCell(2, 2), 48f, 50f)));
            Assert.False(EarthFill.TakesOut(Hole, 48f, new FillBlock(new FillCell(1, 2), 48f, 50f)));
            Assert.True(EarthFill.TakesOut(Hole, 48f, new FillBlock(new FillCell(1, 2), 49f, 50f)));
        }
    }
}
