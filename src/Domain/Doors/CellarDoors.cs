using System.Collections.Generic;
using System.Linq;

namespace RenroNor.ConcernedLadders.Domain.Doors
{
    /// <summary>
    /// The sloped cellar door built from one door family. It takes the donor, station, swing and
    /// cost of that family, so only its own names are kept here.
    /// </summary>
    internal sealed class CellarDoorFamily
    {
        internal CellarDoorFamily(DoorFamily door) { Door = door; }

        internal DoorFamily Door { get; }
        internal IReadOnlyList<DoorCost> Costs => Door.Costs;

        /// <summary>
        /// The prefab and the token are save-game identities. Changing them makes the game delete
        /// placed cellar doors.
        /// </summary>
        internal string Prefab => "tcc_cellardoor_" + Door.Family;
        internal string Token => "cl_cellardoor_" + Door.Family;

        /// <summary>
        /// The trapdoor's English name with "Cellar Door" for "Trapdoor", so "Wood Trapdoor" gives
        /// "Wood Cellar Door".
        /// </summary>
        internal string English => Door.EnglishTrapdoor.Replace("Trapdoor", "Cellar Door");
    }

    internal static class CellarDoors
    {
        private const string DescriptionToken = "cl_cellardoor_description";
        private const string CellarClosedToken = "cl_msg_cellarclosed";

        /// <summary>One cellar door per door family, in the order of DoorFamilies.All.</summary>
        internal static readonly IReadOnlyList<CellarDoorFamily> All =
            DoorFamilies.All.Select(door => new CellarDoorFamily(door)).ToArray();

        internal static Dictionary<string, string> English()
        {
            var english = new Dictionary<string, string>(System.StringComparer.Ordinal)
            {
                [DescriptionToken] =
                    "A 2 m sloped cellar door with two hinged leaves. Both open and close together like its door.",
                [CellarClosedToken] = "The cellar door is not open. Open it from the ladder, or climb down.",
            };
            foreach (var cellar in All)
            {
                english[cellar.Token] = cellar.English;
            }

            return english;
        }
    }
}
