/*
 * Describes a trapdoor built from an existing door: the names, centres and sizes of its lid, frame
 * and hinge-strap parts, its English strings, the material names for each donor, and checks of
 * observed donor data against a pinned DoorFamily record. The part lists are built once in static
 * initializers from HatchGeometry, while the hinge and lid properties build a fresh value on every
 * read. DonorMismatches runs its component, station, cost, health, material and effect checks in
 * order, and folds in RequirementMismatches, which strips the mock prefix through PrefabName
 * before comparing item names. Both checks return readable messages and return an empty list when
 * everything matches.
 */
using System;
using RenroNor.Ladders;

namespace RenroNor.ConcernedLadders.Domain.Doors
{
    internal static class TrapdoorBlueprint
    {
        internal const string LeafChild = "door";
        internal const string NewRoot = "new";
        internal const string WornRoot = "worn";
        internal const string Hinge = "lid_hinge";
        /// <summary>
        /// PrefabName removes this prefix before comparing, so a mocked object matches the name of
        /// its real prefab.
        /// </summary>
        internal const string MockPrefix = "JVLmock_";

        /// <summary>
        /// Strap sizes use the same units as ClimbPoint, and StrapX mirrors the two straps about x
        /// 0, at -0.5 and +0.5.
        /// </summary>
        internal const float StrapThickness = 0.012f;
        internal const float StrapWidth = 0.08f;
        internal const float StrapLength = 0.36f;
        internal const float StrapX = 0.5f;

        internal const string DescriptionToken = "cl_trapdoor_description";
        internal const string HatchClosedToken = "cl_msg_hatchclosed";

        /// <summary>
        /// A new point is built on every read, with x at 0 and y and z taken from HatchGeometry.
        /// </summary>
        internal static ClimbPoint HingePosition =>
            new ClimbPoint(0f, HatchGeometry.HingeY, HatchGeometry.HingeZ);

        /// <summary>
        /// The collider and the visual get the same centre and size through Lid and differ only in
        /// name and role, and each read makes a new part.
        /// </summary>
        internal static TrapdoorPart LidCollider => Lid("lid_collider", TrapdoorPartRole.LidCollider);

        internal static TrapdoorPart LidVisual => Lid("lid", TrapdoorPartRole.LidVisual);

        /// <summary>
        /// This array must stay declared above FrameVisuals and FrameColliders. Static fields
        /// initialize in textual order and BuildFrame reads this array while those lists are built,
        /// so moving it below them would leave it null.
        /// </summary>
        private static readonly string[] FrameNames =
        {
            "frame_front", "frame_rear", "frame_left", "frame_right",
        };

        internal static readonly System.Collections.Generic.IReadOnlyList<string> Usage =
            new string[] { "Building", "Doors" };

        internal static readonly System.Collections.Generic.IReadOnlyList<TrapdoorPart> FrameVisuals =
            BuildFrame(TrapdoorPartRole.FrameVisual);

        internal static readonly System.Collections.Generic.IReadOnlyList<TrapdoorPart> FrameColliders =
            BuildFrame(TrapdoorPartRole.FrameCollider);

        internal static readonly System.Collections.Generic.IReadOnlyList<TrapdoorPart> HingeStraps =
            new[] { Strap("hinge_strap_left", -StrapX), Strap("hinge_strap_right", StrapX) };

        internal static System.Collections.Generic.Dictionary<string, string> English()
        {
            // The ordinal comparer makes token lookup case-sensitive.
            var english = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal)
            {
                [DescriptionToken] =
                    "A 2 m floor hatch with a hinged lid, flush with a wood floor. Opens and closes like its door.",
                [HatchClosedToken] = "The trapdoor is not open. Open it from the ladder, or climb down.",
            };
            foreach (var family in DoorFamilies.All)
            {
                // The indexer is used instead of Add, so a family token equal to a fixed token or
                // to an earlier family's token overwrites it instead of throwing, and the last
                // family in DoorFamilies.All wins.
                english[family.TrapdoorToken] = family.EnglishTrapdoor;
            }

            return english;
        }

