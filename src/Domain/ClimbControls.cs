using System;
using RenroNor.Ladders;

namespace RenroNor.ConcernedLadders.Domain
{
    internal enum ClimbAction { None, Jump, Drop, Use }

    /// <summary>
    /// Flags combine. UpperBody is Torso and Shoulders together, with neither arm.
    /// </summary>
    [Flags]
    internal enum NativeActionParts
    {
        None = 0,
        LeftArm = 1 << 0,
        Torso = 1 << 1,
        RightArm = 1 << 2,
        Shoulders = 1 << 3,
        UpperBody = Torso | Shoulders
    }

    // Pure rules behind every ladder input: which action this frame means, when a dismount may be asked of the game, and which parts of the body a
    // native action may take. Kept away from Unity so they can be checked on their own.
    internal static class ClimbControls
    {
        // How far a refreshed run's foot may move and how closely its facing must agree for it to count as the same ladder.
        internal const float SameLine = 0.02f;
        /// <summary>
        /// A cosine of 0.999 allows about 2.6 degrees between the two facings.
        /// </summary>
        internal const float SameHeading = 0.999f;
        // The height tolerance around the run a climber may stand in when the run is adopted.
        internal const float Slack = 0.05f;

        // Only gameplay controls are considered at all - chat, console and dialogue own the keys they are typing into.
        internal static ClimbAction Resolve(bool gameplayFocus, bool jump, bool drop, bool use, bool buildModeOwnsUse)
        {
            if (!gameplayFocus) return ClimbAction.None;
            // When several are pressed in one frame, jump beats drop and drop beats use.
            if (jump) return ClimbAction.Jump;
            if (drop) return ClimbAction.Drop;
            // A use press that build mode owns gives no action rather than falling through.
            if (use && !buildModeOwnsUse) return ClimbAction.Use;
            return ClimbAction.None;
        }

        // A use press with nothing hovered dismounts, except on the frame the mount itself happened.
        internal static bool UseAsksDismount(bool mountFrame, bool hoversInteractable)
        {
            return !mountFrame && !hoversInteractable;
        }

        // Interact is held back on the departure frame, and on the dismount's use frame when that use is routed once.
        internal static bool HoldsBackInteract(int frame, int departFrame, int dismountUseFrame, bool routeUseOnce)
        {
            return frame == departFrame || (routeUseOnce && frame == dismountUseFrame);
        }

        // A build action is running only while in place mode, holding the build tool and attacking.
        internal static bool IsNativeBuildAction(bool placeMode, bool holdsBuildTool, bool inAttack)
        {
            return placeMode && holdsBuildTool && inAttack;
        }

        // Outside an interaction only the build tool takes a part of the body, the right arm; inside one the interaction owns both arms and the upper body.
        internal static NativeActionParts Ownership(bool interacting, bool buildToolOut)
        {
            if (!interacting) return buildToolOut ? NativeActionParts.RightArm : NativeActionParts.None;
            return NativeActionParts.LeftArm | NativeActionParts.RightArm | NativeActionParts.UpperBody;
        }

        // Whether a refreshed description of the ladder may replace the current one: same line, same facing, same width and pitch, and the climber still
        // within its span.
        internal static bool CanAdoptRun(in LadderGeometry current, in LadderGeometry refreshed, float feetHeight, float lowestHang)
        {
            if (!refreshed.IsClimbable || !ClimbPolicy.Finite(feetHeight) || !ClimbPolicy.Finite(lowestHang)) return false;
            // The foot may shift by at most 2 cm.
            if (current.Bottom.HorizontalDistanceTo(refreshed.Bottom) > SameLine) return false;
            // Signed cosine with the shared heading constant.
            if (current.StandingSide.X * refreshed.StandingSide.X
                + current.StandingSide.Z * refreshed.StandingSide.Z < SameHeading) return false;
            // Width must agree within 1 cm and rung pitch within 1 mm.
            if (Math.Abs(current.Width - refreshed.Width) > 0.01f
                || Math.Abs(current.RungPitch - refreshed.RungPitch) > 0.001f) return false;
            // The span runs from the caller's lowest hang to the refreshed top, widened by Slack
            // at both ends.
            return feetHeight >= lowestHang - Slack && feetHeight <= refreshed.Top.Y + Slack;
        }

