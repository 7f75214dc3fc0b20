/*
 * Holds the dig preview's line geometry in fixed arrays: seven lines of up to four world-space
 * points each, indexed by the constants below. Build fills them from a plan and BuildFootprint
 * draws only the outline at a given ground height; both clear first. A caller reads Count, X, Y
 * and Z per line and closes the lines for which Loop is true. ToneFor picks the DigTone for a
 * commit refusal.
 */
namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    using System;

    // Top and bottom are closed rectangles, the walls are four vertical edges, and the
    // water line is drawn only when the pit floods.  Every line sits 0.05 m above its height.
    internal sealed class DigPreviewShape
    {
        /// <summary>
        /// Line slots: top rectangle, floor rectangle, four walls from FirstWall to FirstWall + 3,
        /// and the water rectangle.
        /// </summary>
        internal const int Top = 0;
        internal const int Floor = 1;
        internal const int FirstWall = 2;
        internal const int Water = 6;
        internal const int LineCount = 7;
        internal const int MaximumPoints = 4;

        private readonly float[,] _x = new float[LineCount, MaximumPoints];
        private readonly float[,] _y = new float[LineCount, MaximumPoints];
        private readonly float[,] _z = new float[LineCount, MaximumPoints];
        private readonly int[] _count = new int[LineCount];

        internal int Count(int line)
        {
            return this._count[line];
        }

        internal float X(int line, int point)
        {
            return this._x[line, point];
        }

        internal float Y(int line, int point)
        {
            return this._y[line, point];
        }

        internal float Z(int line, int point)
        {
            return this._z[line, point];
        }

        internal bool Loop(int line)
        {
            return line == Top || line == Floor || line == Water;
        }

        /// <summary>
        /// Only the counts are reset; old coordinates stay in the arrays but Count reports each
        /// line as empty.
        /// </summary>
        internal void Clear()
        {
            Array.Clear(this._count, 0, this._count.Length);
        }

        internal void Build(in DigPlan plan, float? waterLevel)
        {
            this.Clear();
            var footprint = plan.Footprint;
            const float offset = ExcavationPreviewRules.LineLift;
            // A plan refused for unloaded or non-finite samples carries a NaN datum, so nothing is
            // drawn for it.
            if (!LadderRules.Finite(plan.Datum))
            {
                return;
            }

            var top = plan.Datum + offset;
            var bottom = plan.Bottom + offset;
            const float spacing = ExcavationGeometry.VertexSpacing;
            // Vertex indices become world coordinates by multiplying with the vertex spacing.
            float minX = footprint.MinX * spacing;
            float minZ = footprint.MinZ * spacing;
            float maxX = footprint.MaxX * spacing;
            float maxZ = footprint.MaxZ * spacing;

            this.Rectangle(Top, minX, minZ, maxX, maxZ, top);
            this.Rectangle(Floor, minX, minZ, maxX, maxZ, bottom);

            // Corners 0 to 3 are (min,min), (max,min), (max,max), (min,max), the same order
            // Rectangle uses, and each wall runs from the top height down to the floor.
            for (int index = 0; index < 4; index++)
            {
                bool atMaxX = index == 1 || index == 2;
                bool atMaxZ = index >= 2;
                float x = (atMaxX ? footprint.MaxX : footprint.MinX) * spacing;
                float z = (atMaxZ ? footprint.MaxZ : footprint.MinZ) * spacing;
                this.Segment(FirstWall + index, x, top, z, x, bottom, z);
            }

            // Both the plan's Floods flag and a finite water level are needed, because the line is
            // drawn at the given level rather than from the plan.
            if (plan.Floods && waterLevel.HasValue && LadderRules.Finite(waterLevel.Value))
            {
                this.Rectangle(Water, minX, minZ, maxX, maxZ, waterLevel.Value + offset);
            }
        }

        internal void BuildFootprint(DigFootprint footprint, float groundY)
        {
            this.Clear();
            if (!LadderRules.Finite(groundY))
            {
                return;
            }

            const float spacing = ExcavationGeometry.VertexSpacing;
            this.Rectangle(Floor, footprint.MinX * spacing, footprint.MinZ * spacing,
                footprint.MaxX * spacing, footprint.MaxZ * spacing, groundY + ExcavationPreviewRules.LineLift);
        }

        internal static DigTone ToneFor(ExcavationCommitRefusal refusal)
        {
            // None maps to Ready, NothingToDig to Idle and every other refusal to Refused.
            if (refusal == ExcavationCommitRefusal.None)
            {
                return DigTone.Ready;
            }

            if (refusal == ExcavationCommitRefusal.NothingToDig)
            {
                return DigTone.Idle;
            }

            return DigTone.Refused;
        }

        private void Rectangle(int line, float minX, float minZ, float maxX, float maxZ, float y)
        {
            this.Set(line, 0, minX, y, minZ);
            this.Set(line, 1, maxX, y, minZ);
            this.Set(line, 2, maxX, y, maxZ);
            this.Set(line, 3, minX, y, maxZ);
            this._count[line] = 4;
        }

        private void Segment(int line, float ax, float ay, float az, float bx, float by,
            float bz)
        {
            this.Set(line, 0, ax, ay, az);
            this.Set(line, 1, bx, by, bz);
            this._count[line] = 2;
        }

        private void Set(int line, int point, float x, float y, float z)
        {
            this._x[line, point] = x;
            this._y[line, point] = y;
            this._z[line, point] = z;
        }
    }
}