        internal static TrapdoorMaterials MaterialsFor(DoorFamily family)
        {
            // Donor names match case-sensitively, and an unlisted donor throws instead of falling
            // back to a default. The iron grate, hexagonal door and flametal gate pass null as the
            // third material name.
            switch (family.Donor)
            {
                case "wood_door":
                    return new TrapdoorMaterials("door_wood", "woodwall", "woodwall_worn");
                case "wood_gate":
                    return new TrapdoorMaterials("door_wood", "woodwall", "woodwall_worn");
                case "wood_fence_gate":
                    return new TrapdoorMaterials("fence_gate_mat", "fence_gate_mat", "fence_gate_worn_mat");
                case "iron_grate":
                    return new TrapdoorMaterials("fi_village_metal", "metalwall", null);
                case "darkwood_gate":
                    return new TrapdoorMaterials(
                        "DarkWoodGate_door", "DarkWoodGate_mat", "DarkWoodGate_worn");
                case "stave_gate":
                    return new TrapdoorMaterials("TimberGate_mat", "TimberGate_mat", "TimberGate_worn_mat");
                case "piece_hexagonal_door":
                    return new TrapdoorMaterials("Hexagonal_mat", "Hexagonal_mat", null);
                case "ashwood_door":
                    return new TrapdoorMaterials("ashwood_door_mat", "ashwood_door_mat", "ashwood_door_worn_mat");
                case "flametal_gate":
                    return new TrapdoorMaterials(
                        "flametalgate_mat", "flametalgate_mat", null);
                default:
                    throw new ArgumentException("No pinned materials for donor " + family.Donor, nameof(family));
            }
        }

        internal static string PrefabName(string objectName)
        {
            // For example, "JVLmock_X" becomes "X", while null and names without the exact,
            // case-sensitive prefix come back unchanged.
            if (
                objectName != null
                && objectName.StartsWith(MockPrefix, StringComparison.Ordinal))
            {
                return objectName.Substring(MockPrefix.Length);
            }

            return objectName;
        }

        internal static System.Collections.Generic.IReadOnlyList<string> RequirementMismatches(
            DoorFamily family, System.Collections.Generic.IReadOnlyList<ObservedRequirement> observed)
        {
            return RequirementMismatches(family.Costs, observed);
        }

        internal static System.Collections.Generic.IReadOnlyList<string> RequirementMismatches(
            System.Collections.Generic.IReadOnlyList<DoorCost> costs,
            System.Collections.Generic.IReadOnlyList<ObservedRequirement> observed)
        {
            var mismatches = new System.Collections.Generic.List<string>();
            // A null list gives one message and stops, because neither the count nor the entries
            // can be read.
            if (observed == null)
            {
                mismatches.Add("requirements unreadable");
                return mismatches;
            }

            // A count difference is reported once, and entries past the end of the shorter list
            // get no per-entry messages.
            if (observed.Count != costs.Count)
            {
                mismatches.Add(
                    "requirement count " + observed.Count + ", pinned " + costs.Count);
            }

            // For example, 3 observed against 2 pinned gives the count message, then checks
            // indexes 0 and 1 and skips index 2.
            int count = Math.Min(observed.Count, costs.Count);
            for (int index = 0; index < count; index++)
            {
                ObservedRequirement seen = observed[index];
                DoorCost pinned = costs[index];
                string seenItem = PrefabName(seen.Item);
                if (!string.Equals(seenItem, pinned.Item, StringComparison.Ordinal))
                {
                    mismatches.Add(
                        "requirement " + index + " item " + (seenItem ?? "<none>")
                        + ", pinned " + pinned.Item);
                }

                if (seen.Amount != pinned.Amount)
                {
                    mismatches.Add(
                        "requirement " + index + " amount " + seen.Amount + ", pinned " + pinned.Amount);
                }

                // Every compared entry must also be refunded on deconstruction, whether or not its
                // item and amount matched.
                if (!seen.Recover)
                {
                    mismatches.Add("requirement " + index + " not recovered on deconstruction");
                }
            }

            return mismatches;
        }