        // Which section holds the given height, clamped into the run first. Where two sections both claim it at their shared end, the one with the
        // greater bottom wins.
        internal static int SupportingSection(float handHeight, float runBottom, float runTop, float[] sectionBottoms, float[] sectionTops)
        {
            // Non-finite heights and arrays of unequal length give -1. Null arrays throw.
            if (!ClimbPolicy.Finite(handHeight) || sectionBottoms.Length != sectionTops.Length) return -1;
            float feet = Math.Min(Math.Max(handHeight, runBottom), runTop);
            int supporting = -1;
            for (int i = 0; i < sectionBottoms.Length; i++)
                if (feet >= sectionBottoms[i] - 0.001f && feet <= sectionTops[i] + 0.001f)
                    if (supporting < 0 || sectionBottoms[i] > sectionBottoms[supporting]) supporting = i;
            // -1 when no section covers the clamped height.
            return supporting;
        }

        // The part of each commanded component that the body's velocity still carries.
        internal static void SurvivingCommand(float vx, float vy, float vz,
            float cx, float cy, float cz, out float sx, out float sy, out float sz)
        {
            sx = Surviving(vx, cx);
            sy = Surviving(vy, cy);
            sz = Surviving(vz, cz);
        }

        static float Surviving(float velocity, float command)
        {
            // Command 2 keeps 1.5 with velocity 1.5, keeps 2 with velocity 3, and keeps 0 with
            // velocity -1. The result never exceeds the command nor points against it.
            if (!ClimbPolicy.Finite(velocity) || !ClimbPolicy.Finite(command) || command == 0f) return 0f;
            float sign = command > 0f ? 1f : -1f;
            return sign * Math.Min(Math.Abs(command), Math.Max(0f, velocity * sign));
        }
    }

    // Turns a crouch press into a single drop request. It is armed only once crouch has been released, and is cleared while the game does not have
    // gameplay focus, so a release elsewhere cannot complete it.
    internal sealed class DropTrigger
    {
        bool _armed, _pending;

        /// <summary>
        /// Arming while crouch is held leaves the trigger unarmed until release, so a crouch held
        /// from before cannot drop at once.
        /// </summary>
        internal void Arm(bool crouchHeld) { _armed = !crouchHeld; _pending = false; }

        internal void Observe(bool crouchHeld, bool gameplayFocus)
        {
            // Losing focus drops a pending press. A crouch held outside focus disarms, while a
            // release anywhere arms.
            if (!gameplayFocus) _pending = false;
            if (!crouchHeld) _armed = true;
            else if (!gameplayFocus) _armed = false;
        }

        internal void Press(bool pressedDown, bool gameplayFocus)
        {
            if (pressedDown && gameplayFocus && _armed) _pending = true;
        }

        internal bool Take(bool nativeCrouchEdge)
        {
            // A native crouch edge is a request on its own. Either kind is refused while unarmed,
            // and a pending press is used up either way.
            bool requested = nativeCrouchEdge || _pending;
            _pending = false;
            if (!requested || !_armed) return false;
            // A drop disarms until crouch is released again, so one press gives one drop.
            _armed = false;
            return true;
        }

        internal bool Pending { get { return _pending; } }
        internal bool Armed { get { return _armed; } }
    }

