/*
 * Checks the order in which DigGate refuses a commit and the wording DigText gives each refusal.
 * BeforeWorldChecks returns the first failing check among its flags, read fault and plan.
 * WorldChecks covers the protection and build-area checks and then the scan result. Every refusal
 * and plan-refusal reason must render as a distinct sentence ending in a full stop.
 */
using System.Linq;
using RenroNor.ConcernedLadders.Domain.Excavation;

namespace RenroNor.ConcernedLadders.Tests.Domain.Excavation
{
    public class DigGateTests
    {
        /// <summary>
        /// A plan over a 2×2 footprint, 2 deep, with the given status, refusal and lowered-vertex
        /// count; the volume is twice the count, and the other positional values stay fixed.
        /// </summary>
        private static DigPlan Plan(ExcavationStatus status, DigRefusal refusal = DigRefusal.None, int lowered = 9) =>
            new DigPlan(DigFootprint.FromCorners(0, 0, 2, 2, 2), status, refusal, 1, 10f, lowered, lowered * 2f, 0, 2f, 2f, 0f, 0, 1, 0, 1);

        // With everything wrong at once, the first check in order is the one the player hears.
        [Fact]
        public void TheFirstFailedCheckIsTheRefusal()
        {
            // Listed in the order the gate tests them, so order[k] is the expected answer when the
            // first k checks pass.
            ExcavationCommitRefusal[] order =
            {
                ExcavationCommitRefusal.Disabled, ExcavationCommitRefusal.Unavailable, ExcavationCommitRefusal.NotRegistered,
                ExcavationCommitRefusal.TerrainOpsDisabled, ExcavationCommitRefusal.Busy, ExcavationCommitRefusal.TerrainUnreadable,
                ExcavationCommitRefusal.PlanRefused,
            };
            DigPlan refused = Plan(ExcavationStatus.Refused, DigRefusal.DigLimit);
            // At step ok, the first ok checks pass and the rest fail; the first three flags fail
            // when false, the next two when true. For ok = 3, three passing flags meet a true
            // fourth flag, giving TerrainOpsDisabled. For ok = 6, everything before the plan
            // passes and the refused plan gives PlanRefused.
            for (int ok = 0; ok < order.Length; ok++)
                Assert.Equal(order[ok], DigGate.BeforeWorldChecks(ok > 0, ok > 1, ok > 2, ok < 4, ok < 5,
                    ok < 6 ? ExcavationReadFault.TilesDisagree : ExcavationReadFault.None, refused));

            // All earlier checks pass here, so only the plan decides the answer.
            ExcavationCommitRefusal Gate(DigPlan plan) => DigGate.BeforeWorldChecks(true, true, true, false, false, ExcavationReadFault.None, plan);
            Assert.Equal(ExcavationCommitRefusal.NothingToDig, Gate(Plan(ExcavationStatus.NothingToDig)));
            // A Ready plan that lowers no vertices is still refused, as out of range.
            Assert.Equal(ExcavationCommitRefusal.TargetOutOfRange, Gate(Plan(ExcavationStatus.Ready, lowered: 0)));

            // Protected wins whenever the first flag is false, whatever follows.
            Assert.Equal(ExcavationCommitRefusal.Protected, DigGate.WorldChecks(false, true, 1, true));
            Assert.Equal(ExcavationCommitRefusal.NoBuildArea, DigGate.WorldChecks(true, true, 1, true));
            // With protection passing and the second flag false, the last flag chooses
            // ScanOverflow when true and Obstructed when false.
            Assert.Equal(ExcavationCommitRefusal.ScanOverflow, DigGate.WorldChecks(true, false, 1, true));
            Assert.Equal(ExcavationCommitRefusal.Obstructed, DigGate.WorldChecks(true, false, 1, false));
        }

        // Every refusal, and every reason a plan is refused, is told in a sentence of its own.
        [Fact]
        public void EachRefusalHasItsOwnSentence()
        {
            // Every non-None refusal is rendered with the same fault, a dig-limit plan and "Troll"
            // as the name; the three other plan-refusal reasons are rendered through PlanRefused
            // with no name.
            var sentences = Enum.GetValues<ExcavationCommitRefusal>().Where(refusal => refusal != ExcavationCommitRefusal.None)
                .Select(refusal => DigText.Refusal(refusal, ExcavationReadFault.UnsupportedLattice, Plan(ExcavationStatus.Refused, DigRefusal.DigLimit), "Troll"))
                .Concat(new[] { DigRefusal.Unloaded, DigRefusal.NotFinite, DigRefusal.UndoLimit }.Select(reason =>
                    DigText.Refusal(ExcavationCommitRefusal.PlanRefused, ExcavationReadFault.None, Plan(ExcavationStatus.Refused, reason), null)))
                .ToList();

            // No duplicates across the list, so two reasons never read the same.
            Assert.Equal(sentences.Count, sentences.Distinct().Count());
            Assert.All(sentences, sentence => Assert.EndsWith(".", sentence));
            // The name passed in must reach one sentence in exactly this form.
            Assert.Contains("Troll is in the way.", sentences);
        }
    }
}
