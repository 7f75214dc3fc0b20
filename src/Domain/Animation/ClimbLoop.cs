/*
 * Describes one direction of a four-limb climbing loop as tables over a 0–1 phase: swing starts
 * and lengths, a shared swing easing curve, per-limb reach arcs, a body table with up and toward
 * columns, and a lean row. Field initialisers fill the defaults from the static generators. Valid
 * checks table sizes and ranges. Copy deep-copies every array, and Sample reads any table by
 * linear interpolation.
 */
using System;
using System.Linq;

namespace RenroNor.ConcernedLadders.Domain.Animation;

internal sealed class ClimbLoop
{
    internal string Name = "climb_up";
    internal int StrideRungs = 2;
    /// <summary>
    /// Indexed by limb in LimbGait order: Start is the phase where each limb's swing begins, and
    /// Length is the fraction of the loop that the swing lasts.
    /// </summary>
    internal float[] Start = { 0.50f, 0.00f, 0.20f, 0.70f };
    internal float[] Length = { 0.40f, 0.40f, 0.50f, 0.50f };
    internal float[] Swing = Smooth(33);
    internal float[][][] Arc = { Arc3(33,0f,.07f,.02f), Arc3(33,0f,.07f,.02f), Arc3(33,.01f,.14f,.05f), Arc3(33,.01f,.14f,.05f) };
    /// <summary>
    /// The foot starts .2 and .7 with length .5 repeat the two foot entries of Start and Length, so
    /// the body's dwell lines up with the foot swings; the second column is always zero.
    /// </summary>
    internal float[][] Body = Dwell(61, 0.6f, new[] { 0.2f, 0.7f }, 0.5f, 0.3f);
    internal float[] Lean = Flat(61, 0);

    /// <summary>
    /// Arc must hold four tables of three-column rows, Body rows must be pairs within ±2, and Swing
    /// and Lean accept any value within ±90.
    /// </summary>
    internal bool Valid =>
        StrideRungs >= 1 && StrideRungs <= 6 &&
        Four(Start) && Four(Length) && Table(Swing) && Arc != null && Arc.Length == 4 && Body is { Length: >= 2 } && Table(Lean) &&
        Enumerable.Range(0, 4).All(limb =>
            Between(Start[limb], 0f, 1f) && Between(Length[limb], .05f, .7f) && Table3(Arc[limb])) &&
        Body.All(row => row is { Length: 2 } && Small(row[0]) && Small(row[1]));

    internal ClimbLoop Copy()
    {
        // MemberwiseClone carries Name and StrideRungs; each array is then replaced, so editing
        // the copy leaves this loop untouched.
        ClimbLoop copy = (ClimbLoop)MemberwiseClone();
        copy.Start = (float[])Start.Clone();
        copy.Length = (float[])Length.Clone();
        copy.Swing = (float[])Swing.Clone();
        copy.Arc = new float[4][][];
        for (int limb = 0; limb < 4; limb++) copy.Arc[limb] = Clone2(Arc[limb]);
        copy.Body = Clone2(Body);
        copy.Lean = (float[])Lean.Clone();
        return copy;
    }
    internal static float Sample(float[] table, float x)
    {
        float p = LimbGait.Clamp(x, 0, 1) * (table.Length - 1);
        // Min keeps index+1 in range at x = 1: with 33 entries, p = 32 and index becomes 31, and
        // the fraction 1 returns the last entry. Tables need at least two entries.
        int index = Math.Min(table.Length - 2, (int)Math.Floor(p));
        return table[index] + (table[index + 1] - table[index]) * (p - index);
    }
    internal static float Sample(float[][] table, float x, int column)
    {
        float p = LimbGait.Clamp(x, 0, 1) * (table.Length - 1);
        int index = Math.Min(table.Length - 2, (int)Math.Floor(p));
        return table[index][column] + (table[index + 1][column] - table[index][column]) * (p - index);
    }
    // Each foot's swing window (from its start, footLength long) subtracts a cosine shifted by slowAt;
    // the integrated height is centred on its mean and the loop is closed.
    internal static float[][] Dwell(int samples, float amount, float[] footStarts, float footLength, float slowAt, float cycleMetres = 1f)
    {
        float step = 1f / (samples - 1);
        float[] height = new float[samples];
        float at = 0, sum = 0;
        for (int k = 1; k < samples; k++)
        {
            float p = (k - .5f) * step, pace = 0;
            foreach (float start in footStarts)
            {
                // Wraps u into [0,1), so a window that starts late in the loop continues from
                // phase 0; for example, start .7 with length .5 runs on to phase .2.
                float u = p - start; u -= (float)Math.Floor(u);
                if (u < footLength) pace -= (float)Math.Cos(2 * Math.PI * (u / footLength - slowAt));
            }
            at += pace * amount * cycleMetres * step; height[k] = at; sum += at;
        }
        float mean = sum / (samples - 1);
        var table = new float[samples][];
        for (int k = 0; k < samples; k++) table[k] = new[] { height[k] - mean, 0f };
        // Row 0 takes the last row's height, so phase 0 and phase 1 agree and the loop has no
        // jump.
        table[0][0] = table[samples - 1][0];
        return table;
    }
    internal static float[] Smooth(int count)
    {
        float[] table = new float[count];
        for (int k = 0; k < count; k++) { float x = (float)k / (count - 1); table[k] = x * x * (3 - 2 * x); }
        return table;
    }
    internal static float[][] Arc3(int count, float lat, float outward, float up)
    {
        var table = new float[count][]; // [x right, y away from ladder, z up]
        // sin² is zero at both ends and peaks mid-swing: with 33 entries, k = 16 gives s = 1 and
        // the full (lat, outward, up).
        for (int k = 0; k < count; k++) { float s = (float)Math.Sin(Math.PI * k / (count - 1)); table[k] = new[] { lat * s * s, outward * s * s, up * s * s }; }
        return table;
    }
    internal static float[] Flat(int count, float value) { float[] table = new float[count]; for (int k = 0; k < count; k++) table[k] = value; return table; }
    static float[][] Clone2(float[][] table) { var copy = new float[table.Length][]; for (int k = 0; k < table.Length; k++) copy[k] = (float[])table[k].Clone(); return copy; }
    static bool Four(float[] values) => values is { Length: 4 };
    static bool Small(float value) => !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) <= 2;
    static bool Table(float[] table) => table is { Length: >= 2 and <= 1024 } && table.All(value => Small(value) || Math.Abs(value) <= 90);
    static bool Table3(float[][] table) => table is { Length: >= 2 and <= 1024 } && table.All(row => row is { Length: 3 } && Small(row[0]) && Small(row[1]) && Small(row[2]));
    static bool Between(float value, float min, float max) => !float.IsNaN(value) && value >= min && value <= max;
}