    internal static class ClimbPolicy
    {
        internal const float MaxReach = 1.5f;
        internal const float AirHorizontalLimit = 1f, AirVerticalLimit = 0.25f;
        internal const float ChestFraction = 0.72f;
        // Where the hand grips the rung, as a fraction of the body's height.
        internal const float GripFraction = 0.85f;
        // Half the width of a rung; a body further sideways than this is that much out of reach.
        internal const float RungHalfWidth = 0.31f;
        // The clearance kept between the body and the ladder's face.
        internal const float LaneGap = 0.06f;
        // Climbing speeds in metres per second.
        internal const float NormalSpeed = 0.9f, FastSpeed = 1.2f;
        internal const float SlideSpeed = 4.5f;
        internal const float FastStaminaPerSecond = 6f;
        internal const float SlideStaminaPerSecond = 2f;
        // The largest share of the stamina cost the skill can save, reached at level 100.
        internal const float MaximumStaminaSaving = 0.25f;
        // The skill level from which a downward run becomes a slide.
        internal const float SlideUnlockLevel = 20f;
        internal const float SkillFactorPerMetre = 0.25f;
        internal const float RemountDelay = 0.4f;
        internal const float JumpDepartureSpeed = 3.2f;
        internal const float ReleasePushSpeed = 1f;
        // A ladder is entered from its top once the feet are within this of the top.
        internal const float TopEntryBelow = 0.3f;
        // How far the ladder may sit above a swimming player before the mount is refused.
        internal const float SwimRiseLimit = 1.2f;
        internal static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// The midpoint of the two faces decides, and a depth exactly on it counts as the front.
        /// </summary>
        internal static LadderFace FaceOf(float depthAlongOutward, float backDepth, float frontDepth)
            => depthAlongOutward >= (backDepth + frontDepth) * 0.5f ? LadderFace.Front : LadderFace.Rear;

        internal static float LaneDepth(LadderFace face, float radius,
            float backDepth, float frontDepth)
        {
            // The body and the ladder's faces must lie within bounded ranges; anything else is a caller's error.
            if (!Finite(radius) || radius < 0.05f || radius > 1f
                || !Finite(backDepth) || !Finite(frontDepth) || backDepth > frontDepth
                || frontDepth - backDepth > 0.6f
                || Math.Abs(backDepth) > 0.5f || Math.Abs(frontDepth) > 0.5f)
                throw new ArgumentOutOfRangeException("radius", "The capsule and ladder faces must have bounded dimensions.");

            // Radius 0.3 with front depth 0.1 gives 0.1 + 0.3 + 0.06 = 0.46. The rear lane with
            // back depth -0.1 sits at -0.46.
            return face == LadderFace.Front
                ? frontDepth + radius + LaneGap
                : backDepth - radius - LaneGap;
        }

        internal static float ChestReach(in LadderGeometry run, ClimbPoint chest,
            float planeDepth, float firstRungHeight)
        {
            // Invalid input reads as infinitely far, which InReach always rejects.
            if (!run.IsClimbable || !chest.IsFinite || !Finite(planeDepth) || !Finite(firstRungHeight))
                return float.PositiveInfinity;
            float depth = run.ReachFrom(chest) - planeDepth;
            float lateral = Math.Max(0f, run.SidewaysOffsetOf(chest) - RungHalfWidth);
            // The distance from the chest to the climbable part of the run: depth off the rung plane, sideways past the rung's half width, and height
            // outside the span from the first rung to the top.
            float below = run.Bottom.Y + firstRungHeight, above = run.Top.Y;
            // With the bottom at 0, a first rung at 0.2 and the top at 3, a chest at 3.5 is 0.5
            // out of span and one at 0.1 is 0.1 out.
            float height = chest.Y < below ? below - chest.Y : chest.Y > above ? chest.Y - above : 0f;
            // Depth 0.3, no lateral offset and height 0.4 give a reach of 0.5, well inside
            // MaxReach.
            return (float)Math.Sqrt(depth * depth + lateral * lateral + height * height);
        }

        internal static bool InReach(float reach) => Finite(reach) && reach <= MaxReach;

        internal static float TopStepReach(in LadderGeometry run, ClimbPoint feet, float planeDepth)
        {
            // A top step counts only with the feet from 0.3 below the top to 0.75 above it. Height
            // is not part of this reach.
            if (!run.IsClimbable || !feet.IsFinite || !Finite(planeDepth)
                || feet.Y < run.Top.Y - TopEntryBelow || feet.Y > run.Top.Y + 0.75f) return float.PositiveInfinity;
            float depth = run.ReachFrom(feet) - planeDepth;
            float lateral = Math.Max(0f, run.SidewaysOffsetOf(feet) - RungHalfWidth);
            return (float)Math.Sqrt(depth * depth + lateral * lateral);
        }

