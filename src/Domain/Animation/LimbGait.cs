using System;

namespace RenroNor.ConcernedLadders.Domain.Animation;

internal readonly struct OriginalLimbContact
{
    internal OriginalLimbContact(float height, float clearance, bool planted, float swing)
    { Height = height; Clearance = clearance; Planted = planted; Swing = swing; }
    internal float Height { get; }
    internal float Clearance { get; }
    internal bool Planted { get; }
    // Progress 0..1 through this limb's swing.
    internal float Swing { get; }
}

internal sealed partial class LimbGait
{
    // Limb indices, in the order every per-limb table uses.
    internal const int LeftHand = 0, RightHand = 1, LeftFoot = 2, RightFoot = 3;
    /// <summary>
    /// _shown is the rung height each limb currently displays; _settled is its hold target.
    /// </summary>
    readonly float[] _shown = new float[4], _swing = new float[4], _settled = new float[4];
    readonly bool[] _synced = new bool[4], _planted = new bool[4];
    readonly float[] _shift = { 0f, 0f };             // per-direction phase offset
    readonly int[][] _baseRung = { new int[4], new int[4] };
    GaitShape _shape = new();
    float _reverseUntil = -1;                         // slower rejoin until then, after a turn
    float _clock, _stillSince;                        // self-timed: feet stop changing → go still
    internal const float StallTravel = .002f;         // metres the feet may move against local time
    internal const float StallSeconds = .15f;         // before the hold eases in
    float _base, _pitch, _cycle;                      // loop pitch = StrideRungs × rung pitch
    float _shoulderRel;                               // shoulders' height above the feet, at bind
    float _lastFeet;
    int _first, _last;
    bool _holding, _descending;
    internal bool Ready { get; private set; }
    internal GaitShape Shape => _shape;
    internal ClimbLoop Loop => _descending ? _shape.Down : _shape.Up;
    internal bool Descending => _descending;
    internal float Sway { get; private set; }
    internal float CycleMetres => _cycle;

    // Coordinates: Y = height, rung planes are Y = rungBaseY + pitch k.
    internal bool Bind(GaitShape shape, float rungBaseY, float pitch, int firstRung, int lastRung, float shoulderRel, float feetY)
    {
        Ready = false;
        // Rejects bad input before any state is changed; Ready stays false after a failed bind.
        if (shape is not { Valid: true } || !Finite(rungBaseY) || !Finite(pitch) || pitch is < .1f or > 1f ||
            firstRung < -4096 || lastRung > 4096 || lastRung - firstRung < 1 || !Finite(shoulderRel) || shoulderRel < .5f || shoulderRel > 3 || !Finite(feetY))
            return false;
        // Copied so later edits to the caller's shape don't change a loop that is running.
        _shape = shape.Copy();
        _base = rungBaseY; _pitch = pitch; _first = firstRung; _last = lastRung;
        _shoulderRel = shoulderRel;
        // The cycle is set before BaseRungs, which reads _cycle.
        _cycle = _shape.Up.StrideRungs * pitch;
        BaseRungs(_shape.Up, _baseRung[0]);
        BaseRungs(_shape.Down, _baseRung[1]);
        _holding = false;
        // Bind starts ascending; Update turns the loop when the feet travel down.
        _descending = false;
        _lastFeet = feetY;
        _shift[0] = _shift[1] = 0;
        _clock = 0; _stillSince = 0; _reverseUntil = -1;
        Ready = true;
        Pose(feetY, true);
        // Pose has already placed every limb on its target, so each one starts synced.
        for (int limb = 0; limb < 4; limb++) _synced[limb] = true; // bind is a snap, not a slide
        return true;
    }

    // Where each slot starts its loop, in each direction.
    void BaseRungs(ClimbLoop loop, int[] rungs)
    {
        bool down = loop == _shape.Down;
        for (int limb = 0; limb < 4; limb++)
        {
            bool hand = limb < 2;
            // Hands aim at the middle of their reach: half of the non-swing travel below shoulder
            // height.
            float offsetY = (1 - loop.Length[limb]) * _cycle;
            float predictedY = hand ? _shoulderRel + _shape.HandMidFromShoulder - offsetY * .5f : _shape.FootLowRel;
            float phase = down ? loop.Start[limb] + loop.Length[limb] : loop.Start[limb];
            float counter = (_cycle * phase + predictedY) / _pitch;
            // Hands round down and feet round up, with a 1e-4 tolerance so values sitting on a
            // rung don't tip over; descent rounds to nearest.
            double rung = hand ? Math.Floor(counter + 1e-4) : down ? Math.Round(counter) : Math.Ceiling(counter - 1e-4);
            rungs[limb] = (int)rung - (down ? loop.StrideRungs : 0);
        }
    }

