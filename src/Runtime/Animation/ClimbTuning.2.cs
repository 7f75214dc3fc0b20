/*
 * Holds every tuning value the climbing animation reads as mutable statics: pose offsets, limb
 * spans, rail and top-exit parameters, the gait shape, authored transitions and diagnostic
 * switches. Consumers can compare Version with a value they cached to notice that a tuning input
 * changed. Version moves only when a caller invokes Bump, so any code that rewrites one of these
 * fields must call Bump itself. Action resolves a transition by kind, checking the authored
 * Transitions first and the defaults second.
 */
using RenroNor.ConcernedLadders.Domain.Animation;
using UnityEngine;

namespace RenroNor.ConcernedLadders.Runtime.Animation
{
    /// <summary>
    /// Every number the climbing animation is built from.
    /// </summary>
    internal static class ClimbTuning
    {
        /// <summary>
        /// Incremented by <see cref="Bump"/> whenever a tuning input changes.
        /// </summary>
        internal static int Version { get; private set; }

        /// <summary>
        /// Bump is the only writer of Version. Assigning a field below does not call it, so a
        /// change made without Bump leaves Version unchanged and keeps any cache keyed on it stale.
        /// </summary>
        internal static void Bump()
        {
            Version++;
        }

        /// <summary>
        /// As a const this value is fixed when the code is built and cannot be retuned at runtime,
        /// unlike the static fields around it.
        /// </summary>
        internal const float ReachLimit = 1.01f;
        /// <summary>
        /// Built once, when the class is first used, from GeneratedGait.Shape(). Assigning a new
        /// shape replaces it for every later reader.
        /// </summary>
        internal static GaitShape Gait = GeneratedGait.Shape();

        /// <summary>
        /// The authored transition action of the given kind, falling back to the defaults.
        /// </summary>
        internal static TransitionAction Action(TransitionKind kind)
        {
            // An authored entry overrides a default of the same kind. Only the first match in each
            // array counts, so a later duplicate kind is never returned.
            foreach (var a in Transitions)
                if (a.Kind == kind) return a;
            // Reached only when no authored entry has this kind.
            foreach (var a in DefaultTransitions.All())
                if (a.Kind == kind) return a;
            // If neither array holds the kind, the lookup fails loudly rather than returning a
            // default(TransitionAction) with empty fields.
            throw new System.InvalidOperationException("No authored transition " + kind + ".");
        }

        /// <summary>
        /// The plain float fields from here on hold the pose and placement values. Each is read
        /// wherever it is used, so an assignment takes effect on the next read.
        /// </summary>
        internal static float PelvisDrop = 0f;
        internal static float PelvisToward = 0.16f;
        internal static float Lean = 12f;
        internal static float SlideLean = 6f;
        internal static float SwayTilt = 3f;
        internal static float SwayShift = 0.03f;
        internal static float HandAbove = 0.055f;
        internal static float HandOut = 0.025f;
        internal static float HandSpan = 0.19f;
        internal static float HandFingerPitch = 70.0f;
        internal static float HandNormalSign = 1.0f;
        internal static float HandPalmAlong = 0.07f;
        internal static float HandPalmDepth = -0.010f;
        internal static float FootBallForward = 0.165f;
        internal static float FootAnkleHeight = 0.146f;
        internal static float HandWrapDegrees = 35.0f;
        internal static float PalmThickness = 0.020f;
        internal static float SoleThickness = 0.030f;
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
        internal static float RailBelowShoulder = 0.30f;
        internal static float RailSide = 0.34f;
        internal static float RailOut = 0.08f;
        internal static float ExitFold = 28f;
        /// <summary>
        /// Action scans this array on every call. Replacing or editing it changes later lookups at
        /// once, while DefaultTransitions.All() still supplies any kind that is left out.
        /// </summary>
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
        internal static float FootOnto = 0.20f;
        internal static float TopApproachFrom = 1.15f;
        internal static float TopApproachSpan = 0.5f;
        internal static float TopApproachDrop = 0f;
        internal static float TopApproachToward = 0f;
        internal static float TopApproachLean = 0f;
        internal static float FadeFrom = 0.96f;

        /// <summary>
        /// The remaining flags are diagnostic switches and are all off by default.
        /// </summary>
        internal static bool LogSnapDecisions = false;

        /// <summary>Climb-only contact CSV
        /// (ladder_contact_trace.csv, time, root/hand/foot per frame, max 40000
        /// rows). Off by default — enabled for diagnosis runs only.</summary>
        internal static bool TraceContacts = false;

        /// <summary>
        /// Defaults to off, like the other diagnostic flags.
        /// </summary>
        internal static bool LogLandingQueries = false;

        /// <summary>
        /// Defaults to off, like the other diagnostic flags.
        /// </summary>
        internal static bool LogFit = false;
    }
}
