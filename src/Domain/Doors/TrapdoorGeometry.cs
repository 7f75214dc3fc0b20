using System;
using System.Collections.Generic;
using RenroNor.Ladders;

namespace RenroNor.ConcernedLadders.Domain.Doors
{
    // One named part of a trapdoor, with its role, centre and size in metres.
    internal readonly struct TrapdoorPart
    {
        /// <summary>
        /// A plain value record. Sizes are full extents, not half extents.
        /// </summary>
        internal TrapdoorPart(string name, TrapdoorPartRole role,
                              ClimbPoint centre, ClimbPoint size)
        {
            Name = name;
            Role = role;
            Centre = centre;
            Size = size;
        }

        internal string Name { get; }
        internal TrapdoorPartRole Role { get; }
        internal ClimbPoint Centre { get; }
        internal ClimbPoint Size { get; }
    }

    // The material names for a trapdoor's lid and frame.
    internal readonly struct TrapdoorMaterials
    {
        /// <summary>
        /// Only holds the three names. Nothing here checks them.
        /// </summary>
        internal TrapdoorMaterials(string lid, string frame, string frameWorn)
        {
            Lid = lid;
            Frame = frame;
            FrameWorn = frameWorn;
        }

        internal string Lid { get; }
        internal string Frame { get; }
        internal string FrameWorn { get; }
    }

    // One item of a donor's build cost, and whether it is recovered on removal.
    internal readonly struct ObservedRequirement
    {
        /// <summary>
        /// Amount is stored as given.
        /// </summary>
        internal ObservedRequirement(string item, int amount, bool recover)
        {
            Item = item;
            Amount = amount;
            Recover = recover;
        }

        internal string Item { get; }
        internal int Amount { get; }
        internal bool Recover { get; }
    }

    // What was read from a donor door: which components it has and its settings.
    internal sealed class DonorFacts
    {
        /// <summary>
        /// Mutable, so a reader fills it in one fact at a time.
        /// </summary>
        internal bool HasPiece { get; set; }
        internal bool HasWearNTear { get; set; }
        internal bool HasDoor { get; set; }
        internal bool HasNetView { get; set; }
        internal bool HasRootAnimator { get; set; }
        internal bool HasLeaf { get; set; }
        internal string Station { get; set; }
        internal float Health { get; set; }
        internal int Material { get; set; }
        internal bool Burnable { get; set; }
        internal string DoorName { get; set; }
        internal bool HasKeyItem { get; set; }
        internal bool CanNotBeClosed { get; set; }
        internal bool ChecksGuardStone { get; set; }
        internal bool HasOpenEnable { get; set; }
        internal string OpenEffect { get; set; }
        internal string CloseEffect { get; set; }
        /// <summary>
        /// Starts as an empty array, so a reader gets no items rather than null until a list is
        /// set.
        /// </summary>
        internal IReadOnlyList<ObservedRequirement> Requirements { get; set; }
            = Array.Empty<ObservedRequirement>();
    }
}
