/*
 * Holds the player's dig choices between frames: the aimed vertex, the size picked from DigSizes
 * and a two-press undo confirmation. Primary asks for a dig when aimed, Secondary arms undo on a
 * first press and returns Undo on a second within UndoConfirmSeconds, and Footprint snaps the aim
 * against the footprints in the history.
 */
namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    using System;
    using System.Collections.Generic;

    internal sealed class DigSession
    {
        internal const float UndoConfirmSeconds = 3f;
        private readonly DigHistory _history;
        /// <summary>
        /// Reused buffer, refilled from the history on each Footprint read.
        /// </summary>
        private readonly List<DigFootprint> _dug = new List<DigFootprint>(DigHistory.Capacity);
        private int _sizeIndex = DigSizes.DefaultIndex;
        private float _undoArmedAt = float.NaN;

        internal DigSession(DigHistory history)
        {
            this._history = history ?? throw new ArgumentNullException("history");
        }

        internal bool HasAim { get; private set; }
        internal int AimX { get; private set; }
        internal int AimZ { get; private set; }
        internal DigSize Size => DigSizes.All[this._sizeIndex];

        internal bool ChangeSize(int steps)
        {
            if (steps == 0)
            {
                return false;
            }

            int count = DigSizes.All.Length;
            // Wraps in both directions; with 6 sizes, index 2 and steps -3 give ((-1 % 6) + 6) % 6
            // = 5.
            this._sizeIndex = ((this._sizeIndex + steps) % count + count) % count;
            return true;
        }

        internal bool UndoArmed(float now)
        {
            // True only from the arming time up to 3 seconds after it; NaN means disarmed.
            return LadderRules.Finite(this._undoArmedAt) && now - this._undoArmedAt
                <= UndoConfirmSeconds && now >= this._undoArmedAt;
        }

        internal DigFootprint Footprint
        {
            get
            {
                this._dug.Clear();
                foreach (var record in this._history.Records)
                {
                    this._dug.Add(record.Footprint);
                }

                return DigSnap.Place(this.AimX, this.AimZ, this.Size, this._dug);
            }
        }

        internal void Aim(int x, int z)
        {
            this.HasAim = true;
            this.AimX = x;
            this.AimZ = z;
        }

        internal void LoseAim()
        {
            this.HasAim = false;
        }

        internal DigAction Primary()
        {
            // A dig request disarms any pending undo.
            this._undoArmedAt = float.NaN;
            return this.HasAim ? DigAction.Dig : DigAction.None;
        }

        internal DigAction Secondary(float now)
        {
            if (this.UndoArmed(now))
            {
                this._undoArmedAt = float.NaN;
                return DigAction.Undo;
            }

            this._undoArmedAt = LadderRules.Finite(now) ? now : float.NaN;
            return LadderRules.Finite(now) ? DigAction.UndoArmed : DigAction.None;
        }

        internal void Dug()
        {
            this._undoArmedAt = float.NaN;
        }

        /// <summary>
        /// The selected size is kept.
        /// </summary>
        internal void Reset()
        {
            this.HasAim = false;
            this._undoArmedAt = float.NaN;
        }
    }
}