        internal static float MountReach(in LadderGeometry run, ClimbPoint feet, ClimbPoint chest,
            float planeDepth, float firstRungHeight, bool supported)
        {
            float chestReach = ChestReach(run, chest, planeDepth, firstRungHeight);
            // When supported, the nearer of the chest and the top step decides.
            return supported ? Math.Min(chestReach, TopStepReach(run, feet, planeDepth)) : chestReach;
        }

        /// <summary>
        /// Bottom 0, first rung 0.25 and grip height 1.5 give -1.25, so the feet may hang below the
        /// run's foot.
        /// </summary>
        internal static float LowestHang(float bottom, float firstRungHeight, float gripHeight)
            => bottom + firstRungHeight - gripHeight;

        /// <summary>
        /// Clamps the feet into the span. If the lowest hang lies above the top, the lowest hang
        /// wins.
        /// </summary>
        internal static float GrabHeight(float feet, float lowestHang, float top)
            => Math.Max(lowestHang, Math.Min(top, feet));

        // Whether a body in the air is close enough to the ladder, horizontally and vertically, to be aligned onto it.
        internal static bool AirAlignmentAllowed(float horizontal, float vertical)
            => Finite(horizontal) && Finite(vertical)
                && horizontal <= AirHorizontalLimit && Math.Abs(vertical) <= AirVerticalLimit;

        // The same for a swimming body, which may also be further below the ladder, up to the rise limit.
        internal static bool SwimAlignmentAllowed(float horizontal, float vertical)
            => Finite(horizontal) && Finite(vertical)
                && horizontal <= AirHorizontalLimit && vertical >= -AirVerticalLimit
                && vertical <= SwimRiseLimit;

        /// <summary>
        /// A non-finite cooldown refuses admission.
        /// </summary>
        internal static bool MayAdmit(bool owned, bool free, bool overlayOpen, float cooldown)
            => owned && free && !overlayOpen && Finite(cooldown) && cooldown <= 0f;

        internal static float StaminaSaving(float learnedLevel)
        {
            if (!Finite(learnedLevel)) return 0f;
            // Levels outside 0 to 100 are clamped. Level 40 saves 0.25 * 0.4 = 0.1 of the cost.
            float level = Math.Max(0f, Math.Min(100f, learnedLevel));
            return MaximumStaminaSaving * level / 100f;
        }

        internal static bool SlideUnlocked(float learnedLevel)
            => Finite(learnedLevel) && learnedLevel >= SlideUnlockLevel;

        internal static float SpeedOf(ClimbGait gait)
        {
            switch (gait)
            {
                case ClimbGait.Normal: return NormalSpeed;
                case ClimbGait.Fast: return FastSpeed;
                case ClimbGait.Slide: return SlideSpeed;
                default: return 0f;
            }
        }

        internal static float StaminaPerMetre(ClimbGait gait, float learnedLevel)
        {
            // Cost per second over speed gives cost per metre. Fast at level 0 costs 6 / 1.2 = 5
            // per metre, and 3.75 at level 100. A slide costs 2 / 4.5, about 0.44. Normal and hold
            // are free.
            float baseRate = gait == ClimbGait.Slide ? 2f : gait == ClimbGait.Fast ? FastStaminaPerSecond : 0f;
            return baseRate <= 0f ? 0f : baseRate / SpeedOf(gait) * (1f - StaminaSaving(learnedLevel));
        }
        // Picks the gait a step may use; `costScale` scales the stamina the step must be able to pay.
        internal static ClimbGait SelectGait(float input, bool run, float learnedLevel, float stamina, float seconds, float costScale = 1f)
        {
            // No input, or a non-finite one, holds the climber still.
            if (!Finite(input) || input == 0f) return ClimbGait.Hold;
            // Without run, or with unusable stamina, time or scale, the step falls back to normal,
            // which costs nothing.
            if (!run || !Finite(stamina) || !Finite(seconds) || seconds <= 0f || !Finite(costScale) || costScale < 0f) return ClimbGait.Normal;
            // Only a downward run slides, and only once unlocked. An upward run is fast.
            var gait = input < 0f && SlideUnlocked(learnedLevel) ? ClimbGait.Slide : ClimbGait.Fast;
            // Stamina must exceed the cost strictly. Fast at full input and level 0 over 0.5 s
            // costs 5 * 1.2 * 0.5 = 3, so exactly 3 stamina falls back to normal.
            return stamina > StepCost(gait, input, learnedLevel, seconds) * costScale ? gait : ClimbGait.Normal;
        }

