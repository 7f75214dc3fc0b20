using RenroNor.ConcernedLadders.Domain.Excavation;

namespace RenroNor.ConcernedLadders.Tests.Domain.Excavation
{
    public class DigUndoTests
    {
        private static readonly DigRecord Record = new DigRecord(DigFootprint.FromCorners(0, 0, 1, 1, 2),
            new[] { new DigVertex(0, 0, 10f, 8f), new DigVertex(1, 0, 10f, 8f) });

        // The second press undoes only within 3 s of the first; a late one arms again, and a dig in between disarms.
        [Fact]
        public void TheSecondPressUndoesOnlyWithinThreeSeconds()
        {
            var session = new DigSession(new DigHistory());
            Assert.Equal(DigAction.UndoArmed, session.Secondary(10f));
            Assert.Equal(DigAction.UndoArmed, session.Secondary(13.5f));
            Assert.Equal(DigAction.Undo, session.Secondary(16f));

            session.Secondary(20f);
            session.Primary();
            Assert.Equal(DigAction.UndoArmed, session.Secondary(21f));
        }

        // No hole, unread ground, or ground moved more than 2 cm since the dig: no fill; the first vertex that fails decides.
        [Fact]
        public void FillBackIsRefusedUnlessTheHoleIsAsDug()
        {
            Assert.Equal(UndoRefusal.Nothing, DigUndo.Check(null, (x, z) => 8f));
            Assert.Equal(UndoRefusal.Unloaded, DigUndo.Check(Record, (x, z) => x == 0 ? null : 8f));
            Assert.Equal(UndoRefusal.Unloaded, DigUndo.Check(Record, (x, z) => x == 0 ? 8f : float.NaN));
            Assert.Equal(UndoRefusal.Changed, DigUndo.Check(Record, (x, z) => x == 0 ? 8.05f : float.NaN));
        }

        // A fill that rises past the old ground is overshot at once, even with another vertex still short of it.
        [Fact]
        public void AFillInFlightWaitsUntilEveryVertexIsBackAndStopsOnAnOvershoot()
        {
            Assert.Equal(ExcavationProgress.Pending, DigUndo.Progress(Record, (x, z) => x == 0 ? 10f : 9f));
            Assert.Equal(ExcavationProgress.Overshot, DigUndo.Progress(Record, (x, z) => x == 0 ? 9f : 10.05f));
        }
    }
}
