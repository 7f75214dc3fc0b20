using System;
using RenroNor.Ladders;
namespace RenroNor.ConcernedLadders.Domain
{
    /// <summary>
    /// Pure rules for climbing input and run handling, with no game types, so they can be checked
    /// without the engine.
    /// </summary>
    internal static class ClimbControls
    {
        // Below this horizontal separation of the ground ends two runs are one
        // column.
        internal const Single SameLine = 0.02f;

        // Least dot product of the standing sides for the same heading.
        internal const Single SameHeading = 0.999f;

        // Tolerance on the feet height at the run's ends.
        internal const Single Slack = 0.05f;

        // Jump outranks drop, drop outranks use; nothing counts without
        // gameplay focus.
        internal static ClimbAction Resolve(Boolean gameplayFocus, Boolean jump, Boolean drop, Boolean use, Boolean buildModeOwnsUse)
        {
            if (!gameplayFocus)
            {
                return ClimbAction.None;
            }
            if (jump)
            {
                return ClimbAction.Jump;
            }
            if (drop)
            {
                return ClimbAction.Drop;
            }
            // While the player holds a build tool the build mode owns the use key.
            if (use && !buildModeOwnsUse)
            {
                return ClimbAction.Use;
            }
            return ClimbAction.None;
        }

        // Only an attack in place mode with a build tool is the game's build action.
        internal static Boolean IsNativeBuildAction(Boolean placeMode, Boolean holdsBuildTool, Boolean inAttack)
            => placeMode && holdsBuildTool && inAttack;

        // The body parts the game's own animation owns: both arms and the upper
        // body while interacting, the right arm while a build tool is out.
        internal static NativeActionParts Ownership(Boolean interacting, Boolean buildToolOut)
        {
            if (!interacting)
            {
                return buildToolOut ? NativeActionParts.RightArm : NativeActionParts.None;
            }
            return NativeActionParts.LeftArm | NativeActionParts.RightArm | NativeActionParts.UpperBody;
        }

        // Adopt a refreshed run only when it is the same climb: the same line
        // along which the ground ends, turned the same way, the same width and
        // rung pitch, and the feet still within the run's reach.
        internal static Boolean CanAdoptRun(
            in LadderGeometry current,
            in LadderGeometry refreshed,
            Single feetHeight,
            Single lowestHang)
        {
            if (!refreshed.IsClimbable || !ClimbPolicy.Finite(feetHeight) || !ClimbPolicy.Finite(lowestHang))
            {
                return false;
            }
            if (current.Bottom.HorizontalDistanceTo(refreshed.Bottom) > SameLine)
            {
                return false;
            }
            // Compares only the horizontal parts of the standing sides; 0.999 allows about 2.6
            // degrees of turn.
            if (current.StandingSide.X * refreshed.StandingSide.X + current.StandingSide.Z * refreshed.StandingSide.Z < SameHeading)
            {
                return false;
            }
            if (Math.Abs(current.Width - refreshed.Width) > 0.01f || Math.Abs(current.RungPitch - refreshed.RungPitch) > 0.001f)
            {
                return false;
            }
            // Example: with lowestHang 1.0 and a refreshed top at 5.0, feet from 0.95 to 5.05 are
            // accepted.
            return feetHeight >= lowestHang - Slack && feetHeight <= refreshed.Top.Y + Slack;
        }

        // Which section of the run holds the hand: the hand height is clamped
        // into the run, and the highest section whose span holds it wins;
        // -1 when none does.
        internal static Int32 SupportingSection(
            Single handHeight,
            Single runBottom,
            Single runTop,
            Single[] sectionBottoms,
            Single[] sectionTops)
        {
            if (!ClimbPolicy.Finite(handHeight) || sectionBottoms.Length != sectionTops.Length)
            {
                return -1;
            }
            // A hand just above or below the run is still held by its end section.
            Single height = Math.Min(Math.Max(handHeight, runBottom), runTop);
            Int32 best = -1;
            for (Int32 i = 0; i < sectionBottoms.Length; i++)
            {
                if (height < sectionBottoms[i] - 0.001f || height > sectionTops[i] + 0.001f)
                {
                    continue;
                }
                // Where two sections meet, both spans hold the joint height within 0.001, and the
                // higher one wins.
                if (best < 0 || sectionBottoms[i] > sectionBottoms[best])
                {
                    best = i;
                }
            }
            return best;
        }

        // Per axis, the residual velocity survives only in the command's
        // direction, and never faster than the command.
        internal static void SurvivingCommand(
            Single vx, Single vy, Single vz,
            Single cx, Single cy, Single cz,
            out Single sx, out Single sy, out Single sz)
        {
            sx = Surviving(vx, cx);
            sy = Surviving(vy, cy);
            sz = Surviving(vz, cz);
        }

        private static Single Surviving(Single velocity, Single command)
        {
            if (!ClimbPolicy.Finite(velocity) || !ClimbPolicy.Finite(command) || command == 0f)
            {
                return 0f;
            }
            Single sign = command > 0f ? 1f : -1f;
            // Example: velocity 3 with command 2 gives 2; velocity -1 with command 2 gives 0; any
            // velocity with command 0 gives 0.
            return sign * Math.Min(Math.Abs(command), Math.Max(0f, velocity * sign));
        }
    }
    // A drop fires once per key press: a key still held from before arming
    // never fires it, and losing gameplay focus clears a pending press.
    internal sealed class DropTrigger
    {
        // No drop may fire until the key has come up.
        internal void Arm(Boolean crouchHeld)
        {
            // A key already down when arming leaves the trigger unarmed until the key is released.
            _armed = !crouchHeld;
            _pending = false;
        }
        internal void Observe(Boolean crouchHeld, Boolean gameplayFocus)
        {
            if (!gameplayFocus)
            {
                _pending = false;
            }
            if (!crouchHeld)
            {
                _armed = true;
                return;
            }
            if (!gameplayFocus)
            {
                // While out of focus a held key disarms, so a press that started during a menu
                // cannot drop the player after it closes.
                _armed = false;
            }
        }
        internal void Press(Boolean pressedDown, Boolean gameplayFocus)
        {
            if (pressedDown && gameplayFocus && _armed)
            {
                _pending = true;
            }
        }
        internal Boolean Take(Boolean nativeCrouchEdge)
        {
            // The game's own crouch edge and a press recorded here both count, but only once:
            // firing disarms until the key is released.
            Boolean fire = nativeCrouchEdge || _pending;
            _pending = false;
            if (!fire || !_armed)
            {
                return false;
            }
            _armed = false;
            return true;
        }
        internal Boolean Pending
        {
            get => _pending;
        }
        internal Boolean Armed
        {
            get => _armed;
        }

        private Boolean _armed;
        private Boolean _pending;
    }
}
