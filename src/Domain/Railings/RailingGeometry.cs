using System;
using System.Collections.Generic;
using RenroNor.ConcernedLadders.Domain.Doors;
using RenroNor.ConcernedLadders.Domain.Families;
using RenroNor.Ladders;

namespace RenroNor.ConcernedLadders.Domain.Railings
{
    /// <summary>
    /// Where the rail runs, in railing-local metres, engine-free. Local z runs along the plan and y is up. A
    /// short rail runs one metre, every other straight rail two; a stair rises one metre over its run and a
    /// steep one two.
    /// </summary>
    internal static class RailingGeometry
    {
        /// <summary>Metres from a flight's foot to its head along the plan.</summary>
        internal const float Run = 2f;

        /// <summary>Metres from a short rail's foot to its head along the plan.</summary>
        internal const float ShortRun = 1f;

        /// <summary>
        /// Heights are metres up from the rail's centre line at that point, so they climb with the
        /// slope. Posts measure from their own foot.
        /// </summary>
        internal const float HandrailHeight = 0.95f;
        internal const float BottomRailHeight = 0.10f;
        internal const float PostHeight = 1.05f;
        internal const float NewelHeight = 1.20f;
        /// <summary>
        /// The box's width across the rail, in x.
        /// </summary>
        internal const float ColliderThickness = 0.12f;

        /// <summary>
        /// Zero for a newel, a lone post. Slope and Degrees must not divide by it.
        /// </summary>
        internal static float RunOf(RailingAngle angle)
        {
            switch (angle)
            {
                case RailingAngle.Newel: return 0f;
                case RailingAngle.Short: return ShortRun;
                default: return Run;
            }
        }

        internal static bool IsStraight(RailingAngle angle)
        {
            return angle == RailingAngle.Short || angle == RailingAngle.Level || angle == RailingAngle.Stair || angle == RailingAngle.Steep;
        }

        /// <summary>
        /// A value outside the enum throws. Newel's zero rise, with its zero run, keeps Length at
        /// zero for a post.
        /// </summary>
        internal static float Rise(RailingAngle angle)
        {
            switch (angle)
            {
                case RailingAngle.Level: return 0f;
                case RailingAngle.Stair: return 1f;
                case RailingAngle.Steep: return 2f;
                case RailingAngle.Short: return 0f;
                case RailingAngle.Newel: return 0f;
                default: throw new ArgumentOutOfRangeException("angle");
            }
        }

        /// <summary>Rise over run: 0 for a level or short rail, 0.5 for a stair, 1 for a steep one, which is exactly 45 degrees.</summary>
        internal static float Slope(RailingAngle angle)
        {
            // The straight test keeps a newel's zero run out of the divisor. Stair: 1 / 2 = 0.5;
            // steep: 2 / 2 = 1.
            return IsStraight(angle) ? Rise(angle) / RunOf(angle) : 0f;
        }

        /// <summary>The angle the rail makes with level, for asserting that it is the angle and not its tangent.</summary>
        internal static float Degrees(RailingAngle angle)
        {
            // Stair: atan2(1, 2) is about 26.57 degrees; steep: atan2(2, 2) is 45.
            return IsStraight(angle) ? (float)(Math.Atan2(Rise(angle), RunOf(angle)) * 180.0 / Math.PI) : 0f;
        }

        /// <summary>The rail's own length. Always sqrt(run*run + rise*rise).</summary>
        internal static float Length(RailingAngle angle)
        {
            // Level 2, short 1, stair sqrt(5) ≈ 2.236, steep sqrt(8) ≈ 2.828, newel 0.
            return (float)Math.Sqrt(RunOf(angle) * RunOf(angle) + Rise(angle) * Rise(angle));
        }

        /// <summary>
        /// Height of the centre line z metres along the plan, not clamped to the run. A stair at z
        /// = 1 gives 0.5; a newel always gives 0.
        /// </summary>
        internal static float BaseAt(RailingAngle angle, float z)
        {
            return Slope(angle) * z;
        }

        /// <summary>A point along the rail's centre line, from the foot (t=0) to the head (t=1).</summary>
        internal static Point3 Base(RailingAngle angle, float t)
        {
            // A newel has no run, so every t lands on its origin.
            if (!IsStraight(angle)) return new Point3(0f, 0f, 0f);
            // x is always zero: every rail lies in the y-z plane, and t scales rise and run
            // together.
            return new Point3(0f, Rise(angle) * t, RunOf(angle) * t);
        }

