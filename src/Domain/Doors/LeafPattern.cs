/*
 * Splits a door leaf, given as a box by centre and size, into named box pieces for the look its
 * family calls for. For maps a family's donor name to a look, and Parts sends that look to a
 * layout helper. The Planked, Poles, Strapped and Plated layouts use the shared Boards routine to
 * fill a span with equal boards and even gaps. Each piece's name is the leaf name plus a suffix
 * and an index, and each piece has a role of board, rail or strap.
 */
using System;
using System.Collections.Generic;
using RenroNor.Ladders;

namespace RenroNor.ConcernedLadders.Domain.Doors
{
    // One piece of a carved leaf.
    internal readonly struct LeafPiece
    {
        /// <summary>
        /// Holds one piece as a name, a role, and an axis-aligned box given by its centre and full
        /// size.
        /// </summary>
        internal LeafPiece(string name, LeafPieceRole role, ClimbPoint centre, ClimbPoint size)
        {
            Name = name;
            Role = role;
            Centre = centre;
            Size = size;
        }

        internal string Name { get; }
        internal LeafPieceRole Role { get; }
        internal ClimbPoint Centre { get; }
        internal ClimbPoint Size { get; }
    }

    // Which construction a door leaf is carved into, per family: boards, rails, bars,
    // straps, panels or plates.
    internal static class LeafPattern
    {
        internal const float BoardWidthMax = 0.18f;
        internal const float BoardGap = 0.03f;
        /// <summary>
        /// With the fallback layout in Parts, boards take 55% of the height and rails take the
        /// remaining 45%.
        /// </summary>
        internal const float BoardShare = 0.55f;        // the lower share the boards take
        internal const float RailWidth = 0.12f;
        /// <summary>
        /// This is also used as a fraction elsewhere: 20% of the length for rail thickness, and 20%
        /// of the height for the strap and band rows.
        /// </summary>
        internal const float RailInset = 0.2f;          // the rails sit this far in from each end

        internal static LeafLook For(DoorFamily family)
        {
            // The match is exact and case-sensitive on the donor string, and any unlisted donor
            // gets a single solid piece.
            switch (family.Donor)
            {
                case "wood_door":           return LeafLook.Planked;
                case "wood_gate":           return LeafLook.Gate;
                case "wood_fence_gate":     return LeafLook.Poles;
                case "iron_grate":          return LeafLook.Bars;
                case "darkwood_gate":       return LeafLook.Strapped;
                case "stave_gate":          return LeafLook.Panelled;
                case "piece_hexagonal_door": return LeafLook.Panelled;
                case "ashwood_door":        return LeafLook.Panelled;
                case "flametal_gate":       return LeafLook.Plated;
                default:                    return LeafLook.Solid;
            }
        }

