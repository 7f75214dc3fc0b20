namespace RenroNor.Ladders
{
    /// <summary>
    /// The measured line of one section or of a stacked run: a climber is
    /// held along it, on the side it stands out to. Only TryMeasure makes a
    /// climbable one, so the default value is never climbed.
    /// </summary>
    internal readonly struct LadderGeometry
    {
        private LadderGeometry(ClimbPoint bottom, ClimbPoint top, ClimbHeading standingSide, float width, float rungPitch)
        {
            Bottom = bottom;
            Top = top;
            StandingSide = standingSide;
            Width = width;
            RungPitch = rungPitch;
            IsClimbable = true;
        }

        public ClimbPoint Bottom { get; }
        public ClimbPoint Top { get; }
        /// <summary>Points outward from the rungs toward the front face.</summary>
        public ClimbHeading StandingSide { get; }
        public float Width { get; }
        public float RungPitch { get; }
        public bool IsClimbable { get; }

        public float Height
        {
            get { return Top.Y - Bottom.Y; }
        }

        /// <summary>
        /// Refuses anything a climber could not be held along: non-finite
        /// ends, a top not above the bottom, no facing, or no width or pitch.
        /// </summary>
        public static bool TryMeasure(ClimbPoint bottom, ClimbPoint top, ClimbHeading standingSide, float width, float rungPitch, out LadderGeometry geometry)
        {
            geometry = default(LadderGeometry);
            if (!bottom.IsFinite || !top.IsFinite || !(top.Y > bottom.Y)
                || !(System.Math.Abs(standingSide.Agreement(standingSide) - 1f) <= 0.001f)
                || !(width > 0f) || float.IsInfinity(width)
                || !(rungPitch > 0f) || float.IsInfinity(rungPitch))
            {
                return false;
            }
            geometry = new LadderGeometry(bottom, top, standingSide, width, rungPitch);
            return true;
        }

        /// <summary>
        /// The line's point at a height above the bottom. A section may lean a
        /// little, so the horizontal part follows the line rather than the base.
        /// </summary>
        public ClimbPoint PointAt(float heightAboveBottom)
        {
            float height = Height;
            float t = height > 0f ? heightAboveBottom / height : 0f;
            return new ClimbPoint(
                Bottom.X + (Top.X - Bottom.X) * t,
                Bottom.Y + heightAboveBottom,
                Bottom.Z + (Top.Z - Bottom.Z) * t);
        }

        /// <summary>Where a climber stands: the line's point moved lane metres along the standing side.</summary>
        public ClimbPoint ClimbPositionAt(float heightAboveBottom, float lane)
        {
            ClimbPoint point = PointAt(heightAboveBottom);
            return new ClimbPoint(point.X + StandingSide.X * lane, point.Y, point.Z + StandingSide.Z * lane);
        }

        /// <summary>
        /// Signed depth of a point in front of the line, along the standing
        /// side: negative behind it, so the rear lane reads as such.
        /// </summary>
        public float ReachFrom(ClimbPoint point)
        {
            ClimbPoint line = PointAt(point.Y - Bottom.Y);
            return (point.X - line.X) * StandingSide.X + (point.Z - line.Z) * StandingSide.Z;
        }

        /// <summary>How far a point lies to either side of the line, across the rungs.</summary>
        public float SidewaysOffsetOf(ClimbPoint point)
        {
            ClimbPoint line = PointAt(point.Y - Bottom.Y);
            return System.Math.Abs((point.Z - line.Z) * StandingSide.X - (point.X - line.X) * StandingSide.Z);
        }
    }
}