        /// <summary>
        /// Proves every field of the donor the clone copies, against the pinned
        /// record.
        /// </summary>
        internal static System.Collections.Generic.IReadOnlyList<string> DonorMismatches(
            DoorFamily family, DonorFacts facts)
        {
            var mismatches = new System.Collections.Generic.List<string>();
            // A missing donor yields a single message, and no other field is checked.
            if (facts == null)
            {
                mismatches.Add("donor prefab " + family.Donor + " not found");
                return mismatches;
            }

            // Each missing component adds its own message, so every gap shows in one pass instead
            // of stopping at the first.
            if (!facts.HasPiece)
            {
                mismatches.Add("no Piece");
            }

            if (!facts.HasWearNTear)
            {
                mismatches.Add("no WearNTear");
            }

            if (!facts.HasDoor)
            {
                mismatches.Add("no Door");
            }

            if (!facts.HasNetView)
            {
                mismatches.Add("no ZNetView");
            }

            if (!facts.HasRootAnimator)
            {
                mismatches.Add("no Animator on the root");
            }

            if (!facts.HasLeaf)
            {
                mismatches.Add("no '" + LeafChild + "' child");
            }

            // The station is compared after stripping the mock prefix, but the message shows the
            // raw observed value.
            if (!string.Equals(PrefabName(facts.Station), family.Station, StringComparison.Ordinal))
            {
                mismatches.Add(
                    "station " + (facts.Station ?? "<none>") + ", pinned " + family.Station);
            }

            // Cost messages are merged between the station and health messages, so message order
            // follows check order.
            mismatches.AddRange(RequirementMismatches(family, facts.Requirements));

            // Health may differ by up to 0.001, so 100.0005 against a pinned 100 passes. The
            // negated <= also reports a NaN health as a mismatch, since NaN fails every
            // comparison.
            if (!(Math.Abs(facts.Health - family.Health) <= 0.001f))
            {
                mismatches.Add(
                    "health " + facts.Health + ", pinned " + family.Health);
            }

            // The pinned material is an enum, cast to int to match the observed integer.
            if (facts.Material != (int)family.Material)
            {
                mismatches.Add("material " + facts.Material + ", pinned " + (int)family.Material);
            }

            if (facts.Burnable != family.Burnable)
            {
                mismatches.Add("burnable " + facts.Burnable + ", pinned " + family.Burnable);
            }

            // The door name is compared raw, without PrefabName.
            if (!string.Equals(facts.DoorName, family.DonorToken, StringComparison.Ordinal))
            {
                mismatches.Add(
                    "door name " + (facts.DoorName ?? "<none>") + ", pinned " + family.DonorToken);
            }

            // This and the next three checks require a door with no key that can close, respects
            // guard stones and enables nothing when open.
            if (facts.HasKeyItem)
            {
                mismatches.Add("door needs a key");
            }

            if (facts.CanNotBeClosed)
            {
                mismatches.Add("door cannot be closed");
            }

            if (!facts.ChecksGuardStone)
            {
                mismatches.Add("door ignores guard stones");
            }

            if (facts.HasOpenEnable)
            {
                mismatches.Add("door enables an object when open");
            }

            // Effect names must match exactly, and a null on both sides counts as equal.
            if (!string.Equals(facts.OpenEffect, family.OpenEffect, StringComparison.Ordinal))
            {
                mismatches.Add(
                    "open effect " + (facts.OpenEffect ?? "<none>") + ", pinned " + family.OpenEffect);
            }

            if (!string.Equals(facts.CloseEffect, family.CloseEffect, StringComparison.Ordinal))
            {
                mismatches.Add(
                    "close effect " + (facts.CloseEffect ?? "<none>") + ", pinned " + family.CloseEffect);
            }

            return mismatches;
        }

        private static System.Collections.Generic.IReadOnlyList<TrapdoorPart> BuildFrame(TrapdoorPartRole role)
        {
            // HatchGeometry.Frame must hold no more boxes than FrameNames has names (four),
            // because the same index picks both, so names pair with boxes by position.
            var parts = new TrapdoorPart[HatchGeometry.Frame.Count];
            for (int index = 0; index < parts.Length; index++)
            {
                HatchBox box = HatchGeometry.Frame[index];
                parts[index] = new TrapdoorPart(FrameNames[index], role, box.Centre, box.Size);
            }

            return parts;
        }

        /// <summary>
        /// Depth 1.58 is twice 0.79 and the centre is at z -0.79, so the lid spans z 0 to -1.58.
        /// Its thickness is the lid's (0.08), so with centre y -0.04 it spans y -0.08 to 0.
        /// </summary>
        private static TrapdoorPart Lid(string name, TrapdoorPartRole role)
        {
            return new TrapdoorPart(
                name,
                role,
                new ClimbPoint(0f, -0.04f, -0.79f),
                new ClimbPoint(
                    HatchGeometry.LidLength,
                    HatchGeometry.LidThickness,
                    HatchGeometry.LidLength));
        }

        private static TrapdoorPart Strap(string name, float x)
        {
            // A centre y of 0.006 with thickness 0.012 spans y 0 to 0.012, resting on the lid's
            // top face. A centre z of -0.18 with length 0.36 spans z 0 to -0.36. At x 0.5 with
            // width 0.08 the strap spans x 0.46 to 0.54.
            return new TrapdoorPart(
                name,
                TrapdoorPartRole.HingeStrap,
                new ClimbPoint(x, 0.006f, -0.18f),
                new ClimbPoint(StrapWidth, StrapThickness, StrapLength));
        }


    }
}
