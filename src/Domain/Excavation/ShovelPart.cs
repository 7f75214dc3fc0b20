/*
 * Describes one piece of shovel geometry as a flat polygon stretched along one axis from From to
 * To, with a name and a material. Point lifts a polygon vertex plus a coordinate along that axis
 * into a 3D ClimbPoint.
 */
using System;
using System.Collections.Generic;
using RenroNor.Ladders;

namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    internal sealed class ShovelPart
    {
        internal ShovelPart(string name, ShovelPartMaterial material, int axis, (float, float)[] polygon, float from, float to)
        {
            Name = name;
            Material = material;
            Axis = axis;
            // The array is stored by reference, so later changes to the caller's array show
            // through Polygon.
            Polygon = polygon;
            From = from;
            To = to;
        }

        internal string Name { get; private set; }
        internal ShovelPartMaterial Material { get; private set; }
        internal int Axis { get; private set; }
        internal IReadOnlyList<(float, float)> Polygon { get; private set; }
        internal float From { get; private set; }
        internal float To { get; private set; }

        internal ClimbPoint Point(ValueTuple<float, float> p, float axial)
        {
            // Axis 0 puts the axial value first, 1 second, and any other value third. For example,
            // axis 1 with p = (0.1, 0.2) and axial 0.5 gives (0.1, 0.5, 0.2).
            switch (Axis)
            {
                case 0: return new ClimbPoint(axial, p.Item1, p.Item2);
                case 1: return new ClimbPoint(p.Item1, axial, p.Item2);
                default: return new ClimbPoint(p.Item1, p.Item2, axial);
            }
        }
    }
}
