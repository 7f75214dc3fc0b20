namespace RenroNor.Ladders
{
    /// <summary>
    /// A world point in plain floats, so ladder rules can be checked without
    /// the engine. Y is height.
    /// </summary>
    internal readonly struct ClimbPoint
    {
        public ClimbPoint(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float X { get; }
        public float Y { get; }
        public float Z { get; }

        /// <summary>
        /// False for any NaN or infinite coordinate, so bad input is refused
        /// before it reaches the geometry.
        /// </summary>
        public bool IsFinite
        {
            get { return Finite(X) && Finite(Y) && Finite(Z); }
        }

        /// <summary>
        /// Distance on the ground plane only: two points on one vertical line
        /// are zero apart whatever their heights.
        /// </summary>
        public float HorizontalDistanceTo(ClimbPoint other)
        {
            float dx = X - other.X, dz = Z - other.Z;
            return (float)System.Math.Sqrt(dx * dx + dz * dz);
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