        // The pieces a leaf of this look is carved into.
        internal static IReadOnlyList<LeafPiece> Parts(
            string name, ClimbPoint centre, ClimbPoint size, LeafLook look)
        {
            // Written as negated greater-than tests, this check also rejects NaN sizes, because a
            // comparison with NaN is false.
            if (!(size.X > 0f) || !(size.Y > 0f) || !(size.Z > 0f))
                throw new ArgumentException("A leaf has a positive size.", "size");

            switch (look)
            {
                case LeafLook.Solid:
                    // Solid keeps the leaf whole as one board piece with the leaf's own name.
                    return new[] { new LeafPiece(name, LeafPieceRole.Board, centre, size) };

                case LeafLook.Planked:
                    // Planked boards are at most 0.2 wide with 0.006 gaps over the top 70%, and
                    // they have rails at 20% and 80% of the length.
                    return Boarded(
                        name, centre, size, RailInset, 0.006f, 0.7f,
                        new[] { RailInset, 1f - RailInset }, LeafPieceRole.Rail);

                case LeafLook.Poles:
                    // Poles are narrower boards, at most 0.1 wide with 0.012 gaps over the top
                    // 60%, and they have three rails at 15%, 50% and 85%.
                    return Boarded(name, centre, size, 0.1f, 0.012f, 0.6f,
                                   new[] { 0.15f, 0.5f, 0.85f }, LeafPieceRole.Rail);

                case LeafLook.Bars:
                    return Barred(name, centre, size);

                case LeafLook.Strapped:
                    return Strapped(name, centre, size);

                case LeafLook.Panelled:
                    return Panelled(name, centre, size);

                case LeafLook.Plated:
                    return Plated(name, centre, size);
            }

            // Boards along the upper share, then two rails in the lower band.
            int boardsN = BoardCount(size.X);
            // This is reached by any look without a case above, such as Gate. Boards and gaps fill
            // the width exactly. For example, a width of 1.2 gives ceil(1.23 / 0.21) = 6 boards,
            // each (1.2 - 5 × 0.03) / 6 = 0.175 wide.
            float boardW = (size.X - (boardsN - 1) * BoardGap) / boardsN;
            float boardH = size.Y * BoardShare;
            float railH = size.Y - boardH;
            float top = centre.Y + size.Y / 2f;
            float minX = centre.X - size.X / 2f;

            List<LeafPiece> pieces = new List<LeafPiece>(boardsN + 2);
            for (int i = 0; i < boardsN; i++)
            {
                float bx = minX + boardW / 2f + i * (boardW + BoardGap);
                pieces.Add(new LeafPiece(name + "_board_" + i, LeafPieceRole.Board,
                    new ClimbPoint(bx, top - boardH / 2f, centre.Z),
                    new ClimbPoint(boardW, boardH, size.Z)));
            }

            float railY = top - boardH - railH / 2f;
            // Rail thickness is the smaller of 0.12 and 20% of the length.
            float railT = Math.Min(RailWidth, size.Z * RailInset);
            // Placing the rails 0.3 of the length each side of the centre puts them at 20% and 80%
            // along it.
            float zSpan = size.Z / 2f - size.Z * RailInset;
            pieces.Add(new LeafPiece(name + "_rail_0", LeafPieceRole.Rail,
                new ClimbPoint(centre.X, railY, centre.Z - zSpan),
                new ClimbPoint(size.X, railH, railT)));
            pieces.Add(new LeafPiece(name + "_rail_1", LeafPieceRole.Rail,
                new ClimbPoint(centre.X, railY, centre.Z + zSpan),
                new ClimbPoint(size.X, railH, railT)));

            return pieces;
        }

        // Boards across the top share of the leaf, and rails below them at the given
        // fractions of its length.
        private static IReadOnlyList<LeafPiece> Boarded(
            string name, ClimbPoint centre, ClimbPoint size, float maxWidth, float gap,
            float share, float[] rails, LeafPieceRole railRole)
        {
            List<LeafPiece> pieces = new List<LeafPiece>();
            float top = centre.Y + size.Y / 2f;
            float bot = centre.Y - size.Y / 2f;
            float boardsH = size.Y * share;
            Boards(pieces, name, centre.X - size.X / 2f, centre.X + size.X / 2f,
                   top - boardsH, top, centre.Z, size.Z, maxWidth, gap, LeafPieceRole.Board);

            // Rail thickness here is the smaller of 0.12 and 12% of the length. For a length of 2
            // that gives 0.12.
            float railT = Math.Min(RailWidth, size.Z * RailWidth);
            for (int r = 0; r < rails.Length; r++)
            {
                float railZ = centre.Z - size.Z / 2f + size.Z * rails[r];
                // The clamp keeps a whole rail inside the leaf's ends, even when its fraction is 0
                // or 1.
                railZ = Math.Max(centre.Z - size.Z / 2f + railT / 2f,
                                 Math.Min(centre.Z + size.Z / 2f - railT / 2f, railZ));
                // Each rail fills the band below the boards: it is centred in that band and as
                // tall as it.
                pieces.Add(new LeafPiece(name + "_rail_" + r, railRole,
                    new ClimbPoint(centre.X, (bot + top - boardsH) / 2f, railZ),
                    new ClimbPoint(size.X, size.Y - boardsH, railT)));
            }

            return pieces;
        }

