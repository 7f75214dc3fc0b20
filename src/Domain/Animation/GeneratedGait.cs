// Stands in for generated data: the real file is written from the gait's Blender source, which is
// not in this tree. Until it is, the climb uses the hand-set defaults.
namespace RenroNor.ConcernedLadders.Domain.Animation;

internal static class GeneratedGait
{
    /// <summary>
    /// The GaitShape defaults, which already hold complete up and down loops.
    /// </summary>
    internal static GaitShape Shape() => new();

    /// <summary>
    /// None of its own, so ClimbTuning falls back to DefaultTransitions for every kind.
    /// </summary>
    internal static TransitionAction[] Transitions() => [];
}
