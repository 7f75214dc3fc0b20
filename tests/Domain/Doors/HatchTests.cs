using RenroNor.ConcernedLadders.Domain.Doors;

namespace RenroNor.ConcernedLadders.Tests.Domain.Doors
{
    public class HatchTests
    {
        /// <summary>Occupancy read off the pose's angle.</summary>
        private readonly struct Probe : IHatchOccupancy
        {
            private readonly Func<float, bool> _occupied;
            internal Probe(Func<float, bool> occupied) { _occupied = occupied; }
            public bool Occupied(float angleDegrees) => _occupied(angleDegrees);
        }

        // Half open, a 0.5 s swing takes three sub-steps a frame; the second would reach 54 degrees, into something standing above 50.
        [Fact]
        public void ASwingStopsAtTheLastFreePoseAndWaitsThere()
        {
            var probe = new Probe(angle => angle > 50f);

            float stopped = HatchMotion.Step(0.5f, true, 0.05f, 0.5f, probe);

            Assert.Equal(0.5333f, stopped, 4);
            Assert.Equal(stopped, HatchMotion.Step(stopped, true, 0.05f, 0.5f, probe));
        }

        // Loaded open with the open pose taken, a lid settles shut; with both ends taken, at the free pose nearest open.
        [Fact]
        public void ALoadedLidSettlesWhereNothingStands()
        {
            Assert.Equal(0f, HatchMotion.Settle(true, new Probe(angle => angle > 81f)));
            float between = HatchMotion.Settle(true, new Probe(angle => angle > 81f || angle < 10f));
            Assert.Equal(80f, HatchMotion.Angle(between), 2);
        }

        // A leg crosses only inside the 1.6 m opening widened by the body, and not when it just stands on the frame's top.
        [Fact]
        public void ALegCrossesOnlyThroughTheOpening()
        {
            Assert.True(HatchLadder.Crosses(0f, 0f, 0.3f, -1f, 1f));
            Assert.False(HatchLadder.Crosses(1.15f, 0f, 0.3f, -1f, 1f));
            Assert.False(HatchLadder.Crosses(0f, 0f, 0.3f, 0.08f, 2f));
            Assert.True(HatchLadder.Crosses(float.NaN, 0f, 0.3f, -1f, 1f));
        }

        [Fact]
        public void TheLidCarriesOnlyWhenShutAndTheFrameAlways()
        {
            Assert.False(HatchLadder.IsLandingSurface(HatchPart.Lid, false));
            Assert.True(HatchLadder.IsLandingSurface(HatchPart.Lid, true));
            Assert.True(HatchLadder.IsLandingSurface(HatchPart.Frame, false));
            Assert.False(HatchLadder.IsLandingSurface((HatchPart)9, true));
        }
    }
}