        /// <summary>
        /// Zero, negative or non-finite seconds cost nothing.
        /// </summary>
        internal static float StepCost(ClimbGait gait, float input, float learnedLevel, float seconds)
            => StaminaPerMetre(gait, learnedLevel) * Math.Abs(StepSpeed(gait, input))
                * (Finite(seconds) && seconds > 0f ? seconds : 0f);

        /// <summary>
        /// A slide moves down at 4.5 m/s whatever the input's size. Other gaits scale their speed
        /// by the input.
        /// </summary>
        internal static float StepSpeed(ClimbGait gait, float input)
            => gait == ClimbGait.Hold ? 0f : gait == ClimbGait.Slide ? -4.5f : SpeedOf(gait) * input;

        internal static void DepartureDirection(float moveX, float moveZ,
            float outwardX, float outwardZ, out float x, out float z)
        {
            float magnitude = Finite(moveX) && Finite(moveZ)
                ? (float)Math.Sqrt(moveX * moveX + moveZ * moveZ) : 0f;
            // Input of length 0.15 or less counts as none and departs straight outward.
            if (magnitude > 0.15f)
            {
                x = moveX / magnitude;
                z = moveZ / magnitude;
                // For a unit outward, input is kept unless it points 120 degrees or more away from
                // outward.
                if (x * outwardX + z * outwardZ > -0.5f) return;
            }
            x = outwardX;
            z = outwardZ;
        }
    }

    /// <summary>
    /// Plans a step before it is taken, then settles stamina and skill against the height actually
    /// reached.
    /// </summary>
    internal sealed class ClimbLedger
    {
        ClimbGait _gait;
        float _planned, _start, _direction;
        bool _pending;

        internal float CarriedMetres { get; private set; }
        internal bool Pending => _pending;

        internal void Plan(ClimbGait gait, float startHeight, float plannedTravel)
        {
            if (!ClimbPolicy.Finite(startHeight) || !ClimbPolicy.Finite(plannedTravel)) { Discard(); return; }
            _gait = gait; _start = startHeight; _direction = Math.Sign(plannedTravel);
            // A plan covers at most 1 m. Only a moving gait with some travel leaves anything to
            // settle.
            _planned = Math.Min(Math.Abs(plannedTravel), 1f); _pending = gait != ClimbGait.Hold && _planned > 0f;
        }

        internal void Settle(float observedHeight, float learnedLevel, out float stamina, out int skillMetres)
        {
            stamina = 0f; skillMetres = 0;
            // Settling clears the plan even when the height is unusable, so a plan is settled at
            // most once.
            if (!_pending) return; _pending = false;
            if (!ClimbPolicy.Finite(observedHeight)) return;
            // Only travel in the planned direction counts, capped at the plan. Start 2, planned
            // 0.5 up and observed 2.7 counts 0.5, while moving back counts nothing.
            float moved = Math.Min((observedHeight - _start) * _direction, _planned);
            if (moved <= 0f) return;
            stamina = ClimbPolicy.StaminaPerMetre(_gait, learnedLevel) * moved;
            // A slide earns no skill. Whole metres are paid out and the fraction carried, so 0.6
            // then 0.7 pays 1 and carries 0.3.
            if (_gait == ClimbGait.Normal || _gait == ClimbGait.Fast)
            {
                CarriedMetres += moved;
                skillMetres = (int)Math.Floor(CarriedMetres);
                CarriedMetres -= skillMetres;
            }
        }

