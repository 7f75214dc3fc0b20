/*
 * Pure rules decide whether a body can grab a ladder run, which gait it climbs with, what that
 * gait costs and which way the body leaves the run. ChestReach and TopStepReach measure distances,
 * MountReach combines them and InReach checks the result against MaxReach. SelectGait prices one
 * step through StepCost, which uses StaminaPerMetre, StepSpeed and SpeedOf. ClimbLedger is used in
 * two steps: Plan records a step before the motion, and Settle turns the height actually reached
 * into stamina and whole skill metres. Settle consumes the plan, so each plan is charged at most
 * once.
 */
namespace RenroNor.ConcernedLadders.Domain;

/// <summary>Pure helpers for the Concerned Ladders grip.</summary>
internal static class ClimbPolicy
{
    /// <summary>
    /// Largest distance that InReach accepts for the values returned by ChestReach, TopStepReach or
    /// MountReach.
    /// </summary>
    internal const float MaxReach = 1.5f;
    internal const float AirHorizontalLimit = 1f;
    internal const float AirVerticalLimit = 0.25f;
    internal const float ChestFraction = 0.72f;
    internal const float GripFraction = 0.85f;
    /// <summary>
    /// A sideways offset within this half width counts as zero lateral distance in the reach
    /// checks.
    /// </summary>
    internal const float RungHalfWidth = 0.31f;
    /// <summary>
    /// Extra clearance beyond the capsule radius, so a lane sits just off the face.
    /// </summary>
    internal const float LaneGap = 0.06f;
    internal const float NormalSpeed = 0.9f;
    internal const float FastSpeed = 1.2f;
    internal const float SlideSpeed = 4.5f;
    /// <summary>
    /// Costs are per second and are turned into costs per metre by dividing by the gait's speed.
    /// Fast costs 6 / 1.2 = 5 per metre, and Slide costs 2 / 4.5 ≈ 0.44 per metre.
    /// </summary>
    internal const float FastStaminaPerSecond = 6f;
    internal const float SlideStaminaPerSecond = 2f;
    /// <summary>
    /// At learned level 100 every cost is multiplied by 0.75.
    /// </summary>
    internal const float MaximumStaminaSaving = 0.25f;
    internal const float SlideUnlockLevel = 20f;
    internal const float SkillFactorPerMetre = 0.25f;
    internal const float RemountDelay = 0.4f;
    internal const float JumpDepartureSpeed = 3.2f;
    internal const float ReleasePushSpeed = 1f;
    internal const float TopEntryBelow = 0.3f;
    internal const float SwimRiseLimit = 1.2f;

    internal static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>
    /// Compares the depth with the midpoint of the two faces, and a tie goes to Front. Example:
    /// with back -0.1 and front 0.1, a depth of 0 is Front.
    /// </summary>
    internal static LadderFace FaceOf(float depthAlongOutward, float backDepth, float frontDepth) =>
        depthAlongOutward >= (backDepth + frontDepth) * 0.5f ? LadderFace.Front : LadderFace.Rear;

    /// <summary>
    /// Returns the depth of the capsule's lane beside one face. Example: front 0.1 with radius 0.3
    /// gives 0.1 + 0.3 + 0.06 = 0.46, and back -0.1 gives -0.46.
    /// </summary>
    internal static float LaneDepth(LadderFace face, float radius, float backDepth, float frontDepth)
    {
        // Any out-of-bounds radius or face depth throws, instead of placing a lane at an absurd
        // depth.
        if (
            !Finite(radius)
            || radius < 0.05f
            || radius > 1f
            || !Finite(backDepth)
            || !Finite(frontDepth)
            || backDepth > frontDepth
            || frontDepth - backDepth > 0.6f
            || Math.Abs(backDepth) > 0.5f
            || Math.Abs(frontDepth) > 0.5f
        )
        {
            throw new ArgumentOutOfRangeException(
                nameof(radius),
                "The capsule and ladder faces must have bounded dimensions."
            );
        }

        return face == LadderFace.Front
            ? frontDepth + radius + LaneGap
            : backDepth - radius - LaneGap;
    }

