using System.Linq;
using RenroNor.ConcernedLadders.Domain;
using RenroNor.ConcernedLadders.Runtime;
using StandIn;

namespace RenroNor.ConcernedLadders.Tests.Domain;

public class ClimbPolicyTests
{
    // Run asks for a fast climb only while stamina can pay the step (5 a metre at 1.2 m/s); otherwise it climbs at normal speed.
    [Fact]
    public void FastClimbingNeedsTheStaminaForTheStep()
    {
        Assert.Equal(ClimbGait.Fast, ClimbPolicy.SelectGait(1f, true, 0f, 0.2f, 0.02f));
        Assert.Equal(ClimbGait.Normal, ClimbPolicy.SelectGait(1f, true, 0f, 0.1f, 0.02f));
        Assert.Equal(ClimbGait.Hold, ClimbPolicy.SelectGait(0f, true, 0f, 100f, 0.02f));
    }

    // A mid-air or swimming grab reaches a metre out; in the air a quarter metre up or down, swimming up to 1.2 m below the grip.
    [Fact]
    public void AirAndSwimCatchesHaveTheirLimits()
    {
        Assert.True(ClimbPolicy.AirAlignmentAllowed(1f, 0.25f));
        Assert.False(ClimbPolicy.AirAlignmentAllowed(1.01f, 0f));
        Assert.False(ClimbPolicy.AirAlignmentAllowed(0f, -0.26f));
        Assert.True(ClimbPolicy.SwimAlignmentAllowed(0f, 1.2f));
        Assert.False(ClimbPolicy.SwimAlignmentAllowed(0f, 1.21f));
        Assert.False(ClimbPolicy.SwimAlignmentAllowed(0f, -0.26f));
    }

    // Only travel in the planned direction, at most a metre a plan, is charged; a slide costs stamina but teaches nothing.
    [Fact]
    public void LedgerChargesPlannedTravelAndSkillsOnlyClimbing()
    {
        var ledger = new ClimbLedger();
        ledger.Plan(ClimbGait.Fast, 0f, 3f);
        ledger.Settle(3f, 0f, out float stamina, out int metres);
        Assert.Equal((5f, 1), (stamina, metres));

        ledger.Plan(ClimbGait.Fast, 1f, 0.5f);
        ledger.Settle(0.5f, 0f, out stamina, out metres);
        Assert.Equal((0f, 0), (stamina, metres));

        ledger.Plan(ClimbGait.Slide, 2f, -1f);
        ledger.Settle(1f, 20f, out stamina, out metres);
        Assert.Equal(2f / 4.5f * 0.95f, stamina, 4);
        Assert.Equal(0, metres);
    }

    // 0.25 a metre, at most four steps in one call.
    [Fact]
    public void SkillRisesAQuarterAMetreAtMostFourStepsACall()
    {
        World.Build();
        var skill = new LadderSkill(_ => { });
        skill.Register();

        skill.Raise(World.Player, 10);

        Assert.Equal(1f, World.Player.GetSkills().GetSkillList().Single(s => s.m_info.m_skill == skill.Type).m_level);
    }
}
