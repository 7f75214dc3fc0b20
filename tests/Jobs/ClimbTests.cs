/*
 * Builds a 4 m wooden ladder of two sections against a floor at its top, then drives the player
 * with simulated input. The tests cover mounting with Use, climbing onto the floor, climbing down
 * and stepping off, jumping, crouching, being shoved off, build mode, refusal messages, and the
 * climbing skill's stamina cost and fast slide. ClimbPoseTests imports Start, Use and Climb
 * statically. Every test here begins with Start and reads the player's position, the messages
 * shown, the skill and the stamina.
 */
using System.Linq;
using StandIn;
using UnityEngine;

namespace RenroNor.ConcernedLadders.Tests.Jobs;

/// <summary>J5 and J6: a 4 m ladder of two placed wood sections against a floor at its top, climbed from the plugin's start.</summary>
public sealed class ClimbTests : WorldTest
{
    /// <summary>
    /// Top is the height of both the ladder's top and the floor's top: two 2 m sections above the
    /// ground.
    /// </summary>
    internal const float Ground = World.Ground, Top = World.Ground + 4f;
    /// <summary>The ladder's wall plane; it is climbed from +z, the floor lies behind it at -z.</summary>
    internal const float Wall = 2f;


    /// <summary>Loads the plugin, places two sections as the game does after placement (the registered prefab
    /// instantiated) and a floor whose top meets the ladder's; the player stands in front, looking at the ladder.</summary>
    internal static Player Start(string root, bool floor = true)
    {
        World.Build(root);
        // The plugin is loaded before the registered ladder prefab is looked up below.
        World.Load<Plugin>();
        GameObject ladder = ZNetScene.instance.GetPrefab("tcc_ladder_wood");
        // The sections stand at Ground and at Ground + 2 on the wall plane, one on top of the
        // other.
        UnityEngine.Object.Instantiate(ladder, new Vector3(0f, Ground, Wall), Quaternion.identity);
        UnityEngine.Object.Instantiate(ladder, new Vector3(0f, Ground + 2f, Wall), Quaternion.identity);
        if (floor)
        {
            var slab = new GameObject("floor") { layer = LayerMask.NameToLayer("piece") };
            // The 0.2 m slab is centred 0.1 below Top and 2 m behind the wall. Its top is
            // therefore exactly Top, and it spans z from Wall - 4 to Wall, so its front edge meets
            // the ladder.
            slab.transform.position = new Vector3(0f, Top - 0.1f, Wall - 2f);
            slab.AddComponent<BoxCollider>().size = new Vector3(4f, 0.2f, 4f);
        }
        Player player = World.Player;
        // The player stands 1 m in front of the wall and aims 1.2 m up, 0.2 in front of it; ten
        // frames run before returning.
        player.transform.position = new Vector3(0f, Ground, Wall + 1f);
        StandIn.Input.Aim(new Vector3(0f, Ground + 1.2f, Wall + 0.2f));
        World.Step(10);
        return player;
    }

    /// <summary>Presses Use and lets the mount run.</summary>
    internal static void Use(int frames = 20)
    {
        StandIn.Input.Press("Use");
        World.Step(frames);
    }

    /// <summary>Walks (climbs) with the given forward input for some frames, then stops.</summary>
    internal static void Climb(float forward, int frames)
    {
        StandIn.Input.Move(0f, forward);
        World.Step(frames);
        // Input is zeroed and two more frames run, so no movement carries into the next call.
        StandIn.Input.Move(0f, 0f);
        World.Step(2);
    }

    /// <summary>
    /// The text of the newest message, or empty when none has been shown.
    /// </summary>
    static string Last => Screen.Messages.Count > 0 ? Screen.Messages[^1].Text : "";
    /// <summary>
    /// Localizing the token compares messages in the words the player sees.
    /// </summary>
    static string Words(string token) => Localization.instance.Localize(token);