    /// <summary>
    /// Straight-line distance from the chest to the grabbable area. It combines three parts: the
    /// depth difference between run.ReachFrom and planeDepth, the sideways excess beyond
    /// RungHalfWidth, and how far the chest is below the first rung or above the top. Example:
    /// depth 0.5, offset 0.71 (excess 0.4) and 0.3 below the first rung give √0.5 ≈ 0.71, which is
    /// in reach.
    /// </summary>
    internal static float ChestReach(
        in Ladders.LadderGeometry run,
        Ladders.ClimbPoint chest,
        float planeDepth,
        float firstRungHeight
    )
    {
        if (!run.IsClimbable || !chest.IsFinite || !Finite(planeDepth) || !Finite(firstRungHeight))
        {
            // Infinity makes InReach fail, so invalid input never counts as reachable.
            return float.PositiveInfinity;
        }

        var depth = run.ReachFrom(chest) - planeDepth;
        var lateral = Math.Max(0f, run.SidewaysOffsetOf(chest) - RungHalfWidth);
        var firstRung = run.Bottom.Y + firstRungHeight;
        var highest = run.Top.Y;
        var vertical =
            chest.Y < firstRung ? firstRung - chest.Y
            : chest.Y > highest ? chest.Y - highest
            : 0f;
        return (float)Math.Sqrt(depth * depth + lateral * lateral + vertical * vertical);
    }

    internal static bool InReach(float reach) => Finite(reach) && reach <= MaxReach;

    /// <summary>
    /// Only counts when the feet are between 0.3 below and 0.75 above the top. Height is not part
    /// of the distance; only depth and sideways excess are.
    /// </summary>
    internal static float TopStepReach(
        in Ladders.LadderGeometry run,
        Ladders.ClimbPoint feet,
        float planeDepth
    )
    {
        if (
            !run.IsClimbable
            || !feet.IsFinite
            || !Finite(planeDepth)
            || feet.Y < run.Top.Y - TopEntryBelow
            || feet.Y > run.Top.Y + 0.75f
        )
        {
            return float.PositiveInfinity;
        }

        var depth = run.ReachFrom(feet) - planeDepth;
        var lateral = Math.Max(0f, run.SidewaysOffsetOf(feet) - RungHalfWidth);
        return (float)Math.Sqrt(depth * depth + lateral * lateral);
    }

    internal static float MountReach(
        in Ladders.LadderGeometry run,
        Ladders.ClimbPoint feet,
        Ladders.ClimbPoint chest,
        float planeDepth,
        float firstRungHeight,
        bool supported
    )
    {
        var chestReach = ChestReach(run, chest, planeDepth, firstRungHeight);
        // When supported, the nearer of the two reaches wins, so standing at the top can mount
        // even when the chest is far away.
        return supported
            ? Math.Min(chestReach, TopStepReach(run, feet, planeDepth))
            : chestReach;
    }

    /// <summary>
    /// Feet height at which a grip this far above the feet reaches the first rung. Example: bottom
    /// 0, first rung 0.17 and grip 1.5 give -1.33.
    /// </summary>
    internal static float LowestHang(float bottom, float firstRungHeight, float gripHeight) =>
        bottom + firstRungHeight - gripHeight;

    /// <summary>
    /// Clamps the feet between lowestHang and top. If lowestHang is above top, lowestHang wins.
    /// </summary>
    internal static float GrabHeight(float feet, float lowestHang, float top) =>
        Math.Max(lowestHang, Math.Min(top, feet));

    internal static bool AirAlignmentAllowed(float horizontal, float vertical) =>
        Finite(horizontal)
        && Finite(vertical)
        && horizontal <= AirHorizontalLimit
        && Math.Abs(vertical) <= AirVerticalLimit;