    // The ladder may have moved: keep the rung identity only for a whole-rung shift.
    internal bool RefreshBounds(float rungBaseY, int firstRung, int lastRung)
    {
        if (!Ready || !Finite(rungBaseY) || lastRung - firstRung < 1) { Ready = false; return false; }
        // Example: a pitch of .3 and a base moved by .6 give moved = 2, and the rung bounds shift
        // by two.
        float rungs = (rungBaseY - _base) / _pitch; int moved = (int)Math.Round(rungs);
        if (Math.Abs(rungs - moved) > StallTravel) { Ready = false; return false; } // arbitrary wall motion has no valid rung identity.
        _first = firstRung + moved; _last = lastRung + moved; return true;
    }
    internal bool Update(float feetY, float seconds, bool hold)
    {
        // Steps longer than .5 s are refused rather than animated as one large jump.
        if (!Ready || !Finite(feetY) || !Finite(seconds) || seconds < 0 || seconds > .5f)
            return false;
        _clock += seconds;
        float moved = feetY - _lastFeet; _lastFeet = feetY;
        // The threshold scales with the frame time: .002 m per .02 s.
        if (Math.Abs(moved) > StallTravel * Math.Max(seconds, .001f) / .02f) _stillSince = _clock;
        // Feet held still long enough turn into a hold.
        if (!hold && _clock - _stillSince > StallSeconds) hold = true;
        // Direction follows the feet; a turn re-matches the phase of the new loop.
        if (!hold && Math.Abs(moved) > .0005f) { bool down = moved < 0; if (down != _descending) {
            // The phase is matched after the direction flips, because MatchPhase scores against
            // Loop, which follows _descending.
            _descending = down; MatchPhase(feetY); _reverseUntil = _clock + _shape.ReverseSeconds;
            // A turn moves the targets, so every limb rejoins.
            for (int limb = 0; limb < 4; limb++) _synced[limb] = false;
        } }
        // Settled rungs are chosen once, on entering hold, so they stay fixed while the hold
        // lasts.
        if (hold && !_holding)
            for (int limb = 0; limb < 4; limb++)
            {
                bool hand = limb < 2;
                float lowRel = feetY + (hand ? _shoulderRel - _shape.HandSettleBelow : _shape.FootLowRel - _shape.FootSettleBelow);
                float highRel = feetY + (hand ? _shoulderRel + _shape.HandSettleAbove : _shape.FootLowRel + _shape.FootSettleAbove);
                _settled[limb] = NearestRung(_shown[limb], lowRel, highRel);
            }
        _holding = hold;
        float body = 0;
        for (int limb = 0; limb < 4; limb++)
        {
            float clearance = 0, sign;
            // During hold clearance stays 0, so the limbs add no sway.
            float settled = hold ? _settled[limb]
                : Target(limb, feetY, false, out clearance);
            switch (limb)
            {
                case RightHand:
                case RightFoot:
                    sign = 1f;
                    break;
                default:
                    sign = -1f;
                    break;
            }
            body += sign * .5f * (float)Math.Sin(Math.PI * clearance);
            // Hold blends a slot back to its own settled rung instead of jumping there.
            float duration = hold ? _shape.SettleSeconds
                : _clock < _reverseUntil ? _shape.ReverseSeconds : _shape.RejoinSeconds;
            // Exponential time constant is a third of the duration, which leaves about 5% of the
            // gap at the end of the duration.
            float timeConstant = duration / 3f;
            // A synced limb snaps to within half a pitch, so it follows its target exactly instead
            // of lagging.
            if (_synced[limb] && !hold && Math.Abs(_shown[limb] - settled) < _pitch * .5f) _shown[limb] = settled;
            else
            {
                // Frame-rate-independent exponential approach; a zero-length step leaves the limb
                // where it is.
                float rate = seconds <= 0 ? 0 : 1 - (float)Math.Exp(-seconds / timeConstant);
                _shown[limb] += (settled - _shown[limb]) * rate;
                _synced[limb] = !hold && Math.Abs(_shown[limb] - settled) < StallTravel;
                if (_synced[limb]) _shown[limb] = settled;
            }
            _swing[limb] = _synced[limb] ? clearance : 0;
            _planted[limb] = _synced[limb] && clearance <= 0 || hold && Math.Abs(_shown[limb] - settled) < StallTravel;

        }
        Sway = Clamp(body, -1, 1);
        return true;
    }
    internal void Pose(float feetY, bool planted)
    {
        for (int limb = 0; limb < 4; limb++)
        {
            float clearance;
            _shown[limb] = Target(limb, feetY, planted, out clearance);
            _swing[limb] = planted ? 0 : clearance;
            _planted[limb] = planted || clearance <= 0;
        }
        Sway = 0;
    }

