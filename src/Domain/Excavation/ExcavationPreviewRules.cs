/*
 * Timing and input rules for the dig preview: which of two buttons counts as the press, and how
 * often terrain under the outline is read again.
 */
namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    internal static class ExcavationPreviewRules
    {
        internal const float SteadyRefreshSeconds = 0.25f;

        internal const float MinimumRefreshSeconds = 0.05f;

        internal const float ConfirmDwellSeconds = 0.2f;

        internal const int MaximumFrameAge = 2;

        internal const float LineLift = 0.05f;

        internal static ExcavationPress PressFor(bool primaryPressed, bool secondaryPressed)
        {
            // Pressing both buttons in the same frame counts as no press, like pressing neither.
            if (primaryPressed == secondaryPressed)
            {
                return ExcavationPress.None;
            }

            return primaryPressed ? ExcavationPress.Primary : ExcavationPress.Secondary;
        }

        internal static bool ShouldRefresh(bool targetChanged, float secondsSinceLastRead)
        {
            // A non-finite or negative elapsed time forces a read. Otherwise a target that moved
            // is read again after 0.05 s and a still one after 0.25 s.
            if (!LadderRules.Finite(secondsSinceLastRead) || secondsSinceLastRead < 0f)
            {
                return true;
            }

            float interval = targetChanged ? MinimumRefreshSeconds : SteadyRefreshSeconds;
            return secondsSinceLastRead >= interval;
        }
    }
}