        /// <summary>
        /// Discard keeps the carried fraction, and Reset also drops it.
        /// </summary>
        internal void Discard() { _pending = false; _planned = 0f; }
        internal void Reset() { Discard(); CarriedMetres = 0f; }
    }

    // A rung's height band and cross-section; the wood profile covers every height.
    internal readonly struct RungProfile
    {
        internal RungProfile(float bottomY, float topY, float halfHeight, float halfDepth, float radius)
        { BottomY = bottomY; TopY = topY; HalfHeight = halfHeight; HalfDepth = halfDepth; Radius = radius; }
        internal float BottomY { get; }
        internal float TopY { get; }
        internal float HalfHeight { get; }
        internal float HalfDepth { get; }
        // Zero for a box rung.
        internal float Radius { get; }
        internal bool Round => Radius > 0f;
        /// <summary>
        /// The band spans every float, so wood matches any height.
        /// </summary>
        internal static RungProfile Wood => new RungProfile(float.MinValue, float.MaxValue, 0.04f, 0.06f, 0f);
    }

    // One sampled state of a climb, as the presentation draws it.
    internal readonly struct ClimbPresentationFrame
    {
        internal const float RiseShare = 0.4f;

        internal ClimbPresentationFrame(int session, int discontinuity, int geometryRevision, long sample, float sampleTime,
            PresentedMotion motion, ClimbGait gait, float travel, float stepTravel, ClimbPoint feet, LadderGeometry run,
            LadderFace face, float rungPlane, float rungOrigin, int lastRung, float transition, ClimbPoint transitionFrom,
            ClimbPoint transitionTo, NativeActionParts nativeAction, bool hammerEquipped, bool menuHold, RungProfile[] profiles = null)
        {
            Session = session; Discontinuity = discontinuity; GeometryRevision = geometryRevision; Sample = sample; SampleTime = sampleTime;
            Motion = motion; Gait = gait; Travel = travel; StepTravel = stepTravel; Feet = feet; Run = run; Face = face;
            RungPlane = rungPlane; RungOrigin = rungOrigin; LastRung = lastRung;
            Transition = transition; TransitionFrom = transitionFrom; TransitionTo = transitionTo;
            NativeAction = nativeAction; HammerEquipped = hammerEquipped; MenuHold = menuHold; Profiles = profiles;
        }

        // The rung profiles along the run, when the run has its own; null means every rung is wood.
        // The profile whose band holds the height, falling back to wood.
        internal RungProfile[] Profiles { get; }
        /// <summary>
        /// Bands are matched in array order with 1 mm tolerance, so at a shared boundary the
        /// earlier profile wins.
        /// </summary>
        internal RungProfile ProfileAt(float worldY)
        {
            var profiles = Profiles;
            if (profiles != null)
                foreach (var profile in profiles)
                    if (worldY >= profile.BottomY - 0.001f && worldY < profile.TopY + 0.001f) return profile;
            return RungProfile.Wood;
        }

        internal int Session { get; }
        internal int Discontinuity { get; }
        internal int GeometryRevision { get; }
        internal long Sample { get; }
        internal float SampleTime { get; }
        internal PresentedMotion Motion { get; }
        internal ClimbGait Gait { get; }
        internal float Travel { get; }
        // The height the leg cycle steps on: `Travel` can go backwards at a switch while stepping holds.
        internal float StepTravel { get; }
        internal ClimbPoint Feet { get; }
        internal LadderGeometry Run { get; }
        internal LadderFace Face { get; }
        internal float RungPlane { get; }
        internal float RungOrigin { get; }
        internal int LastRung { get; }
        internal float Transition { get; }
        internal ClimbPoint TransitionFrom { get; }
        internal ClimbPoint TransitionTo { get; }
        // Which parts of the body a native action owns this frame.
        internal NativeActionParts NativeAction { get; }
        internal bool HammerEquipped { get; }
        internal bool MenuHold { get; }

        // The wood rung's half extents.
        internal static float HalfWidth => 0.31f; internal static float HalfHeight => 0.04f; internal static float HalfDepth => 0.06f;

        internal static int LastRungOf(float runHeight, float rungOrigin, float pitch)
        {
            // The index of the highest rung at or below the run's height, counted from the first rung; -1 when there is none.
            if (!ClimbPolicy.Finite(runHeight) || !ClimbPolicy.Finite(pitch) || pitch <= 0f || runHeight < rungOrigin) return -1;
            // Origin 0.2 and pitch 0.5 at height 2.4 give floor(4.4) = 4. The epsilon keeps a
            // height on a rung from rounding down to the one below.
            return (int)Math.Floor((runHeight - rungOrigin) / pitch + 0.0001f);
        }
    }

