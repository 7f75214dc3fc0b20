using RenroNor.ConcernedLadders.Domain;

namespace RenroNor.ConcernedLadders.Tests.Domain;

public class ClimbControlsTests
{
    // Several presses in one frame give one action; outside gameplay, or with build mode owning Use, none.
    [Fact]
    public void AFrameMeansOneActionAndOnlyInGameplay()
    {
        Assert.Equal(ClimbAction.None, ClimbControls.Resolve(false, true, true, true, false));
        Assert.Equal(ClimbAction.Jump, ClimbControls.Resolve(true, true, true, true, false));
        Assert.Equal(ClimbAction.Drop, ClimbControls.Resolve(true, false, true, true, false));
        Assert.Equal(ClimbAction.Use, ClimbControls.Resolve(true, false, false, true, false));
        Assert.Equal(ClimbAction.None, ClimbControls.Resolve(true, false, false, true, true));
    }

    // Use on the mount frame or at a hovered trapdoor is no dismount; interact is held back only on the frames that used the press.
    [Fact]
    public void UseDismountsOnlyWithNothingHoveredAfterTheMountFrame()
    {
        Assert.True(ClimbControls.UseAsksDismount(false, false));
        Assert.False(ClimbControls.UseAsksDismount(true, false));
        Assert.False(ClimbControls.UseAsksDismount(false, true));

        Assert.True(ClimbControls.HoldsBackInteract(5, 5, -1, false));
        Assert.False(ClimbControls.HoldsBackInteract(6, 5, 6, false));
        Assert.True(ClimbControls.HoldsBackInteract(6, 5, 6, true));
    }

    [Fact]
    public void CrouchGivesOneDropPerPressAndNoneFromACrouchHeldBeforeOrOutsideGameplay()
    {
        var trigger = new DropTrigger();
        trigger.Arm(true);
        Assert.False(trigger.Take(true));
        trigger.Observe(false, true);
        trigger.Press(true, true);
        Assert.True(trigger.Take(false));
        Assert.False(trigger.Take(true));

        trigger.Observe(false, true);
        trigger.Press(true, true);
        trigger.Observe(false, false);
        Assert.False(trigger.Take(false));
        trigger.Observe(true, false);
        Assert.False(trigger.Take(true));
    }

    [Fact]
    public void ClimbInputHasADeadZoneAndIsClamped()
    {
        Assert.Equal(0f, LadderRules.Input(0.1f, false));
        Assert.Equal(-0.5f, LadderRules.Input(-0.5f, false));
        Assert.Equal(1f, LadderRules.Input(1.4f, false));
    }

    // Any failed condition or a jump of more than 1.5 m ends the climb; a kinematic body is an outside release.
    [Fact]
    public void EveryFailedConditionReleasesTheClimb()
    {
        Assert.False(LadderRules.MustRelease(true, true, true, true, true, true, true, 1.5f));
        Assert.True(LadderRules.MustRelease(true, true, true, true, true, true, true, 1.6f));
        for (int failed = 0; failed < 7; failed++)
        {
            bool[] ok = { true, true, true, true, true, true, true };
            ok[failed] = false;
            Assert.True(LadderRules.MustRelease(ok[0], ok[1], ok[2], ok[3], ok[4], ok[5], ok[6], 0f), "condition " + failed);
        }

        Assert.False(LadderRules.IsExternalRelease(true, true, true, true, false, 0f));
        Assert.True(LadderRules.IsExternalRelease(true, true, true, true, true, 0f));
        Assert.True(LadderRules.IsExternalRelease(true, true, false, true, false, 0f));
    }
}