    /// <summary>
    /// Returns default for an unknown limb or when not ready.
    /// </summary>
    internal OriginalLimbContact Contact(int limb) => Ready && limb is >= LeftHand and <= RightFoot
        ? new(_shown[limb], _swing[limb] > 0 ? (float)Math.Sin(Math.PI * _swing[limb]) : 0, _planted[limb], _swing[limb]) : default;
    // Reach off the rung: lateral, outward = AWAY from the ladder, and up.
    internal void Arc(int limb, float swing, out float lat, out float outward, out float upward)
    { float[][] arc = Loop.Arc[limb]; lat = ClimbLoop.Sample(arc, swing, 0); outward = ClimbLoop.Sample(arc, swing, 1); upward = ClimbLoop.Sample(arc, swing, 2); }

    // The steps' own motion for the climber's body: up and toward the rungs from the current
    // loop's body table, and a lean off vertical, sampled at the feet's phase.
    internal void Body(float feetY, out float up, out float toward, out float lean)
    { up = toward = lean = 0; if (!Ready || !Finite(feetY)) return; var loop = Loop; float p = Phase(feetY); up = ClimbLoop.Sample(loop.Body, p, 0); toward = ClimbLoop.Sample(loop.Body, p, 1); lean = ClimbLoop.Sample(loop.Lean, p); }

    // Picks the current direction's phase shift that puts every limb's target nearest
    // to where it is shown now.
    void MatchPhase(float feetY)
    {
        // Index 0 holds the ascending shift and index 1 the descending one.
        int direction = _descending ? 1 : 0;
        float best = float.MaxValue, bestShift = 0;
        int k = Loop.StrideRungs;
        // Tries whole-rung shifts within one stride either side; a later shift wins only if it is
        // better by more than 1e-4.
        for (int s = -k; s < k; s++)
        {
            _shift[direction] = s * _pitch; float score = 0;
            for (int limb = 0; limb < 4; limb++) { float c; score += Math.Abs(Target(limb, feetY, false, out c) - _shown[limb]); }
            if (score < best - 1e-4f) { best = score; bestShift = _shift[direction]; }
        }
        _shift[direction] = bestShift;
    }

    internal static void Recovery(ClimbLoop loop, int limb, float pitch, float speed, out float seconds, out float mean, out float peak)
    {
        // speed must be nonzero; a speed of zero gives infinite values.
        float cycle = loop.StrideRungs * pitch / speed;    // the loop's duration at this speed, seconds
        seconds = loop.Length[limb] * cycle;
        float metres = loop.StrideRungs * pitch;
        mean = metres / seconds;
        peak = 0;
        // The steepest step in Swing is scaled to a peak speed; for smoothstep it is about 1.5×
        // the mean.
        for (int k = 0; k < loop.Swing.Length - 1; k++) { float u = (loop.Swing[k + 1] - loop.Swing[k]) * (loop.Swing.Length - 1); peak = Math.Max(peak, u * mean); }
    }

    float NearestRung(float height, float low, float high)
    {
        long nearest = (long)Math.Round((height - _base) / _pitch);
        // Only rungs inside [low, high] count, again with a 1e-4 tolerance; if none are, the
        // nearest rung is used and then clamped to the ladder.
        long first = (long)Math.Ceiling((low - _base) / _pitch - 1e-4);
        long last = (long)Math.Floor((high - _base) / _pitch + 1e-4);
        if (first <= last) nearest = Math.Max(first, Math.Min(last, nearest));
        return _base + ClampRung(nearest) * _pitch;
    }
    int ClampRung(long rung) => (int)Math.Max(_first, Math.Min(_last, rung));
    internal static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    internal static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
    internal static float Ease(float value) { float t = Clamp(value, 0, 1); return t * t * t * (10 + t * (-15 + 6 * t)); }
}