        /// <summary>A rail's extent along the plan.</summary>
        internal static float PlanLength(RailingAngle angle)
        {
            return RunOf(angle);
        }

        /// <summary>Where a rail's foot joins: its own origin.</summary>
        internal static Point3 BottomSnap
        {
            get { return new Point3(0f, 0f, 0f); }
        }

        /// <summary>Where a rail's head joins the floor above or the next rail.</summary>
        internal static Point3 TopSnap(RailingAngle angle)
        {
            return Base(angle, 1f);
        }

        /// <summary>
        /// Where a railing joins each side of the stair it stands on. A steep flight's sides sit half a metre in;
        /// every other shape's a metre.
        /// </summary>
        internal static (Point3 Left, Point3 Right) StairSideSnaps(RailingAngle angle)
        {
            // The left snap sits at z = +1 at foot height, the right at z = -1 at the flight's
            // rise (1 for a stair, 2 for a steep one). Level, short and newel keep both at height
            // 0.
            switch (angle)
            {
                case RailingAngle.Stair: return (new Point3(1f, 0f, 1f), new Point3(1f, 1f, -1f));
                case RailingAngle.Steep: return (new Point3(0.5f, 0f, 1f), new Point3(0.5f, 2f, -1f));
                default: return (new Point3(1f, 0f, 1f), new Point3(1f, 0f, -1f));
            }
        }

        /// <summary>
        /// The railing's colliders, in railing-local space, each carrying the point along the rail it starts from.
        /// A post is a single upright box; a rail is a box along it, turned and pitched to its run, and kept lower
        /// the steeper it climbs.
        /// </summary>
        internal static IReadOnlyList<RailingCollider> Colliders(RailingAngle angle)
        {
            // The newel box is 0.16 square and NewelHeight tall. It is centred at half its height
            // so its base rests on y = 0, with no yaw or pitch.
            if (angle == RailingAngle.Newel) return new[] { new RailingCollider(new Point3(0f, NewelHeight * 0.5f, 0f), new Point3(0.16f, NewelHeight, 0.16f), 0f, 0f, new Point3(0f, 0f, 0f)) };

            // One segment is one box from foot to head. More segments would split the rail into
            // equal boxes, each with its own Origin.
            const int segments = 1;
            List<RailingCollider> colliders = new List<RailingCollider>(segments);
            for (int segment = 0; segment < segments; segment++)
            {
                Point3 from = Base(angle, segment / (float)segments);
                Point3 to = Base(angle, (segment + 1) / (float)segments);
                Point3 delta = to - from;
                float plan = (float)Math.Sqrt(delta.X * delta.X + delta.Z * delta.Z);
                float length = delta.Length;
                // Zero for every rail here, since x never changes along one.
                float yaw = (float)(Math.Atan2(delta.X, delta.Z) * 180.0 / Math.PI);
                // Negative for a climbing rail: about -26.57 for a stair, -45 for a steep one, 0
                // when level.
                float pitch = -(float)(Math.Atan2(delta.Y, plan) * 180.0 / Math.PI);
                // fit is the cosine of the pitch. Scaling the box's height and centre by it means
                // that, measured straight up, the pitched box stays 0.9 tall with its centre 0.5
                // above the rail line, covering 0.05 to 0.95. Stair: plan 2, length 2.236, fit
                // 0.894, box height 0.805. Steep: fit 0.707, height 0.636.
                float fit = plan / length;
                // The centre is half the length along, so the pitched box reaches from Origin to
                // the segment's head.
                colliders.Add(new RailingCollider(new Point3(0f, 0.5f * fit, length * 0.5f), new Point3(ColliderThickness, 0.9f * fit, length), yaw, pitch, from));
            }
            return colliders;
        }
    }

    /// <summary>One oriented box of a railing's collision, and the point along the rail it starts from.</summary>
    internal readonly struct RailingCollider
    {
        internal RailingCollider(Point3 centre, Point3 size, float yaw, float pitch, Point3 origin)
        {
            Centre = centre;
            Size = size;
            Yaw = yaw;
            Pitch = pitch;
            Origin = origin;
        }

        internal Point3 Centre { get; }
        internal Point3 Size { get; }
        internal float Yaw { get; }
        internal float Pitch { get; }
        internal Point3 Origin { get; }
    }