        private static void Boards(
            List<LeafPiece> parts, string name, float minX, float maxX, float minY, float maxY,
            float z, float length, float maxWidth, float gap, LeafPieceRole role)
        {
            float width = maxX - minX;
            // At least two boards are always made. Subtracting 1e-4 stops an exact fit from
            // rounding up to an extra board. For example, a width of 1.0, a maximum of 0.2 and a
            // gap of 0.006 give ceil(1.006 / 0.206) = 5 boards of 0.1952.
            int count = Math.Max(2, (int)Math.Ceiling((width + gap) / (maxWidth + gap) - 1e-4));
            // Count boards plus count - 1 gaps add up to exactly the given width.
            float board = (width - (count - 1) * gap) / count;
            for (int i = 0; i < count; i++)
            {
                float x = minX + board / 2f + i * (board + gap);
                parts.Add(new LeafPiece(name + "_board_" + i, role,
                    new ClimbPoint(x, (minY + maxY) / 2f, z), new ClimbPoint(board, maxY - minY, length)));
            }
        }

        // A frame, a cross member and bars.
        private static IReadOnlyList<LeafPiece> Barred(
            string name, ClimbPoint centre, ClimbPoint size)
        {
            List<LeafPiece> pieces = new List<LeafPiece>();
            float minX = centre.X - size.X / 2f;
            float maxX = centre.X + size.X / 2f;
            float minZ = centre.Z - size.Z / 2f;
            float maxZ = centre.Z + size.Z / 2f;

            // Four edges, plus a cross member.
            pieces.Add(new LeafPiece(name + "_frame_0", LeafPieceRole.Rail,
                new ClimbPoint(minX + BoardGap, centre.Y, centre.Z),
                new ClimbPoint(0.06f, size.Y, size.Z)));
            pieces.Add(new LeafPiece(name + "_frame_1", LeafPieceRole.Rail,
                new ClimbPoint(maxX - BoardGap, centre.Y, centre.Z),
                new ClimbPoint(0.06f, size.Y, size.Z)));
            // End members span size.X - 0.12, which fits them between the two 0.06 side members.
            pieces.Add(new LeafPiece(name + "_frame_2", LeafPieceRole.Rail,
                new ClimbPoint(centre.X, centre.Y, minZ + BoardGap),
                new ClimbPoint(size.X - RailWidth, size.Y, 0.06f)));
            pieces.Add(new LeafPiece(name + "_frame_3", LeafPieceRole.Rail,
                new ClimbPoint(centre.X, centre.Y, maxZ - BoardGap),
                new ClimbPoint(size.X - RailWidth, size.Y, 0.06f)));
            // The cross member sits at the centre, is 60% of the height, and is 0.048 thick along
            // the length.
            pieces.Add(new LeafPiece(name + "_cross", LeafPieceRole.Rail,
                new ClimbPoint(centre.X, centre.Y, centre.Z),
                new ClimbPoint(size.X - RailWidth, size.Y * 0.6f, 0.048f)));

            float span = size.X - RailWidth;
            // Bars divide the inner span into barsN equal gaps, and barsN - 1 bars stand between
            // them. For example, a width of 1.2 gives a span of 1.08, barsN = round(9) = 9, a
            // pitch of 0.12, and 8 bars.
            int barsN = Math.Max(2, (int)Math.Round(span / RailWidth));
            float pitch = span / barsN;
            for (int i = 0; i < barsN - 1; i++)
            {
                // Positions start at the inner face of the left side member, minX + 0.06, and step
                // by the pitch.
                float x = minX + 0.06f + pitch * (i + 1);
                pieces.Add(new LeafPiece(name + "_bar_" + i, LeafPieceRole.Board,
                    new ClimbPoint(x, centre.Y, centre.Z),
                    new ClimbPoint(0.035f, size.Y * 0.5f, size.Z - RailWidth)));
            }
            return pieces;
        }

        // Boards below, and two straps across the top band.
        private static IReadOnlyList<LeafPiece> Strapped(
            string name, ClimbPoint centre, ClimbPoint size)
        {
            List<LeafPiece> pieces = new List<LeafPiece>();
            float top = centre.Y + size.Y / 2f;
            float bot = centre.Y - size.Y / 2f;
            // The top 20% of the height is the strap band. Boards fill the lower 80%, at most 0.2
            // wide with 0.008 gaps.
            float boardsH = size.Y * RailInset;
            Boards(pieces, name, centre.X - size.X / 2f, centre.X + size.X / 2f, bot, top - boardsH,
                   centre.Z, size.Z, RailInset, 0.008f, LeafPieceRole.Board);
            float[] fracs = { 0.22f, 0.78f };
            for (int i = 0; i < fracs.Length; i++)
            {
                float z = centre.Z - size.Z / 2f + size.Z * fracs[i];
                pieces.Add(new LeafPiece(
                    name + "_strap_" + (fracs[i] < 0.5f ? 0 : 1), LeafPieceRole.Strap,
                    new ClimbPoint(centre.X, top - boardsH / 2f, z),
                    new ClimbPoint(size.X * 0.94f, boardsH, Math.Min(0.09f, size.Z * 0.1f))));
            }
            return pieces;
        }

