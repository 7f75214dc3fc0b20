namespace RenroNor.Ladders
{
    /// <summary>
    /// Remembers how the climber left, entirely in per-frame terms. After an
    /// automatic exit (the top hold timing out, a terrain stall surfacing, a
    /// ceiling seat, a reconcile) the player is still standing in the entry
    /// band — the controller has not been told otherwise — so the next frame's
    /// own input would re-mount outside any deep-sleep report. The gate says
    /// no until the climber has been out of the grab band at least once.
    ///
    /// Deliberately small and pure, like <see cref="EntryLatch"/>.
    /// </summary>
    internal sealed class MountGate
    {
        private float _cooldown;
        private bool _mustLeaveTheBand;

        /// <summary>
        /// Whether automatic behaviour may mount. Refused while the cooldown
        /// runs or while the climber is still standing in the grab band after
        /// an unexpected exit — on the root, down the ladder and over the top
        /// alike.
        /// </summary>
        public bool AllowsAutoMount
        {
            get { return _cooldown <= 0f && !_mustLeaveTheBand; }
        }

        /// <summary>
        /// Whether a deliberate intent may mount. Only the cooldown applies, so
        /// a player leaves the top — or is rescued from a caught grab — by
        /// moving and pressing the key.
        /// </summary>
        public bool AllowsDeliberateMount
        {
            get { return _cooldown <= 0f; }
        }

        /// <summary>Counts the cooldown down by one frame.</summary>
        public void Tick(float deltaSeconds)
        {
            // A NaN delta would make the cooldown NaN, and NaN <= 0 is false, so mounting would
            // stay refused for good. A negative delta would lengthen the cooldown.
            if (float.IsNaN(deltaSeconds) || deltaSeconds <= 0f)
            {
                return;
            }
            if (_cooldown > 0f)
            {
                // Clamped so the cooldown stops at zero: 0.3 left with a 0.5 frame gives 0, not
                // -0.2.
                _cooldown = System.Math.Max(0f, _cooldown - deltaSeconds);
            }
        }

        /// <summary>
        /// A climb ended. An exit the controller never saw — anything except
        /// the player jumping off or releasing — keeps the climber in the band.
        /// </summary>
        public void ClimbEnded(ClimbExitKind kind, float cooldownSeconds)
        {
            // A negative cooldown counts as none, so the cooldown alone allows a mount at once.
            _cooldown = System.Math.Max(0f, cooldownSeconds);
            // Only these two kinds clear the band requirement. Every other kind, whatever its
            // value, sets it.
            _mustLeaveTheBand = kind != ClimbExitKind.JumpedOff
                                && kind != ClimbExitKind.LetGo;
        }

        /// <summary>The climber is standing anywhere but the grab band.</summary>
        public void OutOfTheBand()
        {
            // Only the band flag clears here. A running cooldown keeps counting down.
            _mustLeaveTheBand = false;
        }

        /// <summary>
        /// A refusal that found the climber already gone: the band was left,
        /// whatever the band says now. Without this, an entry refused by a
        /// running cooldown could leave the learned band holding a stale
        /// position, so the gate would guard against a ladder nobody is on and
        /// the next intent just outside it would stay refused.
        /// </summary>
        public static bool LeavesTheBand(MountRefusal refusal)
        {
            // Any refusal not listed leaves the band flag as it was.
            return refusal == MountRefusal.Ungrounded
                    || refusal == MountRefusal.MidDash
                    || refusal == MountRefusal.Blocking
                    || refusal == MountRefusal.InAir
                    || refusal == MountRefusal.NoLink
                    || refusal == MountRefusal.Occupied;
        }

        /// <summary>Forget everything, for a new session.</summary>
        public void Reset()
        {
            _cooldown = 0f;
            _mustLeaveTheBand = false;
        }
    }
}