    // What a ladder's rails and rungs look like: their profiles and sizes. Rung `i` sits at `(i + 0.5) / 3`.
    internal readonly struct LadderStyle
    {
        internal const float OuterHalfWidth = 0.4f;
        // The depth of the rails' centre plane.
        internal const float RailPlane = 0.16f;

        internal LadderStyle(LadderProfile railProfile, float railWidth, float railDepth, LadderProfile rungProfile,
            float rungHalfHeight, float rungHalfDepth, float rungHalfLength)
        { RailProfile = railProfile; RailWidth = railWidth; RailDepth = railDepth; RungProfile = rungProfile;
          RungHalfHeight = rungHalfHeight; RungHalfDepth = rungHalfDepth; RungHalfLength = rungHalfLength; }

        internal static LadderStyle Wood
            => new LadderStyle(LadderProfile.Box, 0.12f, 0.14f, LadderProfile.Box, 0.04f, 0.06f, 0.31f);
        internal static LadderStyle Copper
            => new LadderStyle(LadderProfile.Stadium, 0.05f, RailPlane, LadderProfile.Round, 0.025f, 0.025f, 0.375f);
        internal static LadderStyle Iron
            => new LadderStyle(LadderProfile.Box, 0.04f, RailPlane, LadderProfile.Round, 0.02f, 0.02f, 0.38f);

        internal LadderProfile RailProfile { get; }
        internal float RailWidth { get; }
        internal float RailDepth { get; }
        internal LadderProfile RungProfile { get; }
        internal float RungHalfHeight { get; }
        internal float RungHalfDepth { get; }
        internal float RungHalfLength { get; }
        // A round rung's radius is its half height; a box rung has none.
        internal float RungRadius => RungProfile == LadderProfile.Round ? RungHalfHeight : 0f;
        /// <summary>
        /// For wood the rail centre is 0.4 - 0.06 = 0.34, the back 0.16 - 0.07 = 0.09 and the front
        /// 0.23.
        /// </summary>
        internal float RailCentre => OuterHalfWidth - RailWidth * 0.5f;
        internal float RailBack => RailPlane - RailDepth * 0.5f;
        internal float RailFront => RailPlane + RailDepth * 0.5f;

        /// <summary>
        /// Rung 0 sits at 1/6, and each next rung 1/3 higher.
        /// </summary>
        internal static float RungHeight(int index) => (index + 0.5f) * (1f / 3f);
    }

    internal readonly struct ProfileVertex
    {
        internal ProfileVertex(float a, float b, float normalA, float normalB, float distance)
        { A = a; B = b; NormalA = normalA; NormalB = normalB; Distance = distance; }
        internal float A { get; }
        internal float B { get; }
        internal float NormalA { get; }
        internal float NormalB { get; }
        internal float Distance { get; }
    }

    // The cross-section rings rails and rungs are swept from, with a normal and the distance walked along the ring at every vertex.
    internal static class LadderProfiles
    {
        internal const int RoundSegments = 16;