    [Fact]
    public void J5_UseMountsAndForwardClimbsOntoTheFloor()
    {
        Player player = Start(_root);
        Use();
        Climb(1f, 100);
        // After 100 frames the player is 1.6 to 2 m up: on the ladder but short of the top.
        Assert.InRange(player.transform.position.y, Ground + 1.6f, Ground + 2f);

        StandIn.Input.Move(0f, 1f);
        // Forward input is held until the player is more than 1 m behind the wall, on the floor,
        // or until 400 frames pass.
        for (int i = 0; i < 400 && player.transform.position.z > Wall - 1f; i++) World.Step();
        Climb(0f, 20);

        // The landing must be within 1 cm below and 5 cm above the floor's top, grounded, with no
        // errors logged.
        Assert.InRange(player.transform.position.y, Top - 0.01f, Top + 0.05f);
        Assert.True(player.transform.position.z < Wall - 1f);
        Assert.True(player.IsOnGround());
        Assert.Empty(Frames.Errors);
    }

    [Fact]
    public void J5_TopEntryBackClimbsDownAndStepsOffTheBottom()
    {
        Player player = Start(_root);
        // Standing 0.8 m back on the floor and aiming down at the ladder's top makes Use mount
        // from the top. Afterwards the player is over 1 m below the top and in front of the wall.
        player.transform.position = new Vector3(0f, Top, Wall - 0.8f);
        StandIn.Input.Aim(new Vector3(0f, Top - 0.2f, Wall + 0.2f));
        World.Step(10);
        Use(30);
        Assert.True(player.transform.position.y < Top - 1f && player.transform.position.z > Wall + 0.5f);

        StandIn.Input.Move(0f, -1f);
        // Backward input climbs down until the player is 1.2 m clear of the wall, or until 400
        // frames pass.
        for (int i = 0; i < 400 && player.transform.position.z < Wall + 1.2f; i++) World.Step();
        Climb(0f, 30);

        Assert.InRange(player.transform.position.y, Ground - 0.01f, Ground + 0.01f);
        Assert.True(player.transform.position.z > Wall + 1.2f);
        Assert.True(player.IsOnGround());
        Assert.Empty(Frames.Errors);
    }

    [Theory]
    [InlineData("Jump")]
    [InlineData("Crouch")]
    public void J5_JumpJumpsOffAndCrouchDrops(string button)
    {
        Player player = Start(_root);
        Use();
        Climb(1f, 60);
        Assert.True(player.transform.position.y > Ground + 0.5f);
        float z = player.transform.position.z;

        StandIn.Input.Press(button);
        World.Step(100);

        Assert.True(player.IsOnGround());
        Assert.Equal(Ground, player.transform.position.y, 2);
        // Jump carries the player over 2 m out from the wall; crouch drops straight down with z
        // unchanged to within 0.01.
        if (button == "Jump") Assert.True(player.transform.position.z > z + 2f);
        else Assert.Equal(z, player.transform.position.z, 2);
    }

    [Fact]
    public void J5_ShovedOffTheLadderTheBodyFallsAgain()
    {
        Player player = Start(_root);
        Use();
        Climb(1f, 60);
        Assert.True(player.transform.position.y > Ground + 0.5f);

        // Moving the body 2 m away from the ladder must restore gravity and let it fall back to
        // the ground.
        player.transform.position += new Vector3(0f, 0f, 2f);
        World.Step(100);

        Assert.True(player.GetComponent<Rigidbody>().useGravity);
        Assert.True(player.IsOnGround());
        Assert.Equal(Ground, player.transform.position.y, 2);
    }

    [Fact]
    public void J5_UseInBuildModeAimedAtTheLadderMounts()
    {
        Player player = Start(_root);
        // With the hammer equipped the player is in place mode, yet Use aimed at the ladder still
        // mounts.
        StandIn.Input.Equip(ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData);
        Assert.True(player.InPlaceMode());
        Use();
        Climb(1f, 50);
        Assert.True(player.transform.position.y > Ground + 0.7f);
    }

