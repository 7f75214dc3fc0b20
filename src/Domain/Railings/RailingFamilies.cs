using System;
using System.Collections.Generic;
using RenroNor.ConcernedLadders.Domain.Families;

namespace RenroNor.ConcernedLadders.Domain.Railings
{
    /// <summary>
    /// The railing pieces, and the sentences the client reads. Every build family comes in every shape: a short
    /// rail, a level rail, a stair, a steep one, and the post where rails meet.
    /// </summary>
    internal static class RailingFamilies
    {
        internal const string DescriptionToken = "cl_railing_description";

        internal static readonly RailingAngle[] Shapes = { RailingAngle.Short, RailingAngle.Level, RailingAngle.Stair, RailingAngle.Steep, RailingAngle.Newel };

        /// <summary>
        /// Shapes must stay declared above All. Static initialisers run in text order, and Build
        /// reads Shapes.
        /// </summary>
        internal static readonly IReadOnlyList<RailingPiece> All = Build();

        internal static Dictionary<string, string> English()
        {
            Dictionary<string, string> english = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                [DescriptionToken] = "A railing. Snaps to a stair's side edge, a floor's edge or another railing.",
            };
            // The indexer overwrites rather than throws, so a token that repeats another keeps the
            // later text.
            foreach (RailingPiece piece in All) english[piece.Token] = piece.English;
            return english;
        }

        private static IReadOnlyList<RailingPiece> Build()
        {
            List<RailingPiece> pieces = new List<RailingPiece>();
            foreach (BuildFamilyInfo information in BuildFamilies.All)
            {
                // Pieces are family-major: eight families by five shapes gives forty, with each
                // family's shapes together in Shapes order.
                foreach (RailingAngle shape in Shapes) pieces.Add(new RailingPiece(information.Family, shape));
            }
            return pieces;
        }
    }
}