        // A frame of four sides and a central panel.
        private static IReadOnlyList<LeafPiece> Panelled(
            string name, ClimbPoint centre, ClimbPoint size)
        {
            // The frame edge is the smaller of 0.1 and 15% of the smaller of width and length. For
            // example, a width of 1 and a length of 2 give min(0.1, 0.15) = 0.1.
            float edge = Math.Min(0.1f, Math.Min(size.X, size.Z) * 0.15f);
            float minY = centre.Y - size.Y / 2f;
            float panelH = size.Y * 0.6f;
            float minX = centre.X - size.X / 2f;
            float maxX = centre.X + size.X / 2f;
            float minZ = centre.Z - size.Z / 2f;
            float maxZ = centre.Z + size.Z / 2f;
            return new[]
            {
                new LeafPiece(name + "_frame_0", LeafPieceRole.Rail,
                    new ClimbPoint(minX + edge / 2f, centre.Y, centre.Z), new ClimbPoint(edge, size.Y, size.Z)),
                new LeafPiece(name + "_frame_1", LeafPieceRole.Rail,
                    new ClimbPoint(maxX - edge / 2f, centre.Y, centre.Z), new ClimbPoint(edge, size.Y, size.Z)),
                new LeafPiece(name + "_frame_2", LeafPieceRole.Rail,
                    new ClimbPoint(centre.X, centre.Y, minZ + edge / 2f), new ClimbPoint(size.X - 2f * edge, size.Y, edge)),
                new LeafPiece(name + "_frame_3", LeafPieceRole.Rail,
                    new ClimbPoint(centre.X, centre.Y, maxZ - edge / 2f), new ClimbPoint(size.X - 2f * edge, size.Y, edge)),
                new LeafPiece(name + "_panel", LeafPieceRole.Board,
                    new ClimbPoint(centre.X, minY + panelH / 2f, centre.Z),
                    new ClimbPoint(size.X - 2f * edge, panelH, size.Z - 2f * edge)),
            };
        }

        // Wide plates below, and three bands across the top.
        private static IReadOnlyList<LeafPiece> Plated(
            string name, ClimbPoint centre, ClimbPoint size)
        {
            List<LeafPiece> pieces = new List<LeafPiece>();
            float top = centre.Y + size.Y / 2f;
            float bot = centre.Y - size.Y / 2f;
            float boardsH = size.Y * RailInset;
            // A maximum board width of half the leaf width always produces two plates. This is
            // because (X + 0.01) / (X/2 + 0.01) is below 2, and Boards raises any smaller count to
            // 2.
            Boards(pieces, name, centre.X - size.X / 2f, centre.X + size.X / 2f, bot, top - boardsH,
                   centre.Z, size.Z, size.X / 2f, 0.01f, LeafPieceRole.Board);

            float[] bands = { 0.15f, 0.5f, 0.85f };
            for (int i = 0; i < bands.Length; i++)
            {
                float z = centre.Z - size.Z / 2f + size.Z * bands[i];
                pieces.Add(new LeafPiece(name + "_band_" + i, LeafPieceRole.Strap,
                    new ClimbPoint(centre.X, top - boardsH / 2f, z),
                    new ClimbPoint(size.X, boardsH, Math.Min(0.07f, size.Z * 0.08f))));
            }
            return pieces;
        }

        internal static int BoardCount(float width)
        {
            // This uses the same count rule as Boards, with BoardWidthMax and BoardGap. It is used
            // by the fallback layout in Parts.
            return Math.Max(2, (int)Math.Ceiling((width + BoardGap) / (BoardWidthMax + BoardGap) - 1e-4));
        }
    }
}
