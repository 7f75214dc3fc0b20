/*
 * Keeps what the dig preview currently shows and decides whether a confirm may act on it. Show and
 * ShowNoTarget record a targeted or untargeted preview each frame; a call that changes nothing
 * only refreshes the frame, while a change replaces the content, restarts ShownSince and bumps
 * Version, which readers can compare to notice changes. Confirm requires a recent, long enough
 * shown, planned preview, and Matches checks a fresh plan against the shown one.
 */
namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    internal sealed class DigPreviewState
    {
        internal bool Visible { get; private set; }
        internal bool HasTarget { get; private set; }
        internal DigSize Size { get; private set; }
        internal DigFootprint Footprint { get; private set; }
        internal DigPlan Plan { get; private set; }
        internal bool Planned { get; private set; }
        internal ExcavationCommitRefusal Refusal { get; private set; }
        internal ExcavationAim Aim { get; private set; }
        internal string Line { get; private set; } = string.Empty;
        internal float ShownSince { get; private set; } = float.NaN;
        internal int LastFrame { get; private set; } = int.MinValue;
        internal int Version { get; private set; }

        internal void Show(DigSize size, DigFootprint footprint, bool planned, in DigPlan plan,
            ExcavationCommitRefusal refusal, string line, int frame, float now)
        {
            // Everything shown is compared, so a changed plan, refusal or line restarts the dwell
            // time Confirm waits for.
            bool unchanged = this.Visible && this.HasTarget && this.Size.Equals(size)
                && this.Footprint.Equals(footprint) && this.Planned == planned
                && this.Refusal == refusal && SamePlan(this.Plan, plan) && this.Line == line;
            this.Visible = true;
            this.HasTarget = true;
            this.Aim = ExcavationAim.Ok;
            this.LastFrame = frame;
            // An unchanged call keeps ShownSince, so the dwell keeps running across frames.
            if (unchanged)
            {
                return;
            }

            this.Size = size;
            this.Footprint = footprint;
            this.Planned = planned;
            this.Plan = plan;
            this.Refusal = refusal;
            this.Line = line;
            this.ShownSince = now;
            this.Version++;
        }

        internal void ShowNoTarget(DigSize size, ExcavationAim aim, string line, int frame, float now)
        {
            bool unchanged = this.Visible && !this.HasTarget && this.Size.Equals(size)
                && this.Aim == aim && this.Line == line;
            this.Visible = true;
            this.LastFrame = frame;
            if (unchanged)
            {
                return;
            }

            this.HasTarget = false;
            this.Planned = false;
            this.Plan = default;
            this.Size = size;
            this.Aim = aim;
            // An untargeted preview carries NotAimed and no plan, so Confirm refuses it.
            this.Refusal = ExcavationCommitRefusal.NotAimed;
            this.Line = line;
            this.ShownSince = now;
            this.Version++;
        }

        /// <summary>
        /// Changes only the text; ShownSince and the running dwell are kept.
        /// </summary>
        internal void Say(string line)
        {
            if (this.Line == line)
            {
                return;
            }

            this.Line = line;
            this.Version++;
        }

        internal void Touch(int frame)
        {
            this.LastFrame = frame;
        }

        internal void Hide()
        {
            if (!this.Visible)
            {
                return;
            }

            this.Visible = false;
            this.HasTarget = false;
            this.ShownSince = float.NaN;
            this.Version++;
        }

        /// <summary>
        /// Clears ShownSince, so Confirm refuses until a later Show or ShowNoTarget call that
        /// changes something, or follows Hide, sets it again.
        /// </summary>
        internal void Invalidate()
        {
            this.ShownSince = float.NaN;
            this.Version++;
        }

        internal ExcavationCommitRefusal Confirm(int frame, float now)
        {
            if (!this.Visible || !this.HasTarget || !this.Planned)
            {
                return ExcavationCommitRefusal.NoPreview;
            }

            // The last shown frame may be at most MaximumFrameAge frames old and not ahead of the
            // given frame.
            if (frame - this.LastFrame > ExcavationPreviewRules.MaximumFrameAge || frame < this.LastFrame)
            {
                return ExcavationCommitRefusal.NoPreview;
            }

            // The negated comparison also fails when now is NaN, so a non-finite clock never
            // confirms.
            if (!LadderRules.Finite(this.ShownSince) || !(now - this.ShownSince >= ExcavationPreviewRules.ConfirmDwellSeconds))
            {
                return ExcavationCommitRefusal.NoPreview;
            }

            return ExcavationCommitRefusal.None;
        }

        internal bool Matches(in DigPlan fresh)
        {
            return this.Planned && this.Plan.Status == ExcavationStatus.Ready
                && fresh.Status == ExcavationStatus.Ready
                && SamePlan(this.Plan, fresh);
        }

        /// <summary>
        /// Bottoms are compared within the tolerance except for Refused plans, whose datum may be
        /// NaN and would never compare equal.
        /// </summary>
        private static bool SamePlan(DigPlan a, DigPlan b)
        {
            return a.Footprint.Equals(b.Footprint) && a.Status == b.Status
                && a.Refusal == b.Refusal && a.LoweredVertices == b.LoweredVertices
                && (a.Status == ExcavationStatus.Refused
                    || System.Math.Abs(a.Bottom - b.Bottom) <= ExcavationPlanner.LevelTolerance);
        }
    }
}
