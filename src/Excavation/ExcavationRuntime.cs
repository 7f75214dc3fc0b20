/*
 * Runs a terrain-digging feature that is gated by an enabled flag. Each frame, RefreshPreview
 * casts the camera ray at the ground, reads the heights under a footprint, plans a dig and shows
 * it. A dig or undo commits only when a fresh read reproduces the shown plan. Evaluate is the gate
 * shared by preview and commit: it reads, plans, prices stamina and durability, checks the shovel
 * and the player, then the ward, the no-build area and a survey of objects in the way. A record
 * enters DigHistory only once Update sees the terrain reach it. Any caught exception goes through
 * Fault, which keeps Available false from then on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using RenroNor.ConcernedLadders.Domain.Excavation;
using RenroNor.ConcernedLadders.Runtime;
using RenroNor.Diagnostics;
using UnityEngine;

namespace RenroNor.ConcernedLadders.Excavation
{
    /// <summary>
    /// Experimental and off by default. The preview reads the ground under the aim;
    /// nothing is removed until a swing of an equipped Iron Shovel onto the reading
    /// the player has seen.
    /// </summary>
    internal sealed class ExcavationRuntime : IDisposable
    {
        /// <summary>
        /// Sink for log lines. It is also handed to the terrain ops, so both write to the same log.
        /// </summary>
        private readonly Action<string> _log;
        private readonly ExcavationTerrainOps _ops;
        /// <summary>
        /// Samples for PlanAtAim and for the commit read; Commit later lowers the plan against this
        /// same buffer.
        /// </summary>
        private readonly ExcavationTerrainReader _reader = new ExcavationTerrainReader();
        private readonly ExcavationWorldChecks _world = new ExcavationWorldChecks();
        private readonly DigSession _session;
        private readonly DigSamples _samples = new DigSamples();
        /// <summary>
        /// Separate buffer for the undo check and the post-commit verification in Update, so
        /// neither overwrites the commit samples.
        /// </summary>
        private readonly DigSamples _check = new DigSamples();
        /// <summary>
        /// Preview reads go here every refresh, so a preview never disturbs the samples a commit is
        /// about to use.
        /// </summary>
        private readonly DigSamples _previewSamples = new DigSamples();
        /// <summary>
        /// At most one dig or undo batch runs at a time; Evaluate and UndoWithShovel refuse while
        /// this is active.
        /// </summary>
        private readonly DigInFlight _inFlight = new DigInFlight();
        private readonly DigHistory _history = new DigHistory();
        private readonly DigPreviewState _shown = new DigPreviewState();
        private readonly DigPreviewShape _shape = new DigPreviewShape();
        /// <summary>
        /// Filled by the world survey with objects that would be cleared; Commit hands them to
        /// ExcavationClearing.
        /// </summary>
        private readonly List<GameObject> _pick = new List<GameObject>();
        private readonly List<GameObject> _remove = new List<GameObject>();
        /// <summary>
        /// Earth-fill blocks found by the last survey. Fill or Unfill consumes them, so they must
        /// survive from the survey to the commit.
        /// </summary>
        private readonly List<GameObject> _fills = new List<GameObject>();
        /// <summary>
        /// Scratch list of fill blocks to remove, cleared before and after each use.
        /// </summary>
        private readonly List<GameObject> _fillsOut = new List<GameObject>();
        /// <summary>
        /// Cells still holding earth that this dig does not take out, so the fill plan skips them.
        /// </summary>
        private readonly HashSet<FillCell> _fillOccupied = new HashSet<FillCell>();
        private readonly List<FillBlock> _fillPlan = new List<FillBlock>();
        /// <summary>
        /// Inputs of the last rebuilt preview, compared in RefreshPreview to decide whether a
        /// rebuild is due.
        /// </summary>
        private DigSize _lastSize;
        private DigFootprint _lastFootprint;
        /// <summary>
        /// Time of the last preview read. Every action sets it to NaN, so the next refresh computes
        /// a NaN age.
        /// </summary>
        private float _lastPreviewRead = float.NaN;
        /// <summary>
        /// Running count of preview rebuilds, reported only by Status.
        /// </summary>
        private long _previewReads;
        /// <summary>
        /// Raycast layer mask, built on first use in Aim.
        /// </summary>
        private int _aimMask;
        /// <summary>
        /// Set by Fault and never cleared. Once set, Available is false, so every entry point
        /// refuses.
        /// </summary>
        private bool _faulted;
        private bool _disposed;

        /// <summary>
        /// The session shares the history instance, so undo arming can see what is recorded.
        /// </summary>
        internal ExcavationRuntime(Action<string> log, bool enabled)
        {
            _log = log;
            Enabled = enabled;
            _ops = new ExcavationTerrainOps(log);
            _session = new DigSession(_history);
        }

        internal bool Enabled { get; }
        /// <summary>
        /// Requires both game probes, no earlier fault and no Dispose. Each public action checks
        /// this before touching the world.
        /// </summary>
        internal bool Available { get { return _reader.Available && _world.Available && !_faulted && !_disposed; } }

        /// <summary>Delivers a finished dig's or fill's sentence to the player.</summary>
        internal Action<string> Report { get; set; }

        /// <summary>Announced once, on the first unexpected fault.</summary>
        internal Action Faulted { get; set; }

        /// <summary>
        /// A runnable earth-fill block, or null when the game's prefab is gone.
        /// </summary>
        internal Func<GameObject> FillPrefab { get; set; }

        internal bool FillEnabled { get; set; }
        internal DigSession Session { get { return _session; } }
        internal DigPreviewState Shown { get { return _shown; } }
        internal DigPreviewShape Shape { get { return _shape; } }

        /// <summary>
        /// Registers the terrain operations first, then logs whether the feature is on and which
        /// probe, if any, is missing.
        /// </summary>
        internal void Install()
        {
            _ops.Install();
            // The reader's missing probe is reported ahead of the world checks' one; "ok" appears
            // only when neither is missing.
            string missing = _reader.Missing ?? _world.Missing ?? "ok";
            _log.Invoke("Excavation (#487/#551, experimental) is " + (Enabled ? "ENABLED" : "off (the default)") +
                "; game probe " + missing + ".");
        }

        /// <summary>
        /// Builds a one-line diagnostic. The probe field shows a missing probe first, then
        /// "stopped" after Dispose, then "faulted".
        /// </summary>
        internal string Status()
        {
            string missing = _reader.Missing ?? _world.Missing ?? (_disposed ? "stopped" : _faulted ? "faulted" : "ok");
            return "Excavation is " + (Enabled ? "enabled" : "off") +
                "; probe " + missing +
                "; terrain ops " + (_ops.IsRegistered() ? "registered" : "NOT registered") +
                "; size " + _session.Size.Name + " m; " + N(_history.Count) + " dig(s) can be undone" +
                "; preview terrain reads " + _previewReads.ToString(CultureInfo.InvariantCulture) + "." +
                (_inFlight.IsActive ? " Waiting on a " + (_inFlight.Kind == DigFlightKind.Dig ? "dig" : "fill") + "." : string.Empty);
        }

        /// <summary>What the shown plan would do, for the bounded command; refreshes first.</summary>
        internal string PlanAtAim()
        {
            if (!Enabled)
            {
                return DigText.Refusal(ExcavationCommitRefusal.Disabled, ExcavationReadFault.None, default(DigPlan), null);
            }
            if (!Available)
            {
                return DigText.Refusal(ExcavationCommitRefusal.Unavailable, ExcavationReadFault.None, default(DigPlan), null);
            }
            // The plan is only described for an outline the player can see and that has a target.
            if (!_shown.Visible || !_shown.HasTarget)
            {
                return "Hold the Iron Shovel and aim at the ground first; the plan is the outline it shows.";
            }

            // Reads the shown footprint afresh instead of reusing the preview's samples, so the
            // description matches the ground now.
            DigFootprint footprint = _shown.Footprint;
            ExcavationReadFault fault = _reader.Read(_samples, footprint);
            if (fault != ExcavationReadFault.None)
            {
                return DigText.ReadFault(fault);
            }

            // The water level may be null when no zone system exists; DigPlanner receives it as it
            // is.
            DigPlan plan = DigPlanner.Plan(_samples, footprint, WaterLevel());
            return DigText.Detail(plan);
        }

        internal void HidePreview()
        {
            // Hiding also resets the session, so the aim and any armed state are dropped together
            // with the outline.
            _shown.Hide();
            _session.Reset();
        }

        internal void ChangeSize(int steps)
        {
            // The timestamp is cleared only when the size actually changed.
            if (_session.ChangeSize(steps))
            {
                _lastPreviewRead = float.NaN;
            }
        }

        /// <summary>Rebuilds the preview when its inputs changed or the read has gone stale.</summary>
        internal bool RefreshPreview(Player player, ItemDrop.ItemData shovel, int frame, float now)
        {
            // Aim is only resolved while the feature is available. Otherwise the session keeps
            // whatever aim it last had.
            bool available = Available;
            ExcavationAim aim = ExcavationAim.Ok;
            Collider blocker = null;
            float groundY = float.NaN;
            if (available)
            {
                aim = Aim(player, out int x, out int z, out groundY, out blocker);
                if (aim == ExcavationAim.Ok)
                {
                    _session.Aim(x, z);
                }
                else
                {
                    _session.LoseAim();
                }
            }

            DigFootprint footprint = _session.Footprint;
            // A rebuild is asked for when the preview is hidden, or the size, footprint or target
            // state differs from the last rebuild. Otherwise ShouldRefresh decides from the age of
            // the last read.
            bool inputsChanged = !_shown.Visible ||
                !_session.Size.Equals(_lastSize) ||
                !footprint.Equals(_lastFootprint) ||
                _shown.HasTarget != _session.HasAim;
            if (!ExcavationPreviewRules.ShouldRefresh(inputsChanged, now - _lastPreviewRead))
            {
                // A skipped refresh still stamps the frame, so the shown preview stays current for
                // Confirm.
                _shown.Touch(frame);
                return false;
            }

            // Records the inputs and the time before any branch below, so the early-return cases
            // also count as a fresh read.
            _lastPreviewRead = now;
            _lastSize = _session.Size;
            _lastFootprint = footprint;
            _previewReads++;
            // The outline is emptied first; the no-target branches below leave it empty.
            _shape.Clear();

            // The order decides which message wins: unavailable, then climbing a ladder, then no
            // aim. Only a real target reaches the full evaluation.
            if (!available)
            {
                _shown.ShowNoTarget(_session.Size, ExcavationAim.Blocked,
                    DigText.Refusal(ExcavationCommitRefusal.Unavailable, ExcavationReadFault.None, default(DigPlan), null),
                    frame, now);
                return true;
            }
            if (OnLadder())
            {
                _shown.ShowNoTarget(_session.Size, ExcavationAim.Ok,
                    DigText.Refusal(ExcavationCommitRefusal.OnLadder, ExcavationReadFault.None, default(DigPlan), null),
                    frame, now);
                return true;
            }
            if (!_session.HasAim)
            {
                _shown.ShowNoTarget(_session.Size, aim, DigText.Aim(aim, NameOf(blocker)), frame, now);
                return true;
            }

            // Uses the same gate as a commit, but with committing false. The ward check stays
            // quiet, the stamina bar does not flash, and the results go to the preview buffer.
            ExcavationCommitRefusal refusal = Evaluate(
                footprint, player, shovel, committing: false, _previewSamples,
                out DigPlan plan, out ExcavationReadFault fault, out int _, out string obstruction,
                out float _, out float _, out bool planned, out int cleared);

            // A successful read draws the planned shape. Otherwise only the footprint is outlined
            // at the aimed ground height, which is NaN when no aim was taken this frame.
            if (planned)
            {
                _shape.Build(plan, WaterLevel());
            }
            else
            {
                _shape.BuildFootprint(footprint, groundY);
            }
            string line = Line(refusal, fault, plan, obstruction);
            // The note about objects to be cleared is added only when the dig would go ahead.
            if (refusal == ExcavationCommitRefusal.None)
            {
                line = DigText.WithClearing(line, cleared);
            }
            // The preview keeps the plan and the refusal; DigWithShovel later confirms and matches
            // against them.
            _shown.Show(_session.Size, footprint, planned, plan, refusal, line, frame, now);
            return true;
        }

        /// <summary>The preview's sentence: the plan or the prompt, otherwise the refusal.</summary>
        private string Line(ExcavationCommitRefusal refusal, ExcavationReadFault fault, DigPlan plan, string obstruction)
        {
            // NothingToDig is shown like a clean plan: DigText.Plan's text, or the size prompt
            // when it returns null.
            switch (refusal)
            {
                case ExcavationCommitRefusal.None:
                case ExcavationCommitRefusal.NothingToDig:
                    return DigText.Plan(plan) ?? DigText.Prompt(_session.Size);
                default:
                    return DigText.Refusal(refusal, fault, plan, obstruction);
            }
        }

        /// <summary>The primary (left) action: dig.</summary>
        internal string Primary(Player player, ItemDrop.ItemData shovel)
        {
            // Any exception from the dig path is turned into a fault, which stops the feature.
            try
            {
                if (!Enabled)
                {
                    return DigText.Refusal(ExcavationCommitRefusal.Disabled, ExcavationReadFault.None, default(DigPlan), null);
                }
                if (!Available)
                {
                    return DigText.Refusal(ExcavationCommitRefusal.Unavailable, ExcavationReadFault.None, default(DigPlan), null);
                }
                // The session decides whether this press digs. Either way, the next preview
                // refresh re-reads the ground.
                DigAction action = _session.Primary();
                _lastPreviewRead = float.NaN;
                return action == DigAction.Dig
                    ? DigWithShovel(player, shovel)
                    : DigText.Aim(_shown.Aim, null);
            }
            catch (Exception exception)
            {
                return Fault(exception);
            }
        }

        /// <summary>
        /// The secondary (right) action: the first press arms undo, the second raises the dig.
        /// </summary>
        internal string Secondary(Player player, ItemDrop.ItemData shovel)
        {
            try
            {
                if (!Enabled)
                {
                    return DigText.Refusal(ExcavationCommitRefusal.Disabled, ExcavationReadFault.None, default(DigPlan), null);
                }
                if (!Available)
                {
                    return DigText.Refusal(ExcavationCommitRefusal.Unavailable, ExcavationReadFault.None, default(DigPlan), null);
                }
                // The real-time clock lets the session tell a second press from a lone first one.
                DigAction action = _session.Secondary(Time.realtimeSinceStartup);
                _lastPreviewRead = float.NaN;
                switch (action)
                {
                    case DigAction.UndoArmed:
                        // Arming with an empty history answers at once that there is nothing to
                        // undo.
                        return _history.Last == null
                            ? DigText.Undo(UndoRefusal.Nothing)
                            : DigText.UndoArmed;
                    case DigAction.Undo:
                        return UndoWithShovel(player, shovel);
                    default:
                        // Any other action has no message.
                        return string.Empty;
                }
            }
            catch (Exception exception)
            {
                return Fault(exception);
            }
        }

        internal string DigWithShovel(Player player, ItemDrop.ItemData shovel)
        {
            if (!Available)
            {
                return DigText.Refusal(ExcavationCommitRefusal.Unavailable, ExcavationReadFault.None, default(DigPlan), null);
            }
            if (OnLadder())
            {
                return DigText.Refusal(ExcavationCommitRefusal.OnLadder, ExcavationReadFault.None, default(DigPlan), null);
            }

            // The shown preview must confirm against the current frame and time, so a swing cannot
            // act on an outline that is no longer being refreshed.
            ExcavationCommitRefusal previewRefusal = _shown.Confirm(Time.frameCount, Time.realtimeSinceStartup);
            if (previewRefusal != ExcavationCommitRefusal.None)
            {
                return DigText.Refusal(previewRefusal, ExcavationReadFault.None, default(DigPlan), null);
            }

            // Re-runs the full gate on the shown footprint, with committing true and the commit
            // buffer, and collects the costs and the building-piece count.
            ExcavationCommitRefusal refusal = Evaluate(
                _shown.Footprint, player, shovel, committing: true, _samples,
                out DigPlan plan, out ExcavationReadFault fault, out int pieces, out string obstruction,
                out float staminaCost, out float durabilityCost, out bool _, out int _);
            if (refusal != ExcavationCommitRefusal.None)
            {
                return DigText.Refusal(refusal, fault, plan, obstruction);
            }
            // The ground read now must give the plan the player saw. If it does not, the preview
            // is invalidated and rebuilt before any terrain changes.
            if (!_shown.Matches(plan))
            {
                _shown.Invalidate();
                _lastPreviewRead = float.NaN;
                return DigText.Refusal(ExcavationCommitRefusal.PreviewChanged, ExcavationReadFault.None, plan, null);
            }

            return Commit(plan, pieces, player, shovel, staminaCost, durabilityCost);
        }

        /// <summary>
        /// Shared gate for preview and commit. The outs are reset and the survey lists emptied
        /// first, so a refusal never leaves stale results behind.
        /// </summary>
        private ExcavationCommitRefusal Evaluate(
            DigFootprint footprint,
            Player player,
            ItemDrop.ItemData shovel,
            bool committing,
            DigSamples samples,
            out DigPlan plan,
            out ExcavationReadFault fault,
            out int pieces,
            out string obstruction,
            out float staminaCost,
            out float durabilityCost,
            out bool planned,
            out int cleared)
        {
            fault = ExcavationReadFault.None;
            plan = default(DigPlan);
            pieces = 0;
            obstruction = null;
            planned = false;
            cleared = 0;
            _pick.Clear();
            _remove.Clear();
            _fills.Clear();

            bool operationsRegistered = _ops.IsRegistered();
            // The ground is read only when the preview and commit could proceed. Otherwise the
            // plan stays default and fault stays None; BeforeWorldChecks gets the same flags and
            // picks the refusal.
            if (Available && operationsRegistered && !TerrainOp.m_forceDisableTerrainOps && !_inFlight.IsActive)
            {
                fault = _reader.Read(samples, footprint);
                if (fault == ExcavationReadFault.None)
                {
                    plan = DigPlanner.Plan(samples, footprint, WaterLevel());
                    planned = true;
                }
            }

            // Both costs are priced on the plan's lowered volume, so a default plan is priced on
            // its default volume.
            durabilityCost = DigCost.DurabilityCost(plan.LoweredVolume, Game.m_durabilityRate);
            staminaCost = DigCost.Stamina(plan.LoweredVolume);
            ExcavationCommitRefusal preChecks = DigGate.BeforeWorldChecks(
                Enabled, Available, operationsRegistered, TerrainOp.m_forceDisableTerrainOps,
                _inFlight.IsActive, fault, plan);
            if (preChecks != ExcavationCommitRefusal.None)
            {
                return preChecks;
            }
            // Checks that the shovel is equipped, the player is ready, durability is enough and
            // stamina is enough for the needed amount. This runs after the terrain pre-checks and
            // before any world query.
            ExcavationCommitRefusal gate = IronShovel.CanPay(Equipped(player, shovel), Ready(player),
                shovel.m_shared.m_useDurability, shovel.m_durability, durabilityCost,
                player.HaveStamina(DigCost.StaminaNeeded(plan.LoweredVolume, Game.m_staminaRate)));
            if (gate != ExcavationCommitRefusal.None)
            {
                // The preview resolves the same swing every frame, so an empty bar
                // would never show its dedicated flash; only the decision flashes.
                if (committing && gate == ExcavationCommitRefusal.NotEnoughStamina)
                {
                    FlashStamina();
                }
                return gate;
            }

            // The committing variant may give feedback through the ward check; the preview uses
            // the quiet one so it can repeat every frame.
            bool wardAllows = committing
                ? ExcavationWorldChecks.WardAllows(footprint, plan.Datum)
                : ExcavationWorldChecks.WardAllowsQuietly(footprint, plan.Datum);
            // The no-build area and the survey are checked only when the ward allows. The
            // obstruction count stays 0 when either check fails.
            bool noBuild = wardAllows && _world.InNoBuildArea(footprint, plan.Datum);
            bool overflow = false;
            // Surveys the band from the plan's bottom up to whichever is higher, the highest
            // loaded sample or the datum. This collects obstructions, clearable objects,
            // earth-fill blocks and building pieces in one pass.
            int obstructions = wardAllows && !noBuild
                ? _world.Survey(footprint, plan.Bottom, Math.Max(HighestGround(samples), plan.Datum),
                    _pick, _remove, _fills, out pieces, out overflow, out obstruction)
                : 0;
            // Counts the objects the survey listed for clearing; they are cleared only on commit.
            cleared = _pick.Count + _remove.Count;
            return DigGate.WorldChecks(wardAllows, noBuild, obstructions, overflow);
        }

        /// <summary>
        /// Starts a batch, spawns up front what the terrain-op cap never will and narrows
        /// the record to it.
        /// </summary>
        private DigRecord Place(DigFlightKind kind, DigRecord record, out ExcavationCommitRefusal refused)
        {
            refused = ExcavationCommitRefusal.None;
            // A missing operation gives NotRegistered. A batch already in flight gives Busy. In
            // both cases nothing is spawned.
            TerrainOp op = _ops.For(kind);
            if (op == null || !_inFlight.TryStart(kind, record, Time.time))
            {
                refused = op == null ? ExcavationCommitRefusal.NotRegistered : ExcavationCommitRefusal.Busy;
                return null;
            }
            // Spawns one terrain operation per vertex: at the After height for a dig, at the
            // Before height for an undo. X and Z are scaled by the vertex spacing.
            var spawned = new List<DigVertex>(record.Vertices.Count);
            foreach (DigVertex vertex in record.Vertices)
            {
                float height = kind == DigFlightKind.Dig ? vertex.After : vertex.Before;
                Vector3 point = new Vector3(vertex.X * ExcavationGeometry.VertexSpacing, ExcavationTerrainOps.OperationY(kind, height), vertex.Z * ExcavationGeometry.VertexSpacing);
                if (Attack.SpawnOnHitTerrain(point, op.gameObject, null, 0f, null, null, false) == null)
                {
                    // Stops at the first refused spawn, so the placed vertices are always a
                    // leading run of the record's list.
                    break;
                }
                spawned.Add(vertex);
            }
            // If nothing spawned, the in-flight slot is released, so a later attempt is not
            // reported as Busy.
            if (spawned.Count == 0)
            {
                _inFlight.Abandon();
                refused = ExcavationCommitRefusal.SpawnRefused;
                return null;
            }
            if (spawned.Count == record.Vertices.Count)
            {
                return record;
            }
            // A partial batch narrows the in-flight record. For example, 9 of 12 spawned gives a
            // 9-vertex record, and the log says 3 of 12 were refused.
            DigRecord narrowed = new DigRecord(record.Footprint, spawned);
            _inFlight.Narrow(narrowed);
            _log.Invoke("Excavation: the game refused " + N(record.Vertices.Count - spawned.Count) + " of " +
                N(record.Vertices.Count) + " operation(s) (its own ward or no-build re-check); only the rest were placed.");
            return narrowed;
        }

        /// <summary>
        /// Runs after the gate passed and the plan matched. Terrain operations are placed first, so
        /// a refused batch clears, fills and charges nothing.
        /// </summary>
        private string Commit(DigPlan plan, int pieces, Player player, ItemDrop.ItemData shovel,
            float staminaCost, float durabilityCost)
        {
            // The lowered vertices come from the commit samples that Evaluate just read into
            // _samples.
            var record = new DigRecord(plan.Footprint, DigPlanner.Lowered(plan, _samples));
            DigRecord placed = Place(DigFlightKind.Dig, record, out ExcavationCommitRefusal refused);
            if (placed == null)
            {
                return DigText.Refusal(refused, ExcavationReadFault.None, plan, null);
            }
            if (placed.Vertices.Count < record.Vertices.Count)
            {
                // Costs are priced on the asked-for volume; a narrowed batch pays for what ran.
                float share = placed.Vertices.Count / (float)record.Vertices.Count;
                staminaCost *= share;
                durabilityCost *= share;
            }
            // Clearing, filling and charging happen only after terrain operations were placed. The
            // history push waits for Update to verify the ground.
            int cleared = ExcavationClearing.Clear(player, _pick, _remove);
            int filled = Fill(placed);
            Charge(player, shovel, staminaCost, durabilityCost);
            _session.Dug();
            _shown.Invalidate();
            _lastPreviewRead = float.NaN;
            string text = "Digging " + N(placed.Vertices.Count) + " of " + N(record.Vertices.Count) + " point(s) to " + F(plan.Bottom) + " m.";
            if (cleared > 0)
            {
                text += " Cleared " + N(cleared) + " object(s) from the ground.";
            }
            if (filled > 0)
            {
                text += " Placed " + N(filled) + " earth block(s), taking out " + N(placed.FillRemoved.Count) + ".";
            }
            if (pieces > 0)
            {
                text += " " + N(pieces) + " building-piece collider(s) stand on the changed ground; their support is the game's own.";
            }
            // The text only goes to the log. The player's sentence arrives later, through Report,
            // when Update sees the outcome.
            _log.Invoke("Excavation committed: " + text);
            return string.Empty;
        }

        /// <summary>
        /// Raises the last recorded dig back to its Before heights, with the same kind of gate as a
        /// dig and no stamina or durability cost.
        /// </summary>
        internal string UndoWithShovel(Player player, ItemDrop.ItemData shovel)
        {
            if (!Available)
            {
                return DigText.Refusal(ExcavationCommitRefusal.Unavailable, ExcavationReadFault.None, default(DigPlan), null);
            }
            if (OnLadder())
            {
                return DigText.Refusal(ExcavationCommitRefusal.OnLadder, ExcavationReadFault.None, default(DigPlan), null);
            }
            // Only the most recent record can be undone.
            DigRecord record = _history.Last;
            if (record == null)
            {
                return DigText.Undo(UndoRefusal.Nothing);
            }
            if (_inFlight.IsActive)
            {
                return DigText.Undo(UndoRefusal.Busy);
            }
            if (!_ops.IsRegistered() || TerrainOp.m_forceDisableTerrainOps)
            {
                return DigText.Refusal(_ops.IsRegistered() ? ExcavationCommitRefusal.TerrainOpsDisabled : ExcavationCommitRefusal.NotRegistered,
                    ExcavationReadFault.None, default(DigPlan), null);
            }
            if (!Equipped(player, shovel) || !Ready(player))
            {
                return DigText.Refusal(ExcavationCommitRefusal.NoShovel, ExcavationReadFault.None, default(DigPlan), null);
            }

            ExcavationReadFault fault = _reader.Read(_check, record.Footprint);
            // Rebuilding and disagreeing tiles are reported as read faults. Any other fault is
            // treated as unknown ground.
            if (fault == ExcavationReadFault.Rebuilding || fault == ExcavationReadFault.TilesDisagree)
            {
                return DigText.ReadFault(fault);
            }
            UndoRefusal decision = fault == ExcavationReadFault.None
                ? DigUndo.Check(record, Read(_check))
                : UndoRefusal.UnknownGround;
            if (decision != UndoRefusal.None)
            {
                return DigText.Undo(decision);
            }

            // Survey band for the undo: from the lowest After up to the highest Before. For
            // example, After values -3 and -2 with Before values 0.5 and 1 survey from -3 to 1.
            float lowest = float.PositiveInfinity;
            float datum = float.NegativeInfinity;
            foreach (DigVertex vertex in record.Vertices)
            {
                lowest = Math.Min(lowest, vertex.After);
                datum = Math.Max(datum, vertex.Before);
            }
            if (!ExcavationWorldChecks.WardAllows(record.Footprint, datum))
            {
                return DigText.Refusal(ExcavationCommitRefusal.Protected, ExcavationReadFault.None, default(DigPlan), null);
            }
            if (_world.InNoBuildArea(record.Footprint, datum))
            {
                return DigText.Refusal(ExcavationCommitRefusal.NoBuildArea, ExcavationReadFault.None, default(DigPlan), null);
            }

            // The obstruction text is discarded. Any piece, obstruction, overflow, clearable
            // object or placed earth inside the footprint refuses the undo, because undo never
            // clears anything.
            int obstructions = _world.Survey(record.Footprint, lowest, datum, _pick, _remove, _fills,
                out int pieces, out bool overflow, out string _);
            bool blocked = overflow || obstructions > 0 || pieces > 0 || _pick.Count > 0 || _remove.Count > 0 || FillInside(record.Footprint);
            // Only the clearing lists are emptied; _fills is kept for Unfill once the batch is
            // placed.
            _pick.Clear();
            _remove.Clear();
            if (blocked)
            {
                return DigText.Undo(UndoRefusal.PieceInside);
            }

            DigRecord raised = Place(DigFlightKind.Undo, record, out ExcavationCommitRefusal refused);
            if (raised == null)
            {
                // With no batch placed, the surveyed fill blocks are dropped unused.
                _fills.Clear();
                return DigText.Refusal(refused, ExcavationReadFault.None, default(DigPlan), null);
            }
            // Fill is reversed once the raise is placed; the history record is removed only when
            // Update confirms it.
            Unfill(record);
            _shown.Invalidate();
            _lastPreviewRead = float.NaN;
            _log.Invoke("Excavation undo committed: raising " + N(raised.Vertices.Count) + " of " + N(record.Vertices.Count) + " point(s) back.");
            return string.Empty;
        }

        /// <summary>Places earth over the dug cells and takes displaced earth out of the store.</summary>
        private int Fill(DigRecord placed)
        {
            // The prefab is asked for even when filling is off, but earth is only touched when
            // filling is on and a prefab exists.
            GameObject prefab = FillPrefab == null ? null : FillPrefab();
            if (!FillEnabled || prefab == null)
            {
                // When filling is off, nothing is recorded, so the matching undo has no earth to
                // take back or restore.
                _fills.Clear();
                return 0;
            }
            _fillsOut.Clear();
            _fillOccupied.Clear();
            float bottom = float.PositiveInfinity;
            // Placed always holds at least one vertex, because Place returns null when none
            // spawned, so bottom is finite.
            foreach (DigVertex vertex in placed.Vertices) { bottom = Math.Min(bottom, vertex.After); }
            foreach (GameObject go in _fills)
            {
                if (go == null) { continue; }
                FillBlock block = EarthFillPlacement.Read(go);
                // Blocks this dig takes out are removed and remembered in FillRemoved, so an undo
                // can restore them. Blocks kept mark their cells as occupied.
                if (EarthFill.TakesOut(placed.Footprint, bottom, block))
                {
                    _fillsOut.Add(go);
                    placed.FillRemoved.Add(block);
                }
                else
                {
                    _fillOccupied.Add(block.Cell);
                }
            }
            _fills.Clear();
            ExcavationClearing.RemoveFill(_fillsOut);
            _fillsOut.Clear();
            // Plans new earth over the dug cells from the commit samples, skipping occupied cells.
            // Placement writes into the record's FillPlaced and returns how many blocks were
            // placed.
            EarthFill.Plan(placed.Footprint, bottom, Read(_samples), _fillOccupied, _fillPlan);
            return EarthFillPlacement.Place(prefab, _fillPlan, placed.FillPlaced);
        }

        /// <summary>Refuses an undo while earth we placed still stands inside its footprint.</summary>
        private bool FillInside(DigFootprint footprint)
        {
            // Looks only at the blocks the last survey found, so it must run after Survey fills
            // _fills.
            foreach (GameObject go in _fills)
            {
                if (go != null && EarthFill.Inside(footprint, EarthFillPlacement.Read(go).Cell)) { return true; }
            }
            return false;
        }

        /// <summary>Takes back the earth a dig placed and stands what it displaced where it was.</summary>
        private void Unfill(DigRecord record)
        {
            _fillsOut.Clear();
            foreach (GameObject go in _fills)
            {
                if (go == null) { continue; }
                FillBlock block = EarthFillPlacement.Read(go);
                // A surveyed block is removed only when it matches one of the blocks this dig
                // recorded as placed.
                foreach (FillBlock placed in record.FillPlaced)
                {
                    if (placed.Same(block)) { _fillsOut.Add(go); break; }
                }
            }
            _fills.Clear();
            ExcavationClearing.RemoveFill(_fillsOut);
            _fillsOut.Clear();
            GameObject prefab = FillPrefab == null ? null : FillPrefab();
            if (prefab != null && record.FillRemoved.Count > 0)
            {
                // Restores the blocks this dig took out; _fillPlan only collects the result and is
                // emptied right after.
                EarthFillPlacement.Place(prefab, record.FillRemoved, _fillPlan);
            }
            _fillPlan.Clear();
        }

        private static void Charge(Player player, ItemDrop.ItemData shovel, float staminaCost, float durabilityCost)
        {
            player.UseStamina(staminaCost);
            // Durability is changed only for items that use it; stamina is always charged.
            if (shovel.m_shared.m_useDurability)
            {
                shovel.m_durability = IronShovel.DurabilityAfter(shovel.m_durability, durabilityCost);
            }
        }

        private static bool Equipped(Player player, ItemDrop.ItemData shovel)
        {
            // Counts only the local player wielding this exact item instance, with a shovel name.
            return ReferenceEquals(player, Player.m_localPlayer) &&
                player.GetCurrentWeapon() == shovel &&
                IronShovel.IsShovelName(shovel.m_shared.m_name);
        }

        private static bool Ready(Player player)
        {
            // Refuses during attacks, dodges, staggers, knockbacks, minor actions, teleports, or
            // whenever the player cannot move.
            return !player.InAttack() && !player.InDodge() && player.CanMove() && !player.IsStaggering() &&
                !player.IsKnockedBack() && !player.InMinorAction() && !player.IsTeleporting();
        }

        private static bool OnLadder()
        {
            LadderRuntime climb = LadderRuntime.Current;
            return climb != null && climb.IsClimbing;
        }

        /// <summary>
        /// Flashes the HUD's empty stamina bar; any failure is ignored.
        /// </summary>
        private static void FlashStamina()
        {
            try
            {
                Hud hud = Hud.instance;
                if (hud != null)
                {
                    hud.StaminaBarEmptyFlash();
                }
            }
            catch
            {
            }
        }

        internal void Update()
        {
            // History is dropped whenever there is no local player or network scene, whether or
            // not a batch is in flight, so undo records never outlive the loaded world.
            if (Player.m_localPlayer == null || ZNetScene.instance == null)
            {
                _history.Clear();
            }
            if (!_inFlight.IsActive)
            {
                return;
            }
            DigRecord record = _inFlight.Record;
            DigFlightKind kind = _inFlight.Kind;
            try
            {
                float now = Time.time;
                // Time.time must have moved past the start, so verification begins on a later
                // frame than the spawn.
                if (now <= _inFlight.StartedAt || record == null)
                {
                    return;
                }
                if (Player.m_localPlayer == null || ZNetScene.instance == null)
                {
                    // Abandon's result decides whether the loss is logged, so it is logged once.
                    if (_inFlight.Abandon())
                    {
                        _log.Invoke("Excavation: the world went away before the " +
                            (kind == DigFlightKind.Dig ? "dig" : "fill") + " could be checked.");
                    }
                    return;
                }
                ExcavationReadFault fault = _reader.Read(_check, record.Footprint);
                // An unreadable footprint counts as Unreadable progress. Otherwise a dig is
                // measured against its After heights and an undo through DigUndo.
                ExcavationProgress progress = fault != ExcavationReadFault.None
                    ? ExcavationProgress.Unreadable
                    : kind == DigFlightKind.Dig
                        ? DigPlanner.Progress(record, Read(_check))
                        : DigUndo.Progress(record, Read(_check));
                ExcavationOutcome outcome = _inFlight.Observe(fault, progress, now);
                if (outcome == ExcavationOutcome.Waiting)
                {
                    return;
                }
                // Only a complete outcome changes history: a dig is pushed and an undone record is
                // removed. Other final outcomes are reported but leave history as it was.
                if (outcome == ExcavationOutcome.Complete)
                {
                    if (kind == DigFlightKind.Dig)
                    {
                        _history.Push(record);
                    }
                    else
                    {
                        _history.Remove(record);
                    }
                }
                _log.Invoke("Excavation " + (kind == DigFlightKind.Dig ? "dig" : "fill") + " of " +
                    N(record.Footprint.Width) + "x" + N(record.Footprint.Length) + " m at (" +
                    N(record.Footprint.MinX) + ", " + N(record.Footprint.MinZ) + "): " + outcome +
                    (fault != ExcavationReadFault.None ? " (" + fault + ")" : string.Empty) + ".");
                Publish(DigText.Outcome(outcome, kind, record.Footprint));
            }
            catch (Exception exception)
            {
                // The batch is released before the fault is published, so the in-flight slot does
                // not stay taken.
                _inFlight.Abandon();
                Publish(Fault(exception));
            }
        }

        private void Publish(string text)
        {
            // Empty text, such as a dig's return value, and a missing Report are both skipped;
            // exceptions from Report are swallowed.
            if (string.IsNullOrEmpty(text) || Report == null)
            {
                return;
            }
            try
            {
                Report(text);
            }
            catch
            {
            }
        }

        /// <summary>Stops the feature after a fault caught outside this class.</summary>
        internal string StopAfterFault(Exception exception) { return Fault(exception); }

        /// <summary>
        /// Every call hides the preview and logs. Only the first call invokes Faulted, and its
        /// exceptions are swallowed. The returned sentence is the same each time.
        /// </summary>
        private string Fault(Exception exception)
        {
            bool announce = !_faulted;
            _faulted = true;
            _shown.Hide();
            _log.Invoke("Excavation stopped after an unexpected fault (" + SafeFailure.Brief(exception) +
                "); it stays off until restart.");
            if (announce && Faulted != null)
            {
                try { Faulted(); } catch { }
            }
            return "Digging stopped after a fault: see the log.";
        }

        /// <summary>Whatever the camera's look ray comes across first.</summary>
        private ExcavationAim Aim(Player player, out int x, out int z, out float groundY, out Collider blocker)
        {
            x = 0;
            z = 0;
            groundY = float.NaN;
            blocker = null;
            GameCamera camera = GameCamera.instance;
            if (player == null || camera == null || player.m_eye == null)
            {
                return ExcavationAim.NoPlayer;
            }
            if (_aimMask == 0)
            {
                // The layer mask is built on the first call that finds it zero.
                _aimMask = LayerMask.GetMask(new[]
                {
                    "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle"
                });
            }
            Transform head = camera.transform;
            // The ray reaches 50 m from the camera, but a usable hit must also be within 8 m of
            // the player's eye.
            if (!Physics.Raycast(head.position, head.forward, out RaycastHit hit, 50f, _aimMask, QueryTriggerInteraction.Ignore))
            {
                return ExcavationAim.NoGround;
            }
            Collider collider = hit.collider;
            // Anything that is not a heightmap blocks the aim, unless it belongs to an earth-fill
            // block. A fill block is aimed through to its vertex, with its top as the ground
            // height.
            if (collider == null || collider.GetComponent<Heightmap>() == null)
            {
                ZNetView fill = collider == null ? null : collider.GetComponentInParent<ZNetView>();
                if (fill == null || !EarthFillPlacement.IsFill(fill.gameObject))
                {
                    blocker = collider;
                    return ExcavationAim.Blocked;
                }
                if (Vector3.Distance(player.m_eye.position, hit.point) > 8f) { return ExcavationAim.TooFar; }
                FillBlock block = EarthFillPlacement.Read(fill.gameObject);
                (int fx, int fz) = EarthFill.AimVertex(block);
                x = fx; z = fz; groundY = block.Top;
                return ExcavationAim.Ok;
            }
            if (Vector3.Distance(player.m_eye.position, hit.point) > 8f)
            {
                return ExcavationAim.TooFar;
            }
            // Hits on the heightmap snap to the nearest terrain vertex.
            x = ExcavationGeometry.SnapToVertex(hit.point.x);
            z = ExcavationGeometry.SnapToVertex(hit.point.z);
            groundY = hit.point.y;
            return ExcavationAim.Ok;
        }

        private static string NameOf(Collider collider)
        {
            if (collider == null)
            {
                return null;
            }
            // Names the root object and trims a suffix in parentheses, so "rock(Clone)" becomes
            // "rock". A name that starts with a parenthesis is kept whole.
            Transform root = collider.transform.root;
            string raw = (root != null ? root : collider.transform).name;
            int bracket = raw.IndexOf('(');
            return bracket > 0 ? raw.Substring(0, bracket).Trim() : raw;
        }

        /// <summary>
        /// Turns a sample buffer into a height lookup that gives null outside the read window or
        /// where no tile is loaded.
        /// </summary>
        private static Func<int, int, float?> Read(DigSamples samples)
        {
            return (x, z) => samples.Covers(x, z) && samples.IsLoaded(x, z) ? (float?)samples.Height(x, z) : null;
        }

        private static float? WaterLevel()
        {
            ZoneSystem zones = ZoneSystem.instance;
            // Null when no zone system exists.
            return zones == null ? (float?)null : zones.m_waterLevel;
        }

        /// <summary>Highest loaded ground in the read: the datum never drops below it.</summary>
        private static float HighestGround(DigSamples samples)
        {
            // Stays negative infinity when nothing is loaded, so the survey's Math.Max then falls
            // back to the plan's datum.
            float highest = float.NegativeInfinity;
            for (int z = samples.OriginZ; z < samples.OriginZ + samples.SideZ; z++)
            {
                for (int x = samples.OriginX; x < samples.OriginX + samples.SideX; x++)
                {
                    if (samples.IsLoaded(x, z) && samples.Height(x, z) > highest)
                    {
                        highest = samples.Height(x, z);
                    }
                }
            }
            return highest;
        }

        private static string N(int value) { return value.ToString(CultureInfo.InvariantCulture); }
        private static string F(float value) { return value.ToString("0.0", CultureInfo.InvariantCulture); }

        public void Dispose()
        {
            // Marking disposed first makes Available false, so anything that arrives during
            // shutdown is refused.
            _disposed = true;
            _shown.Hide();
            // An unconfirmed batch is dropped without being verified, and history is cleared, so
            // no undo survives the runtime.
            if (_inFlight.Abandon())
            {
                _log.Invoke("Excavation: a batch was still unconfirmed at shutdown.");
            }
            _history.Clear();
            _ops.Dispose();
        }
    }
}
