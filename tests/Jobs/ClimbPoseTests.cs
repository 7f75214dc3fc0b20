using System.Linq;
using HarmonyLib;
using StandIn;
using UnityEngine;
using static RenroNor.ConcernedLadders.Tests.Jobs.ClimbTests;

namespace RenroNor.ConcernedLadders.Tests.Jobs;

/// <summary>J7: the climbing pose through the animator's IK pass, and the walking pose when the presenter cannot install.</summary>
public sealed class ClimbPoseTests : WorldTest
{
    /// <summary>Wood rungs: three a metre from a sixth above each section's bottom, centred 0.16 out from the wall, 0.62 long.</summary>
    const float Pitch = 1f / 3f, RungPlane = Wall + 0.16f, HalfLength = 0.31f;
    static readonly AvatarIKGoal[] Hands = { AvatarIKGoal.LeftHand, AvatarIKGoal.RightHand };
    readonly Harmony _retiredPose = new Harmony("com.renronor.valheim.concernedladders.pose");

    public override void Dispose()
    {
        base.Dispose();
        _retiredPose.UnpatchAll(_retiredPose.Id);
    }

    static void Nothing() { }

    /// <summary>How far a height lies above the rung centre under it (from 0.1 below a rung to 0.23 above it).</summary>
    static float AboveRung(float y) => y - (Ground + Pitch * (MathF.Floor((y - Ground + 0.1f) / Pitch - 0.5f) + 0.5f));

    /// <summary>Also with the hips bone turned from the player, as a rig's often is, its children kept in place.</summary>
    [Theory]
    [InlineData(0f)]
    [InlineData(90f)]
    public void J7_HandsAndFeetRestOnRungsFollowTheClimbAndAreReleased(float hipsTurn)
    {
        Player player = Start(_root);
        Animator animator = player.GetComponentInChildren<Animator>();
        Quaternion turn = Quaternion.AngleAxis(hipsTurn, Vector3.right);
        foreach (HumanBodyBones bone in new[] { HumanBodyBones.Spine, HumanBodyBones.LeftUpperLeg, HumanBodyBones.RightUpperLeg })
        {
            Transform child = animator.GetBoneTransform(bone);
            child.localPosition = Quaternion.Inverse(turn) * child.localPosition;
            child.localRotation = Quaternion.Inverse(turn);
        }
        animator.GetBoneTransform(HumanBodyBones.Hips).localRotation = turn;
        AvatarIKGoal[] limbs = Enum.GetValues<AvatarIKGoal>();
        Use();
        Climb(1f, 40);
        World.Step(30);
        Vector3[] low = limbs.Select(animator.GetIKPosition).ToArray();
        foreach (AvatarIKGoal limb in limbs)
        {
            Vector3 goal = animator.GetIKPosition(limb);
            Assert.Equal(1f, animator.GetIKPositionWeight(limb));
            Assert.InRange(Mathf.Abs(goal.x), 0.05f, HalfLength);
            Assert.InRange(goal.z, RungPlane, RungPlane + 0.25f);
            // Hands close round a rung; the ankles stand above the rung their soles are on.
            if (Hands.Contains(limb)) Assert.InRange(AboveRung(goal.y), -0.05f, 0.05f);
            else Assert.InRange(AboveRung(goal.y), 0.1f, 0.25f);
        }

        Climb(1f, 50);
        World.Step(30);
        for (int i = 0; i < limbs.Length; i++)
        {
            float rungs = (animator.GetIKPosition(limbs[i]).y - low[i].y) / Pitch;
            Assert.True(rungs > 1.5f && Mathf.Abs(rungs - MathF.Round(rungs)) < 0.1f, limbs[i] + " rose " + rungs + " rungs");
        }

        StandIn.Input.Press("Crouch");
        World.Step(3);
        Assert.All(limbs, limb => Assert.Equal(0f, animator.GetIKPositionWeight(limb)));
    }

    [Fact]
    public void J7_WithThePresenterRefusedTheWalkingPoseIsAppliedAndClimbingWorks()
    {
        // A patch of the retired pose on the IK callback makes the presenter refuse to install.
        _retiredPose.Patch(AccessTools.Method(typeof(CharacterAnimEvent), "OnAnimatorIK"), postfix: new HarmonyMethod(typeof(ClimbPoseTests), nameof(Nothing)));
        Player player = Start(_root);
        Animator animator = player.GetComponentInChildren<Animator>();
        Use();
        StandIn.Input.Move(0f, 1f);
        World.Step(60);

        Assert.True(player.transform.position.y > Ground + 0.8f);
        Assert.Equal(0.9f, Screen.AnimFloat("forward_speed"), 2);
        Assert.True(Screen.AnimBool("onGround"));
        Assert.All(Hands, hand => Assert.Equal(0f, animator.GetIKPositionWeight(hand)));

        for (int i = 0; i < 400 && player.transform.position.z > Wall - 1f; i++) World.Step();
        Climb(0f, 20);
        Assert.Equal(Top, player.transform.position.y, 1);
        Assert.True(player.IsOnGround());
    }
}