        internal static System.Collections.Generic.IReadOnlyList<ProfileVertex> Ring(
            LadderProfile profile, float width, float depth)
        {
            // Zero, negative or non-finite sizes throw.
            if (!LadderRules.Finite(width) || !LadderRules.Finite(depth) || width <= 0f || depth <= 0f)
                throw new ArgumentOutOfRangeException("width", "A profile needs a positive finite size.");

            var vertices = new System.Collections.Generic.List<ProfileVertex>();
            float halfWidth = width * 0.5f, halfDepth = depth * 0.5f;
            switch (profile)
            {
                case LadderProfile.Box:
                    float[,] corners = { { halfWidth, -halfDepth }, { halfWidth, halfDepth },
                        { -halfWidth, halfDepth }, { -halfWidth, -halfDepth } };
                    float[,] normals = { { 1f, 0f }, { 0f, 1f }, { -1f, 0f }, { 0f, -1f } };
                    float arc = 0f;
                    for (int i = 0; i < 4; i++)
                    {
                        int next = (i + 1) % 4;
                        float a = normals[i, 0], b = normals[i, 1];
                        // Each side gets its own two vertices with that side's normal, so corners
                        // stay sharp. A box gives 8 vertices, and for 0.12 by 0.14 the distance
                        // reaches the perimeter, 0.52.
                        vertices.Add(new ProfileVertex(corners[i, 0], corners[i, 1], a, b, arc));
                        arc += Length(corners[next, 0] - corners[i, 0], corners[next, 1] - corners[i, 1]);
                        vertices.Add(new ProfileVertex(corners[next, 0], corners[next, 1], a, b, arc));
                    }
                    break;

                case LadderProfile.Round:
                {
                    // The smaller half size is used, so an uneven size still gives a circle. There
                    // are 17 vertices, the last at distance 2 * pi * radius.
                    float radius = Math.Min(halfWidth, halfDepth);
                    // The first vertex again at the end, so the ring closes.
                    for (int i = 0; i <= RoundSegments; i++)
                    {
                        double angle = 2 * Math.PI * i / RoundSegments;
                        float x = (float)Math.Cos(angle), y = (float)Math.Sin(angle);
                        vertices.Add(new ProfileVertex(radius * x, radius * y, x, y, (float)(radius * angle)));
                    }
                    break;
                }

                case LadderProfile.Stadium:
                {
                    // The thinner half size is the radius of the round ends; the rest stretches the straight sides.
                    float radius = Math.Min(halfWidth, halfDepth), pull = Math.Max(0f, Math.Max(halfWidth, halfDepth) - radius);
                    // Caps are offset by pull along the longer axis. Copper rails, 0.05 by 0.16,
                    // get radius 0.025 and pull 0.055 along the depth.
                    bool deeper = halfDepth >= halfWidth;
                    int nSegments = 8;
                    var points = new System.Collections.Generic.List<ProfileVertex>(nSegments * 2 + 2);
                    float distance = 0f;
                    ProfileVertex? previous = null;
                    for (int side = 0; side < 2; side++)
                    {
                        float cap = side == 0 ? pull : -pull;
                        for (int i = 0; i <= nSegments; i++)
                        {
                            // Each cap is a half circle of 9 points, and the second starts half a
                            // turn later. The straight sides are the jumps between caps, counted
                            // into the distance.
                            double angle = (deeper ? 0.0 : -Math.PI / 2) + Math.PI * side + Math.PI * i / nSegments;
                            float x = (float)Math.Cos(angle), y = (float)Math.Sin(angle);
                            float a = radius * x + (deeper ? 0f : cap), b = radius * y + (deeper ? cap : 0f);
                            if (previous.HasValue) distance += Length(a - previous.Value.A, b - previous.Value.B);
                            var vertex = new ProfileVertex(a, b, x, y, distance);
                            points.Add(vertex);
                            previous = vertex;
                        }
                    }
                    var closing = points[0];
                    // Closes the ring along the last straight side, back to the first point.
                    distance += Length(closing.A - previous.Value.A, closing.B - previous.Value.B);
                    points.Add(new ProfileVertex(closing.A, closing.B, closing.NormalA, closing.NormalB, distance));
                    // The stadium returns its own list here rather than the shared one.
                    return points;
                }
                default: throw new ArgumentOutOfRangeException("profile", "Unknown profile.");
            }
            return vertices;
        }

        static float Length(float a, float b) => (float)Math.Sqrt(a * a + b * b);
    }
}
