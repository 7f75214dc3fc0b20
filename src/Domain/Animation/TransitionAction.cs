/*
 * Holds one timed transition as tables sampled over progress 0–1, built through the nested
 * Builder. The Builder starts every table at a neutral value: limb and body weights 1; reach, body
 * offsets and lean 0; arcs zero. Its Weight, Reach, Body, BodyUp, BodyToward and Lean calls each
 * overwrite one table from keys, while Arc adds pulses on top, and Build hands back that same
 * instance. Valid checks that every table matches BodyWeight's length and stays in range. The *At
 * readers interpolate through ClimbLoop.Sample, which clamps progress.
 */
using System;

namespace RenroNor.ConcernedLadders.Domain.Animation;

internal enum TransitionKind { GroundMount, AirCatch, TopEntry, TopExit, SideExit, BottomStepOff }

// One seconds-long action, as keyed tables over progress [0,1]: for the four limbs (LimbGait
// order: LeftHand, RightHand, LeftFoot, RightFoot) a weight, a reach and a completion arc
// (lateral, outward off the ladder, up), plus the body's weight, up, toward and lean rows.
internal sealed class TransitionAction
{
    internal TransitionKind Kind = TransitionKind.GroundMount;
    internal float Seconds = .6f;
    internal float[][] Weight = new float[4][];
    internal float[][] Reach = new float[4][];
    internal float[][][] Arc = new float[4][][];          // [limb][slot][0]=lat,[1]=away,[2]=up — Builder.Arc adds pulses
    internal float[] BodyWeight = Array.Empty<float>(), BodyUp = Array.Empty<float>(), BodyToward = Array.Empty<float>(), Lean = Array.Empty<float>();
    /// <summary>
    /// Every table must share this length; Valid checks each one against BodyWeight.
    /// </summary>
    internal int Samples => BodyWeight.Length;

    internal bool Valid
    {
        get
        {
            int n = BodyWeight.Length;
            // Written as !(Seconds > .05f) so that a NaN duration also fails.
            if (n is < 2 or > 1024 || BodyUp.Length != n || BodyToward.Length != n || Lean.Length != n || !(Seconds > .05f) || !(Seconds < 5))
                return false;
            if (Weight.Length != 4 || Reach.Length != 4 || Arc.Length != 4) return false;
            for (int limb = 0; limb < 4; limb++)
            {
                if (Weight[limb] is null || Reach[limb] is null || Arc[limb] is null ||
                    Weight[limb].Length != n || Reach[limb].Length != n || Arc[limb].Length != n)
                    return false;
                for (int k = 0; k < n; k++)
                {
                    if (!Unit(Weight[limb][k]) || !Unit(Reach[limb][k])) return false;
                    if (Arc[limb][k] is not { Length: 3 }) return false;
                    foreach (float v in Arc[limb][k]) if (!Small(v)) return false;
                }
            }
            for (int k = 0; k < n; k++)
                if (!Unit(BodyWeight[k]) || !Small(BodyUp[k]) || !Small(BodyToward[k]) || !(Math.Abs(Lean[k]) <= 90)) return false;
            return true;
        }
    }

    internal float WeightAt(int limb, float progress) => ClimbLoop.Sample(Weight[limb], progress);
    internal float ReachAt(int limb, float progress) => ClimbLoop.Sample(Reach[limb], progress);
    internal float ArcAt(int limb, float progress, int axis) => ClimbLoop.Sample(Arc[limb], progress, axis);
    internal float BodyWeightAt(float progress) => ClimbLoop.Sample(BodyWeight, progress);
    internal float BodyUpAt(float progress) => ClimbLoop.Sample(BodyUp, progress);
    internal float BodyTowardAt(float progress) => ClimbLoop.Sample(BodyToward, progress);
    internal float LeanAt(float progress) => ClimbLoop.Sample(Lean, progress);
    /// <summary>
    /// Allows 0.001 past either end of 0–1, so values a hair outside the range still pass.
    /// </summary>
    static bool Unit(float v) => !float.IsNaN(v) && v >= -1e-3f && v <= 1 + 1e-3f;
    static bool Small(float v) => !float.IsNaN(v) && !float.IsInfinity(v) && Math.Abs(v) <= 2;

