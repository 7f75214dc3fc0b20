using System;
using RenroNor.Ladders;

namespace RenroNor.ConcernedLadders.Domain
{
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
            float height = Math.Min(Math.Max(handHeight, runBottom), runTop);
            int supporting = -1;
            for (int i = 0; i < sectionBottoms.Length; i++)
                if (height >= sectionBottoms[i] - 0.001f && height <= sectionTops[i] + 0.001f)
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
}
