using System;

namespace RenroNor.ConcernedLadders.Domain.Animation;

// Where each limb belongs for a feet height. The loop is laid out along the ladder rather than in
// time: climbing down walks the same phases backward, so one height gives one pose either way.
internal sealed partial class LimbGait
{
    /// <summary>
    /// The height a limb shows at this feet height: on a rung outside its swing window, eased from
    /// one rung to the next inside it. Planted puts a swinging limb on its nearest rung instead.
    /// clearance is the progress through the swing in travel order, and 0 while on a rung.
    /// </summary>
    float Target(int limb, float feetY, bool planted, out float clearance)
    {
        clearance = 0;
        ClimbLoop loop = Loop;
        float c = Cycles(feetY), n = (float)Math.Floor(c);
        // The limb's own cycle starts with its swing; before that it is still in the previous one.
        float u = c - n - loop.Start[limb];
        if (u < 0) { u += 1; n -= 1; }
        float w = u / loop.Length[limb];
        long from = _baseRung[_descending ? 1 : 0][limb] + (long)n * loop.StrideRungs;
        int low = ClampRung(from), high = ClampRung(from + loop.StrideRungs);
        // Past its window, or at a ladder end where both rungs clamp to one, the limb holds.
        if (w >= 1 || low == high) return _base + high * _pitch;
        // Descent meets the window from its far end, so its swing runs from the upper rung.
        float progress = _descending ? 1 - w : w, lift = ClimbLoop.Sample(loop.Swing, progress);
        float rung = _descending ? high + (low - high) * lift : low + (high - low) * lift;
        if (planted) return _base + (float)Math.Round(rung) * _pitch;
        clearance = progress;
        return _base + rung * _pitch;
    }

    // Where the feet are in the current direction's loop, 0..1.
    float Phase(float feetY) { float c = Cycles(feetY); return c - (float)Math.Floor(c); }

    // Loops from the rung base, counted from the current direction's phase shift.
    float Cycles(float feetY) => (feetY - _base - _shift[_descending ? 1 : 0]) / _cycle;
}
