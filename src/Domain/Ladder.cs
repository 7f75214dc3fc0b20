using System;
using System.Collections.Generic;
using RenroNor.Ladders;

namespace RenroNor.ConcernedLadders.Domain;

internal struct LadderEdgeRequest
{
    internal IReadOnlyList<ClimbPoint> Corners;
    internal ClimbPoint Aim, Viewer;
    internal LadderSnapMode Mode;
    internal LadderFootprint Footprint;
    internal bool StandOnFloorEdge, HasPlayerFacing, HasBody;
    internal float PlayerFacingX, PlayerFacingZ;
    internal ClimbPoint BodyMin, BodyMax;
}

internal enum LadderSnapMode { Auto, Bottom, Top, LeftSide, RightSide }
internal enum BlockerKind { None, OwnLadder, Building, Terrain, Actor, Other, Overflow }
internal enum ClimbAction { None, Jump, Drop, Use }
internal enum ClimbEnd { None, Jump, Drop, Landed, Death, Teleport, Destroyed, Disabled, External, Fault }
internal enum ClimbGait { Hold, Normal, Fast, Slide }
// Why engaging takes no hold.
internal enum ClimbRefusal
{
    None, OutOfReach, Unavailable, Building, OwnLadder, Terrain, Actor, Obstacle, Unchecked, NoLanding, HatchClosed, CellarClosed
}

// Which side of the run the climber is on; the sign flips the outward direction.
internal enum LadderFace { Front = 1, Rear = -1 }

/// <summary>
/// The cross-section shape of a ladder.
/// </summary>
internal enum LadderProfile { Box, Stadium, Round }

/// <summary>
/// Flags: these combine to mark which body parts a native action drives.
/// </summary>
[Flags]
internal enum NativeActionParts
{
    None = 0,
    LeftArm = 1 << 0,
    RightArm = 1 << 1,
    UpperBody = 1 << 2,
    Head = 1 << 3
}

internal enum PresentedMotion
{
    Hold,
    Climb,
    Fast,
    Slide,
    GroundMount,
    AirCatch,
    TopFinish,
    StepOff,
    BottomStepOff,
    TopEntry
}

// One rung's half extents (±0.31 wide, ±0.04 tall, ±0.06 deep), its plane offset and the rungs per section.
internal static class RungShape
{
    /// <summary>
    /// Plane is the rung plane's offset from the run, along its standing side.
    /// </summary>
    internal const float HalfWidth = .31f, HalfHeight = .04f, HalfDepth = .06f, Plane = .16f;
    internal const int PerSection = 6;
}
