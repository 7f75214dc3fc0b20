/*
 * A square dig size given as a side in grid steps and a depth, compared by value.
 */
namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    using System;
    using System.Globalization;

    internal readonly struct DigSize : IEquatable<DigSize>
    {
        internal DigSize(int side, int depth)
        {
            this.Side = side;
            this.Depth = depth;
        }

        internal int Side { get; }
        internal int Depth { get; }

        /// <summary>
        /// Side 4 and depth 2 give "4x4x2"; the invariant culture keeps the digits the same in
        /// every locale.
        /// </summary>
        internal string Name => N(this.Side) + "x" + N(this.Side) + "x" + N(this.Depth);

        public bool Equals(DigSize other)
        {
            return this.Side == other.Side && this.Depth == other.Depth;
        }

        public override bool Equals(object obj)
        {
            return obj is DigSize other && this.Equals(other);
        }

        public override int GetHashCode()
        {
            return (this.Side * 31) + this.Depth;
        }

        public override string ToString()
        {
            return this.Name;
        }

        private static string N(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
