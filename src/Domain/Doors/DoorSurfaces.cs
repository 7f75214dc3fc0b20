/*
 * Looks up the fixed leaf and frame texture regions for a trapdoor family by its donor name, with
 * a case for each of the nine donors in DoorFamilies.All.
 */
using System;

namespace RenroNor.ConcernedLadders.Domain.Doors
{
    /// <summary>
    /// Pinned leaf and frame texture regions per donor; <see cref="For"/> throws for a donor it has no data for.
    /// </summary>
    internal static class DoorSurfaces
    {
        internal static DoorSurface For(DoorFamily family)
        {
            switch (family.Donor)
            {
                // Both wood donors tile leaf and frame alike, so texture scale follows size in
                // metres.
                case "wood_door":
                case "wood_gate":
                    return new DoorSurface(UvRegion.Tiling, UvRegion.Tiling);
                // Leaf and frame share one rectangle.
                case "wood_fence_gate":
                    return new DoorSurface(
                        UvRegion.Rect(0.0672f, 0.1824f, 0.4651f, 0.8068f),
                        UvRegion.Rect(0.0672f, 0.1824f, 0.4651f, 0.8068f));
                // The leaf uses a narrow rectangle while the frame tiles.
                case "iron_grate":
                    return new DoorSurface(UvRegion.Rect(0.4522f, 0.3633f, 0.4860f, 0.7784f), UvRegion.Tiling);
                case "darkwood_gate":
                    return new DoorSurface(
                        UvRegion.Rect(0.2000f, 0.0895f, 0.3960f, 0.6200f),
                        UvRegion.Rect(0.7880f, 0.0780f, 0.8867f, 0.7490f));
                case "stave_gate":
                    return new DoorSurface(
                        UvRegion.Rect(0.2845f, 0.6207f, 0.5415f, 0.9746f),
                        UvRegion.Rect(0.0178f, 0.0101f, 0.2359f, 0.8017f));
                case "piece_hexagonal_door":
                    return new DoorSurface(
                        UvRegion.Rect(0.3079f, 0.0892f, 0.8403f, 0.6274f),
                        UvRegion.Rect(0.9033f, 0.0250f, 0.9824f, 0.9526f));
                case "ashwood_door":
                    return new DoorSurface(
                        UvRegion.Rect(0.0103f, 0.4158f, 0.3950f, 0.9897f),
                        UvRegion.Rect(0.4448f, 0.2500f, 0.9248f, 0.9414f));
                case "flametal_gate":
                    return new DoorSurface(
                        UvRegion.Rect(0.0300f, 0.0382f, 0.1815f, 0.8328f),
                        UvRegion.Rect(0.7525f, 0.0445f, 0.7938f, 0.8121f));
                // Reached only for a family whose donor has no case above, such as a family built
                // outside DoorFamilies.All; a null family fails earlier, on family.Donor.
                default:
                    throw new ArgumentException("No pinned texture regions for donor " + family.Donor, "family");
            }
        }
    }
}