    /// <summary>A point in a railing's own space.</summary>
    internal readonly struct Point3
    {
        internal Point3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        internal float X { get; }
        internal float Y { get; }
        internal float Z { get; }

        public static Point3 operator +(Point3 a, Point3 b) { return new Point3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Point3 operator -(Point3 a, Point3 b) { return new Point3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Point3 operator *(Point3 a, float s) { return new Point3(a.X * s, a.Y * s, a.Z * s); }

        internal float Length { get { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); } }

        internal Point3 Normalized()
        {
            float length = Length;
            return length > 0f ? new Point3(X / length, Y / length, Z / length) : this;
        }

        internal static Point3 Cross(Point3 a, Point3 b)
        {
            return new Point3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        internal static float Dot(Point3 a, Point3 b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }
    }

    internal readonly struct RailingPart
    {
        internal RailingPart(RailingPartKind kind, Point3 from, Point3 to, float width, float twistDegrees = 0f)
        {
            Kind = kind;
            From = from;
            To = to;
            Width = width;
            TwistDegrees = twistDegrees;
        }

        internal RailingPartKind Kind { get; }
        internal Point3 From { get; }
        internal Point3 To { get; }
        internal float Width { get; }
        internal float TwistDegrees { get; }
    }

    /// <summary>
    /// What a railing is made of in each style: the widths of its posts, handrail and balusters, how far its
    /// balusters twist, and the members that make up each shape.
    /// </summary>
    internal static class RailingDesign
    {
        internal const float BalusterPitch = 0.16f;

        /// <summary>In the detailed style, every this many balusters along a straight rail is a pair of scrolls.</summary>
        internal const int IronScrollEvery = 4;

        /// <summary>The width of a post.</summary>
        internal static float PostWidth(RailingStyle style)
        {
            switch (style)
            {
                case RailingStyle.Decorated: return 0.08f;
                case RailingStyle.Plain: return 0.11f;
                default: return 0.07f;
            }
        }

        internal static float HandrailWidth(RailingStyle style)
        {
            switch (style)
            {
                case RailingStyle.Decorated: return 0.08f;
                case RailingStyle.Plain: return 0.06f;
                default: return 0.06f;
            }
        }

        internal static float BalusterWidth(RailingStyle style)
        {
            switch (style)
            {
                case RailingStyle.Decorated: return 0.030f;
                case RailingStyle.Plain: return 0.045f;
                default: return 0.022f;
            }
        }

        internal static float Twist(RailingStyle style)
        {
            switch (style)
            {
                case RailingStyle.Decorated: return 540f;
                case RailingStyle.Plain: return 0f;
                default: return 1080f;
            }
        }

        /// <summary>
        /// The whole of one railing as members to draw, exclusive of collision: a post at each end, a handrail,
        /// a bottom rail where the style keeps one, and as many balusters between as the pitch allows. A post
        /// alone is a taller, wider newel. The decorated style drops its bottom rail on a slope and puts a
        /// knuckle on every baluster; the detailed one turns every fourth baluster of a straight rail into a
        /// pair of scrolls.
        /// </summary>
        internal static IReadOnlyList<RailingPart> Parts(RailingStyle style, RailingAngle angle)
        {
            List<RailingPart> parts = new List<RailingPart>();
            float post = PostWidth(style);
            float rail = HandrailWidth(style);
            float bar = BalusterWidth(style);
            if (angle == RailingAngle.Newel)
            {
                // A newel is 1.3 post widths across, which for the plain style is 0.143.
                AddPost(parts, style, new Point3(0f, 0f, 0f), RailingGeometry.NewelHeight, post * 1.3f);
                return parts;
            }

            // Posts stand plumb at foot and head whatever the slope; only the members between them
            // follow it.
            AddPost(parts, style, RailingGeometry.Base(angle, 0f), RailingGeometry.PostHeight, post);
            AddPost(parts, style, RailingGeometry.Base(angle, 1f), RailingGeometry.PostHeight, post);

            // The handrail and the balusters run between the posts rather than over them.
            float run = RailingGeometry.PlanLength(angle);
            // Half a post as a fraction of the run. Plain level: 0.055 / 2 = 0.0275, so members
            // run from t = 0.0275 to 0.9725.
            float end = post * 0.5f / run;
            // The handrail's centre, set half its width low so that its top is at HandrailHeight.
            float handTop = RailingGeometry.HandrailHeight - rail * 0.5f;
            // The decorated style keeps its bottom rail only when level or short.
            bool bottom = style != RailingStyle.Decorated || RailingGeometry.Rise(angle) == 0f;
            // One segment gives a single straight handrail and bottom rail from post to post.
            const int segments = 1;
            for (int segment = 0; segment < segments; segment++)
            {
                float from = end + (1f - 2f * end) * segment / segments;
                float to = end + (1f - 2f * end) * (segment + 1) / segments;
                parts.Add(new RailingPart(RailingPartKind.Handrail, Above(angle, from, handTop), Above(angle, to, handTop), rail));
                // The bottom rail is 1.4 baluster widths across.
                if (bottom) parts.Add(new RailingPart(RailingPartKind.BottomRail, Above(angle, from, RailingGeometry.BottomRailHeight), Above(angle, to, RailingGeometry.BottomRailHeight), bar * 1.4f));
            }

            // Clear distance between the posts' faces: the run less one post width. Plain level: 2
            // - 0.11 = 1.89.
            float span = run * (1f - 2f * end);
            // Enough gaps that none exceeds BalusterPitch, less one because the posts close the
            // ends, and at least one baluster. Plain level: ceil(1.89 / 0.16) = 12 gaps, 11
            // balusters. Plain short: 6 gaps, 5 balusters.
            int balusters = Math.Max(1, (int)Math.Ceiling(span / BalusterPitch) - 1);
            // Balusters start at the bottom rail's centre line, or at the rail's base when the
            // style drops it.
            float lowHeight = bottom ? RailingGeometry.BottomRailHeight : 0f;
            // The handrail's underside, where each baluster stops. Plain: 0.95 - 0.06 = 0.89.
            float highHeight = RailingGeometry.HandrailHeight - rail;
            // Actual plan spacing, never more than BalusterPitch: 1.89 / 12 = 0.1575. Only the
            // scrolls read it, to stay inside a gap.
            float pitch = span / (balusters + 1);
            // The decorated knuckle is a ball wider than the baluster, halfway up it.
            float ball = bar * 2.6f;
            for (int index = 1; index <= balusters; index++)
            {
                // index runs 1 to balusters over balusters + 1 equal gaps, so no baluster lands on a post.
                float t = end + (1f - 2f * end) * index / (balusters + 1);
                Point3 low = Above(angle, t, lowHeight);
                Point3 high = Above(angle, t, highHeight);
                // Detailed level has 13 gaps and 12 balusters, so the fourth, eighth and twelfth
                // become scroll pairs.
                if (style == RailingStyle.Detailed && RailingGeometry.IsStraight(angle) && index % IronScrollEvery == 0) AddScrollPair(parts, low, high, pitch, bar);
                else
                {
                    parts.Add(new RailingPart(RailingPartKind.Baluster, low, high, bar, Twist(style)));
                    if (style == RailingStyle.Decorated)
                    {
                        Point3 mid = (low + high) * 0.5f;
                        // From and To are the same point; the mesh reads only From and Width for a
                        // knuckle.
                        parts.Add(new RailingPart(RailingPartKind.Knuckle, mid, mid, ball));
                    }
                }
            }

            return parts;
        }

        /// <summary>A point on the rail's centre line, lifted.</summary>
        private static Point3 Above(RailingAngle angle, float t, float height)
        {
            return RailingGeometry.Base(angle, t) + new Point3(0f, height, 0f);
        }

        /// <summary>
        /// A standing post. The detailed one carries a finial above its head; every other style a wider cap.
        /// </summary>
        private static void AddPost(List<RailingPart> parts, RailingStyle style, Point3 foot, float height, float width)
        {
            Point3 head = foot + new Point3(0f, height, 0f);
            parts.Add(new RailingPart(RailingPartKind.Post, foot, head, width));

            // The detailed finial is centred 0.9 post widths above the head and is 1.4 widths
            // across. The cap is 0.35 widths tall and 1.35 across.
            if (style == RailingStyle.Detailed)
            {
                Point3 tip = head + new Point3(0f, width * 0.9f, 0f);
                parts.Add(new RailingPart(RailingPartKind.Finial, tip, tip, width * 1.4f));
            }
            else parts.Add(new RailingPart(RailingPartKind.PostCap, head, head + new Point3(0f, width * 0.35f, 0f), width * 1.35f));
        }

        /// <summary>
        /// A straight baluster with four scrolls around its middle, mirrored up and down and from side to side.
        /// Each scroll is ten short strips along a narrowing spiral, slightly thinner than the baluster.
        /// </summary>
        private static void AddScrollPair(List<RailingPart> parts, Point3 low, Point3 high, float pitch, float bar)
        {
            // A pair's central baluster has no twist, so the scrolls meet a straight bar.
            parts.Add(new RailingPart(RailingPartKind.Baluster, low, high, bar));
            Point3 centre = (low + high) * 0.5f;
            float span = (high - low).Length;

            const int steps = 10;
            // A scroll reaches about 1.63 radii sideways. At 0.42 of the pitch that is under 0.69
            // of a gap, short of the next baluster. The 0.18 of span keeps all four inside the
            // baluster's length. Detailed level: pitch 1.93 / 13 ≈ 0.148, radius ≈ 0.062.
            float radius = Math.Min(pitch * 0.42f, span * 0.18f);
            foreach (int side in new[] { -1, +1 })
            {
                foreach (int level in new[] { -1, +1 })
                {
                    // The spiral's centre sits one radius to its side and 1.05 radii above or
                    // below the middle. At t = 0 the spiral starts on the baluster's axis.
                    Point3 spiralCentre = centre + new Point3(0f, level * radius * 1.05f, side * radius);
                    Point3 previous = Spiral(spiralCentre, radius, side, level, 0f);
                    for (int step = 1; step <= steps; step++)
                    {
                        Point3 next = Spiral(spiralCentre, radius, side, level, step / (float)steps);
                        // Strips are 0.8 of the baluster's width.
                        parts.Add(new RailingPart(RailingPartKind.Scroll, previous, next, bar * 0.8f));
                        previous = next;
                    }
                }
            }
        }

        /// <summary>
        /// A point of a scroll at <c>t</c> along it: three quarters of a turn about <c>centre</c>, its radius
        /// narrowing from <c>radius</c> to less than half of it.
        /// </summary>
        internal static Point3 Spiral(Point3 centre, float radius, int side, int level, float t)
        {
            // size falls from the radius at t = 0 to 0.45 of it at t = 1. side and level mirror
            // the scroll across y and z.
            double angle = t * 1.5 * System.Math.PI;
            float size = radius * (1f - 0.55f * t);
            return centre + new Point3(0f, level * (float)(size * System.Math.Sin(angle)), -side * (float)(size * System.Math.Cos(angle)));
        }
    }

    /// <summary>
    /// The run of a railing's parts, tessellated into one triangle run. A bar is a square section swept along
    /// its axis and twisted, which is how a spiral baluster is modelled, and a knuckle or finial is an
    /// octahedron.
    /// </summary>
    internal static class RailingMesh
    {
        /// <summary>The turn's tessellation resolution, in degrees per segment.</summary>
        internal const float DegreesPerSegment = 45f;

        /// <summary>The fewest segments a twisted bar runs in.</summary>
        internal const int MinimumTwistSegments = 6;

        internal static CellarMesh Build(string name, IReadOnlyList<RailingPart> parts)
        {
            // Without a region, faces map with Tiling.
            return Build(name, parts, Domain.Doors.UvRegion.Tiling);
        }

        /// <summary>Builds with every face mapped into <paramref name="region"/>.</summary>
        internal static CellarMesh Build(string name, IReadOnlyList<RailingPart> parts, Domain.Doors.UvRegion region)
        {
            Builder builder = new Builder(region);
            foreach (RailingPart part in parts)
            {
                switch (part.Kind)
                {
                    case RailingPartKind.Knuckle:
                        // The radius is half the part's width, unstretched.
                        builder.Octahedron(part.From, part.Width * 0.5f, 1f);
                        break;
                    case RailingPartKind.Finial:

                        // Stretched upward into a point.
                        builder.Octahedron(part.From, part.Width * 0.5f, 1.8f);
                        break;
                    default:
                        // Every other kind, posts, rails, caps and scroll strips included, is a
                        // swept square bar.
                        builder.Bar(part.From, part.To, part.Width, part.TwistDegrees);
                        break;
                }
            }

            return builder.ToMesh(name);
        }

        /// <summary>The turn's segment count, at least MinimumTwistSegments for any twisted bar.</summary>
        internal static int Segments(float twistDegrees)
        {
            // A twist of 540 gives 12 segments and 1080 gives 24. A twist of 100 rounds up to 3
            // and is raised to 6. Zero or negative gives one.
            return twistDegrees > 0f ? Math.Max(MinimumTwistSegments, (int)Math.Ceiling(twistDegrees / DegreesPerSegment)) : 1;
        }

        /// <summary>
        /// Appends faces to one <see cref="CellarMesh"/>. Every face is wound outward relative to the interior
        /// point it is handed, and carries a flat normal.
        /// </summary>
        private sealed class Builder
        {
            private readonly Domain.Doors.UvRegion _region;
            private readonly List<ClimbPoint> _vertices = new List<ClimbPoint>();
            private readonly List<ClimbPoint> _normals = new List<ClimbPoint>();
            private readonly List<Domain.Doors.CellarUv> _uvs = new List<Domain.Doors.CellarUv>();
            private readonly List<int> _triangles = new List<int>();

            internal Builder(Domain.Doors.UvRegion region)
            {
                _region = region;
            }

            /// <summary>
            /// A bar from one point to another, <paramref name="width"/> across on every face. Twisting is about
            /// the bar's own axis and measured from its foot.
            /// </summary>
            internal void Bar(Point3 from, Point3 to, float width, float twistDegrees)
            {
                Point3 axis = to - from;
                float length = axis.Length;
                // Coinciding ends leave no axis to normalise.
                if (length <= 0f || width <= 0f) throw new ArgumentException("A railing bar has a length and a width.");
                Point3 u = axis.Normalized();

                // A near-vertical bar takes its section from forward, any other from up.
                Point3 seed = Math.Abs(u.Y) > 0.9f ? new Point3(0f, 0f, 1f) : new Point3(0f, 1f, 0f);
                // When u is nearly vertical, Cross(up, u) nearly vanishes; the 0.9 switch keeps p
                // well defined. p, q and u are mutually perpendicular.
                Point3 p = Point3.Cross(seed, u).Normalized();
                Point3 q = Point3.Cross(u, p).Normalized();
                int segments = RailingMesh.Segments(twistDegrees);
                float half = width * 0.5f;
                Point3[][] section = new Point3[segments + 1][];
                for (int step = 0; step <= segments; step++)
                {
                    float t = step / (float)segments;

                    // The twist so far, in radians.
                    double turn = twistDegrees * t * System.Math.PI / 180d;
                    float cos = (float)System.Math.Cos(turn);
                    float sin = (float)System.Math.Sin(turn);
                    // (p, q) turned by the twist so far. The corners ±across±along make a square
                    // whose side is width.
                    Point3 across = (p * cos + q * sin) * half;
                    Point3 along = (q * cos - p * sin) * half;
                    Point3 centre = from + axis * t;
                    section[step] = new[] { centre + across + along, centre - across + along, centre - across - along, centre + across - along };
                }

                for (int step = 0; step < segments; step++)
                {
                    // The midpoint of this segment's axis, inside its four sides. It only decides
                    // winding.
                    Point3 inside = from + axis * ((step + 0.5f) / segments);
                    // d and e are in metres, along the bar and around it, one width per face, so
                    // Map sees each side at its true size.
                    float d = length * step / segments;
                    float e = length * (step + 1) / segments;
                    for (int corner = 0; corner < 4; corner++)
                    {
                        int next = (corner + 1) % 4;
                        Quad(
                            new[] { section[step][corner], section[step][next], section[step + 1][next], section[step + 1][corner] },
                            inside,
                            new[] { (d, corner * width), (d, (corner + 1) * width), (e, (corner + 1) * width), (e, corner * width) });
                    }
                }

                // The end caps take the bar's midpoint as their inside point.
                Quad(section[0], from + axis * 0.5f, new[] { (0f, 0f), (width, 0f), (width, width), (0f, width) });
                Quad(section[segments], from + axis * 0.5f, new[] { (0f, 0f), (width, 0f), (width, width), (0f, width) });
            }

            /// <summary>An octahedron: eight flat faces, its upper apex stretched by <paramref name="stretch"/>.</summary>
            internal void Octahedron(Point3 centre, float radius, float stretch)
            {
                if (!(radius > 0f)) throw new ArgumentException("A railing knuckle has a size.");
                Point3 apexUp = centre + new Point3(0f, radius * stretch, 0f);
                Point3 apexDown = centre - new Point3(0f, radius, 0f);
                Point3[] ring =
                {
                    centre + new Point3(radius, 0f, 0f),
                    centre + new Point3(0f, 0f, radius),
                    centre - new Point3(radius, 0f, 0f),
                    centre - new Point3(0f, 0f, radius),
                };
                // For a finial's stretch of 1.8 this is 0.2 radius up, between the apexes and
                // inside the solid.
                Point3 inside = centre + new Point3(0f, radius * (stretch - 1f) * 0.25f, 0f);
                for (int side = 0; side < 4; side++)
                {
                    Point3 a = ring[side];
                    Point3 b = ring[(side + 1) % 4];
                    Triangle(new[] { a, b, apexUp }, inside);
                    // The lower faces list their ring corners reversed; Add settles the winding
                    // against inside either way.
                    Triangle(new[] { b, a, apexDown }, inside);
                }
            }

            /// <summary>
            /// Fits the region's rectangle to the extent of the face's own coordinates, and maps each of them into it.
            /// </summary>
            private CellarUv[] Map((float D, float E)[] at)
            {
                // Starting at the extremes lets the first corner set all four bounds.
                float d0 = float.MaxValue;
                float d1 = float.MinValue;
                float e0 = float.MaxValue;
                float e1 = float.MinValue;
                foreach ((float d, float e) in at)
                {
                    d0 = Math.Min(d0, d);
                    d1 = Math.Max(d1, d);
                    e0 = Math.Min(e0, e);
                    e1 = Math.Max(e1, e);
                }

                CellarUv[] uvs = new CellarUv[at.Length];
                for (int index = 0; index < at.Length; index++) uvs[index] = _region.Map(at[index].D, at[index].E, d0, d1, e0, e1);
                return uvs;
            }

            private void Quad(Point3[] quad, Point3 inside, (float D, float E)[] at)
            {
                int first = Add(quad, inside, Map(at), out bool outward);
                // The fan 0-1-2, 0-2-3 needs the quad's corners in order around it. The flipped
                // case reverses both triangles.
                if (outward) _triangles.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
                else _triangles.AddRange(new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
            }

            private void Triangle(Point3[] triangle, Point3 inside)
            {

                // Across the plan and up, fitted over the triangle's own corners.
                (float D, float E)[] at = new (float D, float E)[3];
                for (int corner = 0; corner < 3; corner++)
                {
                    at[corner] = (triangle[corner].X + triangle[corner].Z, triangle[corner].Y);
                }

                int first = Add(triangle, inside, Map(at), out bool outward);
                if (outward) _triangles.AddRange(new[] { first, first + 1, first + 2 });
                else _triangles.AddRange(new[] { first, first + 2, first + 1 });
            }

            private int Add(Point3[] face, Point3 inside, CellarUv[] uv, out bool outward)
            {
                // The sign of this cross follows the corner order.
                Point3 raw = Point3.Cross(face[1] - face[0], face[2] - face[0]);
                Point3 centre = new Point3(0f, 0f, 0f);
                foreach (Point3 vertex in face) centre += vertex;
                centre *= 1f / face.Length;
                // The face is outward when its normal points away from the inside point.
                outward = Point3.Dot(raw, centre - inside) > 0f;
                Point3 normal = (outward ? raw : raw * -1f).Normalized();
                // Normalized leaves a zero vector unchanged, so a face whose first three corners
                // are collinear fails here.
                if (!(normal.Length > 0.5f)) throw new InvalidOperationException("A degenerate railing face.");

                // Faces never share vertices, so each vertex carries its own face's flat normal.
                // first is where this face's corners start.
                int first = _vertices.Count;
                for (int corner = 0; corner < face.Length; corner++)
                {
                    _vertices.Add(new ClimbPoint(face[corner].X, face[corner].Y, face[corner].Z));
                    _normals.Add(new ClimbPoint(normal.X, normal.Y, normal.Z));
                    _uvs.Add(uv[corner]);
                }

                return first;
            }

            internal CellarMesh ToMesh(string name)
            {
                return new CellarMesh(name, _vertices.ToArray(), _normals.ToArray(), _uvs.ToArray(), _triangles.ToArray());
            }
        }
    }
}
