/*
 * Bundles the gait's tunables: an ascending and a descending ClimbLoop, hand and foot settle
 * ranges around the feet and shoulders, and the settle, rejoin and reverse blend times. Valid
 * needs both loops to be valid with equal stride, and Copy deep-copies both loops.
 */
namespace RenroNor.ConcernedLadders.Domain.Animation;

internal sealed class GaitShape
{
    internal ClimbLoop Up = new();
    internal ClimbLoop Down = DefaultDown();
    internal float FootLowRel = 0f;
    internal float HandMidFromShoulder = 0f;
    internal float HandSettleBelow = .38f;
    internal float HandSettleAbove = .38f;
    internal float FootSettleBelow = 0f;
    internal float FootSettleAbove = .4f;
    internal float SettleSeconds = .18f;
    internal float RejoinSeconds = .12f;
    internal float ReverseSeconds = .3f;
    /// <summary>
    /// Equal StrideRungs matter because LimbGait derives one cycle length from Up alone.
    /// </summary>
    internal bool Valid =>
        // Transition actions are checked by TransitionAction itself.
        Up is not null && Down is not null && Up.Valid && Down.Valid && Up.StrideRungs == Down.StrideRungs &&
        Between(FootLowRel, -.5f, .5f) && Between(HandMidFromShoulder, -.6f, .6f) &&
        Between(SettleSeconds, .02f, 1) && Between(RejoinSeconds, .01f, 1) && Between(ReverseSeconds, .01f, 2);

    internal GaitShape Copy() => new()
    {
        Up = Up.Copy(), Down = Down.Copy(),
        FootLowRel = FootLowRel, HandMidFromShoulder = HandMidFromShoulder,
        HandSettleBelow = HandSettleBelow, HandSettleAbove = HandSettleAbove,
        FootSettleBelow = FootSettleBelow, FootSettleAbove = FootSettleAbove,
        SettleSeconds = SettleSeconds, RejoinSeconds = RejoinSeconds, ReverseSeconds = ReverseSeconds
    };
    /// <summary>
    /// Keeps the default StrideRungs, Swing and Lean; the dwell's foot starts .62 and .12 with
    /// length .44 repeat the LeftFoot and RightFoot entries of Start and Length.
    /// </summary>
    internal static ClimbLoop DefaultDown() => new()
    {
        Name = "climb_down", Start = new[] { .10f, .60f, .62f, .12f }, Length = new[] { .40f, .40f, .44f, .44f },
        Arc = new[] { ClimbLoop.Arc3(33, 0, .06f, .01f), ClimbLoop.Arc3(33, 0, .06f, .01f), ClimbLoop.Arc3(33, 0, .09f, 0), ClimbLoop.Arc3(33, 0, .09f, 0) },
        Body = ClimbLoop.Dwell(61, .5f, new[] { .62f, .12f }, .44f, .85f)
    };
    static bool Between(float value, float min, float max) => !float.IsNaN(value) && value >= min && value <= max;
}
