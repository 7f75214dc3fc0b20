using System.Linq;
using RenroNor.ConcernedLadders.Domain;
using RenroNor.Ladders;

namespace RenroNor.ConcernedLadders.Tests.Domain;

public class LadderPlacementTests
{
    static readonly ClimbPoint Viewer = new ClimbPoint(0f, 1.6f, -4f);

    /// <summary>The eight corners of a box from (-x, bottom, -z) to (x, top, z).</summary>
    static ClimbPoint[] Box(float x, float z, float bottom, float top) =>
        new[] { -x, x }.SelectMany(cx => new[] { bottom, top }.SelectMany(cy => new[] { -z, z }.Select(cz => new ClimbPoint(cx, cy, cz)))).ToArray();

    static (bool Ok, ClimbPoint Origin, float FacingZ, ClimbPoint Joint) Place(ClimbPoint[] corners, ClimbPoint aim, LadderSnapMode mode)
    {
        bool ok = LadderEdgeSnap.TryPlace(corners, aim, Viewer, mode, out var origin, out _, out float facingZ, out var joint);
        return (ok, origin, facingZ, joint);
    }

    // A 3 m wall seen from -z: the section stands at its foot facing the viewer, 0.01 m off the face, or hangs from its top in Top mode.
    [Fact]
    public void AtAWallTheSectionStandsAtItsFootOrHangsFromItsTop()
    {
        var wall = Box(1f, 0.1f, 0f, 3f);
        var aim = new ClimbPoint(0f, 1.5f, -0.1f);

        var (ok, origin, facing, joint) = Place(wall, aim, LadderSnapMode.Auto);
        Assert.True(ok);
        Assert.Equal(-1f, facing);
        Assert.Equal((0f, 0f, -0.03f), (origin.X, origin.Y, MathF.Round(origin.Z, 4)));
        Assert.Equal(0f, joint.Y);

        (ok, origin, _, joint) = Place(wall, aim, LadderSnapMode.Top);
        Assert.Equal((true, 1f, 3f), (ok, origin.Y, joint.Y));
    }

    // Side modes put the section's 0.4 m half width flush with a floor's end; Bottom mode stands it on the floor's top.
    [Fact]
    public void SideModesAreFlushWithTheEdgeAndBottomStandsOnTheFloor()
    {
        var floor = Box(1f, 1f, 1.9f, 2f);
        var aim = new ClimbPoint(0f, 2f, 0.95f);

        Assert.Equal(0.6f, Place(floor, aim, LadderSnapMode.LeftSide).Origin.X, 4);
        Assert.Equal(-0.6f, Place(floor, aim, LadderSnapMode.RightSide).Origin.X, 4);
        var (ok, origin, facing, _) = Place(floor, aim, LadderSnapMode.Bottom);
        Assert.Equal((true, 0f, 2f, 1f), (ok, MathF.Round(origin.X, 4), origin.Y, facing));
    }

    // Too few corners, a wall under 0.9 m, a post narrower than 1.5 m either way, or an unreadable aim: no edge snap.
    [Fact]
    public void WhatIsNeitherFloorNorWallIsRefused()
    {
        var aim = new ClimbPoint(0f, 0.5f, -0.1f);
        var wall = Box(1f, 0.1f, 0f, 3f);
        Assert.False(Place(new[] { wall[0], wall[1], wall[7] }, aim, LadderSnapMode.Auto).Ok);
        Assert.False(Place(Box(1f, 0.1f, 0f, 0.8f), aim, LadderSnapMode.Auto).Ok);
        Assert.False(Place(Box(0.7f, 0.7f, 0f, 3f), aim, LadderSnapMode.Auto).Ok);
        Assert.False(Place(wall, new ClimbPoint(float.NaN, 0f, 0f), LadderSnapMode.Auto).Ok);
    }

    // A ghost whose top meets a section's bottom goes under it; a column is extended at the end aimed nearer, or on top when it stands on something.
    [Fact]
    public void StacksGoUnderASectionAndColumnsGrowAtTheNearerEnd()
    {
        ClimbPoint At(float y) => new ClimbPoint(1f, y, 2f);
        Assert.True(LadderSnap.TryAlignStack(At(-2f), At(0.005f), At(0f), At(2f), out var origin, out bool above));
        Assert.Equal((1f, -2f, 2f, false), (origin.X, origin.Y, origin.Z, above));
        Assert.False(LadderSnap.TryAlignStack(At(5f), At(7f), At(0f), At(2f), out _, out _));

        Assert.True(LadderSnap.TryExtendColumn(1.9f, At(0f), At(4f), LadderSnap.Extend.Nearest, false, out origin, out above));
        Assert.Equal((-2f, false), (origin.Y, above));
        LadderSnap.TryExtendColumn(1.9f, At(0f), At(4f), LadderSnap.Extend.Nearest, true, out origin, out above);
        Assert.Equal((4f, true), (origin.Y, above));
        Assert.False(LadderSnap.TryExtendColumn(1f, At(0f), At(1.5f), LadderSnap.Extend.Above, true, out _, out _));
    }

    [Fact]
    public void PlacementReachIsStrict()
    {
        var eye = new ClimbPoint(0f, 0f, 0f);
        Assert.True(LadderSnap.WithinPlacementReach(eye, new ClimbPoint(3f, 0f, 4f), 5.01f));
        Assert.False(LadderSnap.WithinPlacementReach(eye, new ClimbPoint(3f, 0f, 4f), 5f));
    }

    // The selected snap point tells the mode; the side points lie far below the section so none is mistaken for another.
    [Fact]
    public void SnapPointsMapToTheirModes()
    {
        Assert.True(LadderSnapPoints.TryModeOf(new ClimbPoint(0f, -100.005f, 0f), out var mode));
        Assert.Equal(LadderSnapMode.LeftSide, mode);
        Assert.True(LadderSnapPoints.TryModeOf(new ClimbPoint(0f, -200f, 0f), out mode));
        Assert.Equal(LadderSnapMode.RightSide, mode);
        Assert.False(LadderSnapPoints.TryModeOf(new ClimbPoint(0f, 1f, 0f), out mode));
        Assert.Equal(LadderSnapMode.Auto, mode);
    }
}