    // Builds a table from keys: pairs of progress and value, eased between them (so small
    // tables stay hand-writable) and held before the first / after the last key.
    internal sealed class Builder
    {
        readonly TransitionAction _action;
        readonly int _samples;
        /// <summary>
        /// With the default 41 samples, row k sits at progress k/40, a step of 0.025.
        /// </summary>
        internal Builder(TransitionKind kind, float seconds, int samples = 41)
        {
            _samples = samples; _action = new TransitionAction { Kind = kind, Seconds = seconds };
            for (int limb = 0; limb < 4; limb++)
            {
                _action.Weight[limb] = Fill(1); _action.Reach[limb] = Fill(0);
                _action.Arc[limb] = new float[samples][];
                for (int k = 0; k < samples; k++) _action.Arc[limb][k] = new float[3];
            }
            _action.BodyWeight = Fill(1); _action.BodyUp = Fill(0); _action.BodyToward = Fill(0); _action.Lean = Fill(0);
        }
        internal Builder Weight(int limb, params float[] keys) { Keys(_action.Weight[limb], keys); return this; }
        internal Builder Reach(int limb, params float[] keys) { Keys(_action.Reach[limb], keys); return this; }
        /// <summary>
        /// Body writes BodyWeight, not BodyUp.
        /// </summary>
        internal Builder Body(params float[] keys) { Keys(_action.BodyWeight, keys); return this; }
        internal Builder BodyUp(params float[] keys) { Keys(_action.BodyUp, keys); return this; }
        internal Builder BodyToward(params float[] keys) { Keys(_action.BodyToward, keys); return this; }
        internal Builder Lean(params float[] keys) { Keys(_action.Lean, keys); return this; }
        // Adds a completion arc over the progress window [from, to] — a sine-squared pulse:
        // lateral across the rung (sign picks direction), outward off the ladder and up. Pulses add up.
        internal Builder Arc(int limb, float from, float to, float lat, float outward, float up)
        {
            for (int k = 0; k < _samples; k++)
            {
                float p = (float)k / (_samples - 1);
                // Endpoints are skipped, where the pulse is zero anyway; in DefaultTransitions,
                // Arc(LH, .3, .7, ...) peaks at p = .5 (k = 20), adding the full .08 outward and
                // .04 up.
                if (p <= from || p >= to) continue;
                float pulse = (float)Math.Sin(Math.PI * (p - from) / (to - from)); pulse *= pulse;
                _action.Arc[limb][k][0] += lat * pulse; _action.Arc[limb][k][1] += outward * pulse; _action.Arc[limb][k][2] += up * pulse;
            }
            return this;
        }
        internal TransitionAction Build() => _action;
        float[] Fill(float value) { float[] t = new float[_samples]; for (int k = 0; k < _samples; k++) t[k] = value; return t; }
        void Keys(float[] table, float[] keys)
        {
            // A single pair skips the inner loop and fills the whole table with its value.
            if (keys.Length < 2 || keys.Length % 2 != 0) throw new ArgumentException("keys are progress/value pairs");
            for (int k = 0; k < _samples; k++)
            {
                // Example with Weight keys (.08, 0, .4, 1) and 41 samples: p = 0 holds 0; p = .25
                // gives q = .531, eased to .547; and p = .5 is past the last key, so it holds 1.
                float p = (float)k / (_samples - 1), value = keys[1];
                for (int j = 0; j + 2 < keys.Length; j += 2)
                {
                    if (p >= keys[j] && p <= keys[j + 2])
                    {
                        // Two keys at the same progress give q = 1, a step to the later value.
                        float q = keys[j + 2] > keys[j] ? (p - keys[j]) / (keys[j + 2] - keys[j]) : 1;
                        q = q * q * (3 - 2 * q);
                        value = keys[j + 1] + (keys[j + 3] - keys[j + 1]) * q; break;
                    }
                    // Carries the value of the last key already passed, which holds it after the
                    // final key. The break takes the first matching pair, and a p that falls on a
                    // shared key gets the same value from either pair.
                    if (p > keys[j + 2]) value = keys[j + 3];
                }
                table[k] = value;
            }
        }
    }
}
