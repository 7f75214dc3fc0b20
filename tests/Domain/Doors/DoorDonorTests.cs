/*
 * Checks that TrapdoorBlueprint.DonorMismatches accepts a donor whose facts are built to match a
 * pinned door family. A null donor must give a single not-found message naming the prefab. Each of
 * seven one-fact changes to a matching donor must give exactly one mismatch, so no single change
 * is reported twice.
 */
using System.Collections.Generic;
using System.Linq;
using RenroNor.ConcernedLadders.Domain.Doors;

namespace RenroNor.ConcernedLadders.Tests.Domain.Doors
{
    public class DoorDonorTests
    {
        /// <summary>What a donor that matches the pinned family reports, its station and items under Jotunn's mock prefix.</summary>
        private static DonorFacts Matching(DoorFamily family) => new DonorFacts
        {
            HasPiece = true, HasWearNTear = true, HasDoor = true, HasNetView = true, HasRootAnimator = true, HasLeaf = true,
            Station = TrapdoorBlueprint.MockPrefix + family.Station,
            Requirements = family.Costs.Select(cost => new ObservedRequirement(TrapdoorBlueprint.MockPrefix + cost.Item, cost.Amount, true)).ToArray(),
            Health = family.Health, Material = (int)family.Material, Burnable = family.Burnable, DoorName = family.DonorToken,
            ChecksGuardStone = true, OpenEffect = family.OpenEffect, CloseEffect = family.CloseEffect,
        };

        // A donor that differs in any one pinned fact is refused for that fact; a missing donor is refused outright.
        [Fact]
        public void ADonorThatDiffersIsRefused()
        {
            // The family is looked up by its donor prefab name, which also appears in the
            // not-found message below.
            DoorFamily family = DoorFamilies.ByDonor("darkwood_gate");
            Assert.Empty(TrapdoorBlueprint.DonorMismatches(family, Matching(family)));
            Assert.Equal(new[] { "donor prefab darkwood_gate not found" }, TrapdoorBlueprint.DonorMismatches(family, null));

            // These change, in turn: the door flag, the first requirement's amount, the recover
            // flag of the first requirement only, and the cost list cut to two entries. Then
            // health set to NaN, a key item that Matching leaves unset, and a different close
            // effect. The cut only changes anything if the family has more than two costs.
            var drifts = new List<Action<DonorFacts>>
            {
                facts => facts.HasDoor = false,
                facts => facts.Requirements = facts.Requirements.Select((r, i) => new ObservedRequirement(r.Item, r.Amount + (i == 0 ? 1 : 0), r.Recover)).ToArray(),
                facts => facts.Requirements = facts.Requirements.Select((r, i) => new ObservedRequirement(r.Item, r.Amount, i > 0)).ToArray(),
                facts => facts.Requirements = facts.Requirements.Take(2).ToArray(),
                facts => facts.Health = float.NaN,
                facts => facts.HasKeyItem = true,
                facts => facts.CloseEffect = "sfx_door_close",
            };
            foreach (var drift in drifts)
            {
                // A fresh matching copy for each change, so changes never pile up.
                DonorFacts facts = Matching(family);
                drift(facts);
                // One message per change: a requirement change must not also be counted as a
                // different fact.
                Assert.Single(TrapdoorBlueprint.DonorMismatches(family, facts));
            }
        }
    }
}
