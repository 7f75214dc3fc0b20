/*
 * Holds the writable tuning values for the climbing pose, with the gait shape and the transition
 * list both taken from GeneratedGait. Action looks a transition kind up in the tuned Transitions
 * array first and then in the default set, and it throws when neither list has that kind. Version
 * changes only through Bump. ReachLimit is the only constant, and every other value can be
 * reassigned at run time.
 */
using System;
using RenroNor.ConcernedLadders.Domain.Animation;

namespace RenroNor.ConcernedLadders.Runtime.Animation
{
    // Tunable values for the climbing pose.
    internal static class ClimbTuning
    {
        internal const float ReachLimit = 1.01f;

        // Finds the tuned transition of a kind, falling back to the defaults.
        internal static TransitionAction Action(TransitionKind kind)
        {
            // Tuned entries are searched first, so they win over defaults of the same kind. If the
            // array holds several entries of one kind, the first one is returned.
            foreach (TransitionAction action in Transitions)
            {
                if (action.Kind == kind) return action;
            }
            // The defaults are reached only when the tuned array has no entry of this kind.
            foreach (TransitionAction action in DefaultTransitions.All())
            {
                if (action.Kind == kind) return action;
            }
            // Reached only when neither the tuned list nor the default list has the kind, so
            // callers get an exception instead of a default value.
            throw new InvalidOperationException("No authored transition " + kind.ToString() + ".");
        }

        /// <summary>
        /// The private setter means only Bump can change Version. It starts at zero and goes up by
        /// one on each call.
        /// </summary>
        internal static int Version { get; private set; }

        internal static void Bump() { Version++; }

        /// <summary>
        /// Static initialisers run in textual order, so Gait is filled before the plain numbers and
        /// Transitions are filled further down.
        /// </summary>
        internal static GaitShape Gait = GeneratedGait.Shape();
        internal static float PelvisDrop = 0f;
        internal static float PelvisToward = 0.16f;
        internal static float Lean = 12f;
        internal static float SlideLean = 6f;
        internal static float SwayTilt = 3f;
        internal static float SwayShift = 0.03f;
        internal static float HandAbove = 0.055f;
        internal static float HandOut = 0.025f;
        internal static float HandSpan = 0.19f;
        internal static float HandFingerPitch = 70f;
        internal static float HandNormalSign = 1f;
        internal static float HandPalmAlong = 0.07f;
        internal static float HandPalmDepth = -0.01f;
        internal static float FootBallForward = 0.165f;
        internal static float FootAnkleHeight = 0.146f;
        internal static float HandWrapDegrees = 35f;
        internal static float PalmThickness = 0.02f;
        internal static float SoleThickness = 0.03f;
        internal static float FootAbove = 0.045f;
        internal static float FootOut = 0f;
        internal static float FootSpan = 0.128f;
        internal static float ElbowOut = 0.18f;
        internal static float ElbowSide = 0.08f;
        internal static float ElbowDown = 0.32f;
        internal static float KneeToward = 0.22f;
        internal static float KneeSide = 0.04f;
        internal static float KneeDown = 0.15f;
        internal static float RailFromBelow = 0.42f;
        internal static float RailBlend = 0.12f;
        internal static float RailBelowShoulder = 0.3f;
        internal static float RailSide = 0.34f;
        internal static float RailOut = 0.08f;
        internal static float ExitFold = 28f;
        internal static TransitionAction[] Transitions = GeneratedGait.Transitions();
        internal static float SquareHips = 1f;
        internal static float ProgressSmoothing = 0.05f;
        internal static float WeightRiseSeconds = 0.15f;
        internal static float SquareChest = 1f;
        internal static float KneeMidAscent = 1f;
        internal static float KneeAhead = 0.35f;
        internal static float TopHandsFree = 0.42f;
        internal static float TopHandsFreeSpan = 0.25f;
        internal static float LipOnto = 0.18f;
        internal static float FootOnto = 0.2f;
        internal static float TopApproachFrom = 1.15f;
        internal static float TopApproachSpan = 0.5f;
        internal static float TopApproachDrop = 0f;
        internal static float TopApproachToward = 0f;
        internal static float TopApproachLean = 0f;
        internal static float FadeFrom = 0.96f;
        /// <summary>
        /// All four diagnostic flags start switched off.
        /// </summary>
        internal static bool LogSnapDecisions = false;
        internal static bool TraceContacts = false;
        internal static bool LogLandingQueries = false;
        internal static bool LogFit = false;
    }
}
