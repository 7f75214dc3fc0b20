namespace RenroNor.Ladders
{
    /// <summary>
    /// A horizontal unit direction. Ladders stand upright, so a facing has
    /// no vertical part; the zero heading marks one that could not be taken.
    /// </summary>
    internal readonly struct ClimbHeading
    {
        private ClimbHeading(float x, float z)
        {
            X = x;
            Z = z;
        }

        public float X { get; }
        public float Z { get; }

        /// <summary>
        /// Normalises (x, z). A direction too short or not finite gives the
        /// zero heading, which no ladder accepts.
        /// </summary>
        public static ClimbHeading FromXz(float x, float z)
        {
            double length = System.Math.Sqrt((double)x * x + (double)z * z);
            if (double.IsNaN(length) || double.IsInfinity(length) || length < 1e-4)
            {
                return default(ClimbHeading);
            }
            return new ClimbHeading((float)(x / length), (float)(z / length));
        }

        /// <summary>Cosine of the angle between the two headings: 1 means the same way.</summary>
        public float Agreement(ClimbHeading other)
        {
            return X * other.X + Z * other.Z;
        }
    }
}