    [Fact]
    public void J5_RefusalsAreShownAndClimbingOffStopsTheClimbLive()
    {
        Player player = Start(_root);
        // At 2.3 m from the wall the hover text asks the player to move closer, and Use is refused
        // with the reach message.
        player.transform.position = new Vector3(0f, Ground, Wall + 2.3f);
        World.Step(2);
        Assert.EndsWith("\nMove closer to climb", Screen.Hovered.GetComponentInParent<Hoverable>().GetHoverText());
        Use();
        Climb(1f, 20);
        Assert.Equal(Words("$cl_msg_reach"), Last);

        // Half-way up nothing is within a step: Use keeps the climb and says why.
        player.transform.position = new Vector3(0f, Ground, Wall + 1f);
        World.Step(30);
        Use();
        Climb(1f, 60);
        // A short Use partway up, with no landing in reach, keeps the climb and posts the
        // no-landing message. Climbing on afterwards lifts the player at least another 0.2 m.
        Use(5);
        Assert.Equal(Words("$cl_msg_nolanding"), Last);
        float held = player.transform.position.y;
        Assert.True(held > Ground + 1f);
        Climb(1f, 20);
        Assert.True(player.transform.position.y > held + 0.2f);

        // Switching ClimbingEnabled off while climbing drops the player within 60 frames. A later
        // Use is refused with the disabled message and leaves the player at ground height.
        World.Plugin.Config.Bind("General", "ClimbingEnabled", true, "").Value = false;
        World.Step(60);
        Assert.True(player.IsOnGround());
        Use();
        Climb(1f, 30);
        Assert.Equal(Words("$cl_msg_disabled"), Last);
        Assert.Equal(Ground, player.transform.position.y, 2);
    }

    [Fact]
    public void J6_ClimbingSkillRisesAndLowersFastCostAndFromLevel20RunSlides()
    {
        Player player = Start(_root);
        Use();
        Climb(1f, 60);
        // The skill is found by its localized name. Sixty frames of climbing have raised it to
        // 0.25, and stamina is still 100.
        Skills.Skill skill = player.GetSkills().GetSkillList().Single(s => Words("$skill_" + (int)s.m_info.m_skill) == "Climbing");
        Assert.Equal(0.25f, skill.m_level);
        Assert.Equal(100f, player.GetStamina());

        // With Run held, a fast climb at the starting level costs 4.9 to 5 stamina a metre, and a
        // run down drops 0.2 to 0.3 m.
        StandIn.Input.Hold("Run");
        float cost = FastCost(player);
        Assert.InRange(Drop(player), 0.2f, 0.3f);
        // Raising the skill by 20 minus its level brings it to 20. The same run down then drops
        // 0.8 to 1 m, and the climb costs 4.65 to 4.8 a metre.
        player.RaiseSkill(skill.m_info.m_skill, 20f - skill.m_level);
        Assert.InRange(Drop(player), 0.8f, 1f);
        float skilled = FastCost(player);

        Assert.InRange(cost, 4.9f, 5f);
        Assert.InRange(skilled, 4.65f, 4.8f);
    }

    /// <summary>Stamina per metre of a fast climb up, once its last step is charged.</summary>
    static float FastCost(Player player)
    {
        float stamina = player.GetStamina(), height = player.transform.position.y;
        Climb(1f, 40);
        // Stamina spent divided by height gained over 40 climbing frames plus Climb's two settling
        // frames, so the last step's charge is counted.
        return (stamina - player.GetStamina()) / (player.transform.position.y - height);
    }

    /// <summary>How far a run downwards takes the climber in a fifth of a second.</summary>
    static float Drop(Player player)
    {
        float height = player.transform.position.y;
        // Ten frames of downward input; the height lost is returned.
        Climb(-1f, 10);
        return height - player.transform.position.y;
    }
}