    /// <summary>
    /// Same as the air check, except that swimming may rise up to 1.2 above the target. Dropping
    /// below is still limited to 0.25.
    /// </summary>
    internal static bool SwimAlignmentAllowed(float horizontal, float vertical) =>
        Finite(horizontal)
        && Finite(vertical)
        && horizontal <= AirHorizontalLimit
        && vertical >= -AirVerticalLimit
        && vertical <= SwimRiseLimit;

    /// <summary>
    /// A NaN or positive cooldown blocks admission.
    /// </summary>
    internal static bool MayAdmit(bool owned, bool free, bool overlayOpen, float cooldown) =>
        owned && free && !overlayOpen && Finite(cooldown) && cooldown <= 0f;

    /// <summary>
    /// Saving grows linearly with the level, clamped to 0..100. Level 40 gives 0.1, and NaN gives
    /// no saving.
    /// </summary>
    internal static float StaminaSaving(float learnedLevel)
    {
        if (!Finite(learnedLevel))
        {
            return 0f;
        }

        var level = Math.Max(0f, Math.Min(100f, learnedLevel));
        return MaximumStaminaSaving * level / 100f;
    }

    internal static bool SlideUnlocked(float learnedLevel) =>
        Finite(learnedLevel) && learnedLevel >= SlideUnlockLevel;

    internal static float SpeedOf(ClimbGait gait) =>
        gait switch
        {
            ClimbGait.Normal => NormalSpeed,
            ClimbGait.Fast => FastSpeed,
            ClimbGait.Slide => SlideSpeed,
            _ => 0f,
        };

    /// <summary>
    /// Normal and Hold cost nothing. The rate check also prevents dividing by Hold's zero speed.
    /// Example: Fast at level 40 costs 5 × 0.9 = 4.5 per metre.
    /// </summary>
    internal static float StaminaPerMetre(ClimbGait gait, float learnedLevel)
    {
        var rate = gait switch
        {
            ClimbGait.Fast => FastStaminaPerSecond,
            ClimbGait.Slide => SlideStaminaPerSecond,
            _ => 0f,
        };
        return rate <= 0f ? 0f : rate / SpeedOf(gait) * (1f - StaminaSaving(learnedLevel));
    }

    /// <summary>
    /// Zero or NaN input holds. Without run, or with invalid stamina, seconds or costScale, the
    /// gait is Normal. Otherwise it requests Slide when descending and unlocked, and Fast in every
    /// other case, descents included. It falls back to Normal if the stamina does not cover the
    /// step.
    /// </summary>
    internal static ClimbGait SelectGait(
        float input,
        bool run,
        float learnedLevel,
        float stamina,
        float seconds,
        float costScale = 1f
    )
    {
        if (!Finite(input) || input == 0f)
        {
            return ClimbGait.Hold;
        }

        if (
            !run
            || !Finite(stamina)
            || !Finite(seconds)
            || seconds <= 0f
            || !Finite(costScale)
            || costScale < 0f
        )
        {
            return ClimbGait.Normal;
        }

        var requested = input < 0f && SlideUnlocked(learnedLevel)
            ? ClimbGait.Slide
            : ClimbGait.Fast;
        var cost = StepCost(requested, input, learnedLevel, seconds) * costScale;
        // Stamina must be strictly greater than the cost. Example: Fast, input 1, level 0 and 0.1
        // s cost 5 × 1.2 × 0.1 = 0.6, so a stamina of exactly 0.6 gives Normal.
        return stamina > cost ? requested : ClimbGait.Normal;
    }

    /// <summary>
    /// Cost per metre × absolute speed × seconds. Non-finite or non-positive seconds cost nothing.
    /// </summary>
    internal static float StepCost(
        ClimbGait gait,
        float input,
        float learnedLevel,
        float seconds
    ) =>
        StaminaPerMetre(gait, learnedLevel)
        * Math.Abs(StepSpeed(gait, input))
        * (Finite(seconds) && seconds > 0f ? seconds : 0f);

