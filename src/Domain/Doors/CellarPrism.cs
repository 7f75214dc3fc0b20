using System.Collections.Generic;

namespace RenroNor.ConcernedLadders.Domain.Doors
{
    /// <summary>
    /// A point of a prism's cross-section, read as (z, y) like the frame profiles.
    /// </summary>
    internal readonly struct ProfilePoint
    {
        internal ProfilePoint(float z, float y) { Z = z; Y = y; }
        internal float Z { get; }
        internal float Y { get; }
    }

    /// <summary>
    /// A convex (z, y) profile extruded along x from FromX to ToX. The sloped frame parts are not
    /// boxes, so they are described this way and tessellated by CellarBlueprint.Mesh.
    /// </summary>
    internal readonly struct CellarPrism
    {
        internal CellarPrism(string name, float fromX, float toX, IReadOnlyList<ProfilePoint> profile)
        {
            Name = name;
            FromX = fromX;
            ToX = toX;
            Profile = profile;
        }

        internal string Name { get; }
        internal float FromX { get; }
        internal float ToX { get; }
        internal IReadOnlyList<ProfilePoint> Profile { get; }
    }
}