    /// <summary>
    /// Slide ignores the input's size and always moves down at SlideSpeed. Normal and Fast scale by
    /// the input, so its sign gives the direction.
    /// </summary>
    internal static float StepSpeed(ClimbGait gait, float input) =>
        gait switch
        {
            ClimbGait.Slide => -SlideSpeed,
            ClimbGait.Hold => 0f,
            _ => SpeedOf(gait) * input,
        };

    internal static void DepartureDirection(
        float moveX,
        float moveZ,
        float outwardX,
        float outwardZ,
        out float x,
        out float z
    )
    {
        // Non-finite input is treated as no input, so the outward direction is used.
        var length =
            Finite(moveX) && Finite(moveZ)
                ? (float)Math.Sqrt(moveX * moveX + moveZ * moveZ)
                : 0f;
        // Move input of length 0.15 or less is ignored in favour of outward.
        if (length > 0.15f)
        {
            x = moveX / length;
            z = moveZ / length;
            // Input whose dot product with outward is -0.5 or less is replaced by outward.
            // Example: move (0,-1) with outward (0,1) gives -1, so the body leaves along (0,1).
            if (x * outwardX + z * outwardZ > -0.5f)
            {
                return;
            }
        }

        x = outwardX;
        z = outwardZ;
    }
}

/// <summary>Settles one planned climb from observed vertical motion.</summary>
internal sealed class ClimbLedger
{
    ClimbGait _gait;
    float _planned;
    float _start;
    /// <summary>
    /// Holds -1, 0 or 1. Multiplying the observed height change by it makes progress in the planned
    /// direction positive, going up or down.
    /// </summary>
    float _direction;
    bool _pending;

    /// <summary>
    /// Climbed metres below one whole metre, carried from one settle to the next for Normal and
    /// Fast only.
    /// </summary>
    internal float CarriedMetres { get; private set; }
    internal bool Pending => _pending;

    /// <summary>
    /// Non-finite input drops any earlier plan. Planned travel is capped at 1 metre, and only a
    /// moving gait with travel is left pending.
    /// </summary>
    internal void Plan(ClimbGait gait, float startHeight, float plannedTravel)
    {
        if (!ClimbPolicy.Finite(startHeight) || !ClimbPolicy.Finite(plannedTravel))
        {
            Discard();
            return;
        }

        _gait = gait;
        _start = startHeight;
        _direction = Math.Sign(plannedTravel);
        _planned = Math.Min(Math.Abs(plannedTravel), 1f);
        _pending = gait != ClimbGait.Hold && _planned > 0f;
    }

    internal void Settle(
        float observedHeight,
        float learnedLevel,
        out float stamina,
        out int skillMetres
    )
    {
        stamina = 0f;
        skillMetres = 0;
        if (!_pending)
        {
            return;
        }

        // The plan is consumed before the height is checked, so a bad observation still ends it.
        _pending = false;
        if (!ClimbPolicy.Finite(observedHeight))
        {
            return;
        }

        // Example: start 10, direction -1, planned 0.5. Observed 9.7 gives 0.3, and 9.2 gives
        // min(0.8, 0.5) = 0.5. A move against the plan gives a negative value, which charges
        // nothing.
        var vertical = Math.Min((observedHeight - _start) * _direction, _planned);
        if (vertical <= 0f)
        {
            return;
        }

        // Slide costs stamina but earns no skill. Normal earns skill at zero stamina cost.
        stamina = ClimbPolicy.StaminaPerMetre(_gait, learnedLevel) * vertical;
        if (_gait == ClimbGait.Normal || _gait == ClimbGait.Fast)
        {
            CarriedMetres += vertical;
            // Example: carried 0.7 + 0.5 = 1.2 yields 1 skill metre and keeps 0.2.
            skillMetres = (int)Math.Floor(CarriedMetres);
            CarriedMetres -= skillMetres;
        }
    }

    /// <summary>
    /// Leaves CarriedMetres alone; only Reset clears it.
    /// </summary>
    internal void Discard()
    {
        _pending = false;
        _planned = 0f;
    }

    internal void Reset()
    {
        Discard();
        CarriedMetres = 0f;
    }
}
