/*
 * Poses the local player's body, hands and feet on a ladder by hooking the game's native IK
 * callback with Harmony. Publish validates each accepted frame, finds or creates a per-rig Actor,
 * advances its limb gait and transition clock, and stores the frame. The static prefix and postfix
 * find that Actor by the callback's CharacterAnimEvent; the prefix restores the lease before
 * native IK runs and the postfix calls PoseInIK after it. Update gathers solve errors, deactivates
 * actors unseen for over a second and removes finished ones. Install must succeed first, the
 * static _current allows one installed instance, and Dispose or a first IK fault stops posing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;
using RenroNor.ConcernedLadders.Domain;
using RenroNor.ConcernedLadders.Domain.Animation;
using RenroNor.Diagnostics;
using RenroNor.Ladders;
using UnityEngine;

namespace RenroNor.ConcernedLadders.Runtime.Animation;

internal sealed class OriginalClimbPresenter : IClimbPresenter, IDisposable
{
    /// <summary>
    /// Native animator activity found by NativeActionNow; Strongest ranks Minor above Attack above
    /// None.
    /// </summary>
    private enum NativeKind
    {
        None,
        Attack,
        Minor
    }

    /// <summary>
    /// The installed instance; the static Harmony prefix and postfix reach a presenter only through
    /// this field, so Install refuses while it is set and Dispose clears it only when it still
    /// points at this instance.
    /// </summary>
    private static OriginalClimbPresenter? _current;

    private readonly Action<string> _log;

    /// <summary>
    /// Owns the OnAnimatorIK patch; it is set only just before Patch is called and is undone by
    /// UnpatchSelf in Dispose.
    /// </summary>
    private Harmony? _harmony;

    /// <summary>
    /// True only between a successful Install and Dispose or the first IK fault; Publish and the
    /// layer-0 posing in the IK postfix do nothing while it is false.
    /// </summary>
    private bool _ready;

    private bool _disposing;

    /// <summary>
    /// Brief text of the first IK-callback fault; once set, every Publish call throws with it.
    /// </summary>
    private string? _failure;

    /// <summary>
    /// Player and session most recently ended by End; Publish drops further frames for that same
    /// pair, so an ended session cannot revive its actor until the frame's Session value changes.
    /// </summary>
    private Player? _closedPlayer;

    private int _closedSession;

    /// <summary>
    /// Keyed by the CharacterAnimEvent that the IK callbacks receive as their instance, so
    /// BeforeNativeIK and AfterNativeIK find an actor with a single lookup.
    /// </summary>
    private readonly Dictionary<CharacterAnimEvent, Actor> _actors = new();

    /// <summary>
    /// Reused scratch list for Update, because the dictionary cannot be changed while it is being
    /// enumerated.
    /// </summary>
    private readonly List<CharacterAnimEvent> _remove = new();

    internal OriginalClimbPresenter(Action<string> log)
    {
        _log = log;
    }

    /// <summary>
    /// Returns false without changing anything when already installed or disposing. Any failure is
    /// logged and the instance is disposed, which sets _disposing, so a failed instance can never
    /// be installed again.
    /// </summary>
    public bool Install(string harmonyId)
    {
        if (_harmony is not null || _disposing)
        {
            return false;
        }

        try
        {
            // Only one presenter may be reachable from the static callbacks at a time.
            if (_current is not null)
            {
                throw new InvalidOperationException("Another original presenter is still restoring its rig.");
            }

            // Looks up the OnAnimatorIK overload taking one int; the null check turns a missing
            // method into the logged failure path.
            MethodInfo native = AccessTools.Method(typeof(CharacterAnimEvent), "OnAnimatorIK", new[] { typeof(int) })!;
            if (native is null)
            {
                throw new InvalidOperationException("Installed player has no supported native IK callback.");
            }

            // Checks the owners already patching the same method; a patch from the listed pose id
            // is refused instead of being stacked with this one.
            Patches patches = Harmony.GetPatchInfo(native);
            if (patches is not null)
            {
                foreach (string owner in patches.Owners)
                {
                    if (owner == "com.renronor.valheim.concernedladders.pose")
                    {
                        throw new InvalidOperationException("Retire the rejected ladder pose before installing the original presenter.");
                    }
                }
            }

            _harmony = new Harmony(harmonyId);
            // The prefix and postfix wrap every native IK pass, so the lease is restored before
            // the game's own IK and the climbing pose is written after it.
            _harmony.Patch(
                native,
                prefix: new HarmonyMethod(typeof(OriginalClimbPresenter), nameof(BeforeNativeIK)),
                postfix: new HarmonyMethod(typeof(OriginalClimbPresenter), nameof(AfterNativeIK)));
            _current = this;
            _ready = true;
            return true;
        }
        catch (Exception error)
        {
            Log("Original climbing presentation unavailable: " + SafeFailure.Brief(error));
            Dispose();
            return false;
        }
    }

    /// <summary>
    /// Accepts one presentation frame for the local player and updates that player's actor; the
    /// pose itself is written later, in the IK postfix. Any error inside ends the player's climb
    /// with a fault and is rethrown wrapped, so the caller sees every rejected frame.
    /// </summary>
    public void Publish(Player player, in ClimbPresentationFrame frame)
    {
        if (_failure is not null)
        {
            throw new InvalidOperationException("Original presentation disabled after an IK fault: " + _failure);
        }

        // Frames for remote players, or while not installed, are ignored without error.
        if (!_ready || _disposing || !LocalOwner(player))
        {
            return;
        }

        // Drops late frames from the session that End has just closed.
        if (ReferenceEquals(player, _closedPlayer) && frame.Session == _closedSession)
        {
            return;
        }

        try
        {
            // Rejects non-finite or out-of-range frames before any actor state changes.
            Validate(frame);
            Actor? actor = null;
            // A linear scan is enough because the table never holds more than two actors.
            foreach (Actor candidate in _actors.Values)
            {
                if (ReferenceEquals(candidate.Rig.Player, player))
                {
                    actor = candidate;
                    break;
                }
            }

            if (actor is null)
            {
                // A third actor is treated as a fault instead of growing the table.
                if (_actors.Count >= 2)
                {
                    throw new InvalidOperationException("Unexpected local presentation actor count.");
                }

                // The binding's Events component becomes the key the IK callbacks look up.
                OriginalRigBinding created = OriginalRigBinding.Create(player);
                actor = new Actor(created);
                _actors.Add(created.Events, actor);
            }

            // A binding invalidated by a rig, controller or scale change is not rebound in place;
            // throwing routes through End for this player.
            if (!actor.Rig.Valid)
            {
                throw new InvalidOperationException("Player rig/controller/scale changed; a fresh binding is required.");
            }

            // A frame is fresh when the actor was inactive or the session, discontinuity marker or
            // tuning version changed; fresh frames rebind the gait and restart blends and clocks.
            bool fresh = !actor.Active ||
                          actor.Frame.Session != frame.Session ||
                          actor.Frame.Discontinuity != frame.Discontinuity ||
                          actor.TuningVersion != ClimbTuning.Version;
            // Non-fresh frames need a strictly newer Sample number; repeats and older ones are
            // dropped without error.
            if (!fresh && frame.Sample <= actor.Frame.Sample)
            {
                return;
            }

            // Elapsed time between accepted frames, 0 on fresh frames. A backwards clock or a gap
            // above 0.5 s is a fault, e.g. SampleTime 10.0 followed by 10.6 throws.
            float dt = fresh ? 0f : frame.SampleTime - actor.Frame.SampleTime;
            if (dt < 0f || dt > 0.5f)
            {
                throw new InvalidOperationException("Accepted presentation clock changed or stalled.");
            }

            float travel = fresh ? 0f : frame.Travel - actor.Frame.Travel;
            bool wasSlide = !fresh && actor.Frame.Motion == PresentedMotion.Slide;
            bool slide = frame.Motion == PresentedMotion.Slide;
            // The gait is bound on fresh frames and again when a slide ends, so contacts are
            // chosen from the current height instead of the height before the slide.
            if (fresh || (wasSlide && !slide))
            {
                // Binds over rungs 0 to LastRung starting at the run's bottom plus RungOrigin,
                // spaced by RungPitch; for ground mounts, air catches and top entries the feet
                // height comes from TransitionTo instead of Feet.
                if (!actor.Gait.Bind(
                    ClimbTuning.Gait,
                    frame.Run.Bottom.Y + frame.RungOrigin,
                    frame.Run.RungPitch,
                    0,
                    frame.LastRung,
                    actor.Rig.ShoulderHeight - ClimbTuning.PelvisDrop,
                    frame.Motion == PresentedMotion.GroundMount ||
                    frame.Motion == PresentedMotion.AirCatch ||
                    frame.Motion == PresentedMotion.TopEntry
                        ? frame.TransitionTo.Y
                        : frame.Feet.Y))
                {
                    throw new InvalidOperationException("No real rung span can bind the original contacts.");
                }

                if (fresh)
                {
                    // Fit statistics survive a discontinuity inside one session and are reset only
                    // when the session changes.
                    if (actor.Frame.Session != frame.Session)
                    {
                        actor.Fit.Reset();
                    }

                    actor.Age = 0f;
                    actor.SlideBlend = 0f;
                    actor.TuningVersion = ClimbTuning.Version;
                    actor.Caught = frame.Motion == PresentedMotion.AirCatch;
                }
            }
            else if (frame.GeometryRevision != actor.Frame.GeometryRevision)
            {
                // On a continuing climb a geometry change only refreshes the rung bounds; if the
                // refresh fails the frame is rejected as a fault.
                if (!actor.Gait.RefreshBounds(
                    frame.Run.Bottom.Y + frame.RungOrigin,
                    0,
                    frame.LastRung))
                {
                    throw new InvalidOperationException("Run refresh removed a contact or changed rung alignment.");
                }
            }

            // Only sustained climbing and holding advance the gait; transitions and slides keep
            // the existing contacts.
            if (frame.Motion == PresentedMotion.Climb ||
                frame.Motion == PresentedMotion.Fast ||
                frame.Motion == PresentedMotion.Hold)
            {
                // Hold is passed only when the menu hold flag or Hold motion coincides with travel
                // under 1e-6 since the previous frame.
                if (!actor.Gait.Update(frame.Feet.Y, dt, (frame.MenuHold || frame.Motion == PresentedMotion.Hold) && Mathf.Abs(travel) < 0.000001f))
                {
                    throw new InvalidOperationException("Invalid completed-travel sample for original contacts.");
                }
            }

            // SlideBlend moves toward 1 over 0.08 s while sliding and back to 0 over 0.12 s; at dt
            // 0.02 that is 0.25 per frame into a slide and about 0.167 per frame out of one.
            actor.SlideBlend = Mathf.MoveTowards(
                actor.SlideBlend,
                slide ? 1f : 0f,
                dt / (slide ? 0.08f : 0.12f));
            AdvanceTransition(actor, frame, fresh, dt);
            // Age accumulates accepted frame time since the last fresh frame.
            actor.Age += dt;
            actor.Frame = frame;
            actor.Active = true;
            // Seen stamps arrival time; Update deactivates the actor after more than a second
            // without frames.
            actor.Seen = Time.time;
        }
        catch (Exception error)
        {
            // End runs before rethrowing so the IK postfix stops posing this player.
            End(player, ClimbEnd.Fault);
            throw new InvalidOperationException("Original animation binding/frame failed: " + SafeFailure.Brief(error));
        }
    }

    /// <summary>
    /// Keeps actor.Transition and its progress clock in step with the frame. Exit and top-entry
    /// motions are driven by the frame's own Transition value, with ProgressRate estimated for
    /// extrapolation between frames; ground mounts and air catches are timed locally once started
    /// on a fresh frame; anything else clears the action.
    /// </summary>
    private static void AdvanceTransition(Actor actor, in ClimbPresentationFrame frame, bool fresh, float dt)
    {
        TransitionKind? kind = frame.Motion switch
        {
            PresentedMotion.TopFinish => TransitionKind.TopExit,
            PresentedMotion.StepOff => TransitionKind.SideExit,
            PresentedMotion.BottomStepOff => TransitionKind.BottomStepOff,
            PresentedMotion.TopEntry => TransitionKind.TopEntry,
            _ => null
        };
        if (kind is not null)
        {
            float progress = Mathf.Clamp01(frame.Transition);
            // A new kind, or none before, restarts the action at the reported progress with zero
            // rate and seeds limb weights from its curve.
            if (actor.Transition is null || actor.Transition.Kind != kind.Value)
            {
                actor.Transition = ClimbTuning.Action(kind.Value);
                actor.EntryTimed = false;
                actor.TransitionProgress = actor.ShownProgress = progress;
                actor.ProgressRate = 0f;
                SeedWeights(actor, progress);
            }
            else if (dt > 0.0001f)
            {
                // The rate is floored at zero so progress stepping back never extrapolates
                // backwards; e.g. 0.30 then 0.34 over dt 0.02 gives a rate of 2 per second.
                actor.ProgressRate = Mathf.Max(0f, (progress - actor.TransitionProgress) / dt);
                actor.TransitionProgress = progress;
            }
            actor.ProgressAt = Time.time;
            return;
        }
        // Mount and catch actions start only on a fresh frame; their rate is one over the action
        // length, with the length floored at 0.05 s.
        if (fresh && (frame.Motion == PresentedMotion.GroundMount || frame.Motion == PresentedMotion.AirCatch))
        {
            actor.Transition = ClimbTuning.Action(frame.Motion == PresentedMotion.AirCatch
                ? TransitionKind.AirCatch
                : TransitionKind.GroundMount);
            actor.TransitionProgress = actor.ShownProgress = 0f;
            actor.ProgressRate = 1f / Mathf.Max(0.05f, actor.Transition.Seconds);
            actor.ProgressAt = Time.time;
            actor.EntryTimed = true;
            SeedWeights(actor, 0f);
            return;
        }
        // Timed entries keep running on later frames whatever the motion, adding dt over the
        // action length; with Seconds 0.4 and dt 0.02 each frame adds 0.05, so 20 frames reach 1.
        // The action ends only once the smoothed ShownProgress has also reached 0.999.
        if (actor.Transition is not null && actor.EntryTimed)
        {
            actor.TransitionProgress = Mathf.Clamp01(actor.TransitionProgress +
                dt / Mathf.Max(0.05f, actor.Transition.Seconds));
            actor.ProgressAt = Time.time;
            if (actor.TransitionProgress >= 1f && actor.ShownProgress >= 0.999f)
            {
                actor.Transition = null;
            }
            return;
        }
        // Any other motion drops the action, including a frame-driven exit whose motion has ended.
        actor.Transition = null;
    }

    /// <summary>
    /// Sets the shown limb weights to the new action's weights at its start progress, so the
    /// per-limb easing in PoseInIK starts on the action's curve instead of the previous weights.
    /// </summary>
    private static void SeedWeights(Actor actor, float progress)
    {
        if (actor.Transition is null)
        {
            return;
        }

        for (int limb = 0; limb < 4; limb++)
        {
            actor.ShownWeight[limb] = actor.Transition.WeightAt(limb, progress);
        }
    }

    /// <summary>
    /// Marks matching actors inactive, all of them when player is null, writing a final fit report
    /// and flushing the contact trace for those that were active. reason is not used. The last
    /// actor matched becomes the closed player and session that Publish ignores.
    /// </summary>
    public void End(Player? player, ClimbEnd reason)
    {
        _ = reason;
        foreach (Actor actor in _actors.Values)
        {
            if (player is null || ReferenceEquals(actor.Rig.Player, player))
            {
                if (actor.Active)
                {
                    actor.Fit.Report(this, Time.time, final: true);
                    ContactTrace.Flush();
                }

                actor.Active = false;
                _closedPlayer = actor.Rig.Player;
                _closedSession = actor.Frame.Session;
            }
        }
    }

    /// <summary>
    /// Per-frame housekeeping; deltaTime is not used. An actor is kept while it is active or while
    /// its lease still reports pending changes.
    /// </summary>
    public void Update(float deltaTime)
    {
        _ = deltaTime;
        _remove.Clear();
        foreach (KeyValuePair<CharacterAnimEvent, Actor> pair in _actors)
        {
            Actor actor = pair.Value;
            if (actor.Active && actor.Rig.Valid)
            {
                for (int limb = 0; limb < 4; limb++)
                {
                    // Asked is set only for limbs given full weight in the last IK pass; the
                    // distance from the limb's end bone to that goal is the solve error handed to
                    // FitCounters.
                    if (actor.Asked[limb])
                    {
                        actor.Fit.Solved(limb, Vector3.Distance(actor.Rig.Ends[limb].position, actor.LastPivot[limb]));
                    }
                }

                // Contact measurement runs only when fit logging or contact tracing is on.
                if (ClimbTuning.LogFit || ClimbTuning.TraceContacts)
                {
                    MeasureContacts(actor);
                }
            }

            // Deactivates actors whose rig lost validity or local ownership, or that received no
            // frame for more than 1 s.
            if (!actor.Rig.Valid || !LocalOwner(actor.Rig.Player) || Time.time - actor.Seen > 1f)
            {
                actor.Active = false;
            }

            // Unity's null comparison also matches destroyed objects, so actors whose events
            // component or player was destroyed are removed even with a pending lease.
            if (pair.Key == null || actor.Rig.Player == null || (!actor.Active && !actor.Lease.Pending))
            {
                _remove.Add(pair.Key);
            }
        }

        foreach (CharacterAnimEvent key in _remove)
        {
            _actors.Remove(key);
        }

        // A destroyed Player compares equal to null through Unity's equality; assigning real null
        // releases the reference still held here.
        if (_closedPlayer == null)
        {
            _closedPlayer = null;
        }
    }

    /// <summary>
    /// Compares each limb's solved contact patch with the target PoseInIK asked for and feeds the
    /// fit counters and the trace. Only planted contacts are anchored: while a planted limb keeps
    /// the same target, drift is measured from the patch position recorded when it was first
    /// planted.
    /// </summary>
    private void MeasureContacts(Actor actor)
    {
        for (int limb = 0; limb < 4; limb++)
        {
            ContactRecord record = actor.Record[limb];
            // Limbs with no contact, a skipped goal or an effective weight at or below 0.01 lose
            // their anchor; traced rows use -1 as the patch error.
            if (!record.Has || record.Skipped || record.Effective <= 0.01f)
            {
                actor.Anchored[limb] = false;
                if (ClimbTuning.TraceContacts && record.Has)
                {
                    ContactTrace.Row(actor.Frame, limb, record, Vector3.zero, -1f, 0f, 0f, 0f);
                }

                continue;
            }

            Vector3 patch = actor.Rig.Patch(limb);
            float patchError = Vector3.Distance(patch, record.Target);
            RungProfile profile = record.Profile;
            // The patch is taken relative to the rung centre: along is the vertical offset, across
            // the offset along the outward direction.
            Vector3 relative = patch - record.RungCentre;
            float along = relative.y;
            float across = Vector3.Dot(relative, record.Outward);
            float gap;
            if (profile.Round)
            {
                // Round rungs give the radial distance minus radius, e.g. along 0.04 and across
                // 0.03 around radius 0.03 give 0.05 - 0.03 = 0.02.
                gap = Mathf.Sqrt(along * along + across * across) - profile.Radius;
            }
            else
            {
                // Box rungs give the signed distance to the rectangle: past a corner both excesses
                // are positive and combine as a hypotenuse, otherwise the larger excess is used,
                // which is negative inside.
                float ax = Mathf.Abs(along) - profile.HalfHeight;
                float az = Mathf.Abs(across) - profile.HalfDepth;
                gap = ax > 0f && az > 0f ? Mathf.Sqrt(ax * ax + az * az) : Mathf.Max(ax, az);
            }
            // The stored gap is then replaced: hands keep the surface distance less PalmThickness,
            // while feet use only the height above the rung top, along minus radius or half
            // height.
            gap = record.Hand ? gap - ClimbTuning.PalmThickness : along - (profile.Round ? profile.Radius : profile.HalfHeight);
            // A contact counts as faded when its effective weight fell more than 0.01 below its
            // requested weight.
            bool faded = record.Effective < record.Requested - 0.01f;
            // A target unchanged within 1 mm (squared distance under 1e-6) keeps the anchor and
            // reports drift from the first patch.
            if (record.Planted && actor.Anchored[limb] &&
                (record.Target - actor.AnchorTarget[limb]).sqrMagnitude < 0.000001f)
            {
                actor.Fit.Planted(limb, patchError, gap, Vector3.Distance(patch, actor.AnchorPatch[limb]), faded);
            }
            else if (record.Planted)
            {
                actor.Anchored[limb] = true;
                actor.AnchorTarget[limb] = record.Target;
                actor.AnchorPatch[limb] = patch;
                actor.Fit.Planted(limb, patchError, gap, 0f, faded);
            }
            else
            {
                actor.Anchored[limb] = false;
            }

            if (ClimbTuning.TraceContacts)
            {
                // Trace-only joint measures: feet use the knee offset from Knee, hands a signed
                // horizontal forearm angle against the rung's lateral direction.
                float sideways = 0f, toward = 0f;
                if (!record.Hand)
                {
                    Knee(actor, limb, record.Outward, out sideways, out toward);
                }
                else
                {
                    Transform upper = actor.Rig.Animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
                    Transform lower = actor.Rig.Animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
                    if (upper != null && lower != null)
                    {
                        Vector3 forearm = lower.position - upper.position;
                        forearm.y = 0f;
                        sideways = Vector3.SignedAngle(
                            forearm,
                            Vector3.Cross(Vector3.up, -record.Outward),
                            Vector3.up);
                    }
                }

                ContactTrace.Row(actor.Frame, limb, record, patch, patchError, gap, sideways, toward);
            }
        }
    }

    /// <summary>
    /// Projects the knee onto the hip-to-ankle segment, with t clamped to 0..1, and splits the
    /// remaining offset into a sideways part and a part toward the ladder surface. Sideways is
    /// negated for the left leg so a positive value points away from the body's midline on both
    /// legs. limb 2 selects the left leg, any other value the right; both outputs stay 0 when a
    /// bone is missing.
    /// </summary>
    private static void Knee(Actor actor, int limb, Vector3 outward, out float sideways, out float toward)
    {
        sideways = toward = 0f;
        Animator animator = actor.Rig.Animator;
        bool left = limb == 2;
        Transform hip = animator.GetBoneTransform(left ? HumanBodyBones.LeftUpperLeg : HumanBodyBones.RightUpperLeg);
        Transform knee = animator.GetBoneTransform(left ? HumanBodyBones.LeftLowerLeg : HumanBodyBones.RightLowerLeg);
        Transform ankle = animator.GetBoneTransform(left ? HumanBodyBones.LeftFoot : HumanBodyBones.RightFoot);
        if (hip == null || knee == null || ankle == null)
        {
            return;
        }

        Vector3 hipAnkle = ankle.position - hip.position;
        // The 1e-6 guard keeps a coincident hip and ankle from dividing by zero.
        float t = hipAnkle.sqrMagnitude > 0.000001f
            ? Mathf.Clamp01(Vector3.Dot(knee.position - hip.position, hipAnkle) / hipAnkle.sqrMagnitude)
            : 0f;
        Vector3 off = knee.position - (hip.position + hipAnkle * t);
        Vector3 toSurface = -outward;
        Vector3 right = Vector3.Cross(Vector3.up, toSurface);
        sideways = Vector3.Dot(off, right) * (left ? -1f : 1f);
        toward = Vector3.Dot(off, toSurface);
    }

    /// <summary>
    /// Harmony prefix: on layer 0 only, asks the actor's lease to restore the rig before the game's
    /// IK runs; a failure disables the presenter through Fail.
    /// </summary>
    private static void BeforeNativeIK(CharacterAnimEvent __instance, int layerIndex)
    {
        OriginalClimbPresenter? presenter = _current;
        if (presenter is null || layerIndex != 0 || !presenter._actors.TryGetValue(__instance, out Actor? actor))
        {
            return;
        }

        try
        {
            actor.Lease.RestoreInIK(actor.Rig.Animator);
        }
        catch (Exception error)
        {
            presenter.Fail("Original IK restoration failed", error);
        }
    }

    /// <summary>
    /// Harmony postfix. On layers other than 0 it only reasserts the lease on active actors; on
    /// layer 0 it calls PoseInIK for an active local actor, and on failure records the fault and
    /// tries to restore the rig, ignoring a second error. Afterwards it drops the actor if it is
    /// inactive with nothing pending in its lease.
    /// </summary>
    private static void AfterNativeIK(CharacterAnimEvent __instance, int layerIndex)
    {
        OriginalClimbPresenter? presenter = _current;
        if (presenter is null || !presenter._actors.TryGetValue(__instance, out Actor? actor))
        {
            return;
        }

        if (layerIndex != 0)
        {
            if (actor.Active && presenter._ready && !presenter._disposing)
            {
                try
                {
                    actor.Lease.ReassertInIK(actor.Rig.Animator);
                }
                catch (Exception error)
                {
                    presenter.Fail("Original climbing pose stopped", error);
                }
            }
            return;
        }
        if (actor.Active && presenter._ready && !presenter._disposing && LocalOwner(actor.Rig.Player))
        {
            try
            {
                presenter.PoseInIK(actor);
            }
            catch (Exception error)
            {
                presenter.Fail("Original climbing pose stopped", error);
                try
                {
                    actor.Lease.RestoreInIK(actor.Rig.Animator);
                }
                catch
                {
                }
            }
        }
        if (!actor.Active && !actor.Lease.Pending)
        {
            presenter._actors.Remove(__instance);
        }
    }

    /// <summary>
    /// True only for the game's local player whose network view is valid and owned here; Unity's
    /// null semantics make a destroyed player fail.
    /// </summary>
    private static bool LocalOwner(Player? player)
    {
        if (player == null || player != Player.m_localPlayer)
        {
            return false;
        }

        ZNetView view = player.GetComponent<ZNetView>();
        return view != null && view.IsValid() && view.IsOwner();
    }

    /// <summary>
    /// Rejects a negative sample, any non-finite number or point, an unclimbable run, LastRung
    /// outside 1..4096, a face other than Front or Rear, a Motion value outside 0..9, or a
    /// NativeAction bit beyond the four body parts.
    /// </summary>
    private static void Validate(in ClimbPresentationFrame frame)
    {
        if (frame.Sample < 0 || !LimbGait.Finite(frame.SampleTime) ||
            !LimbGait.Finite(frame.Travel) || !LimbGait.Finite(frame.StepTravel) ||
            !frame.Feet.IsFinite || !frame.Run.IsClimbable ||
            !frame.Run.Bottom.IsFinite || !frame.Run.Top.IsFinite ||
            !frame.TransitionFrom.IsFinite || !frame.TransitionTo.IsFinite ||
            !LimbGait.Finite(frame.RungPlane) || !LimbGait.Finite(frame.RungOrigin) ||
            !LimbGait.Finite(frame.Transition) ||
            frame.LastRung is < 1 or > 4096 || frame.Face is not (LadderFace.Front or LadderFace.Rear) ||
            (int)frame.Motion is < 0 or > 9 ||
            (frame.NativeAction & ~(NativeActionParts.LeftArm | NativeActionParts.RightArm |
                NativeActionParts.UpperBody | NativeActionParts.Head)) != 0)
        {
            throw new InvalidOperationException("Non-finite or unsupported accepted presentation frame.");
        }
    }

    /// <summary>
    /// Shuts down once; later calls return at once. It ends every actor, schedules cleanup through
    /// OriginalIKCleanup for each animator whose lease is still pending, clears all tables,
    /// unpatches while swallowing errors, and releases _current only if it still points here.
    /// </summary>
    public void Dispose()
    {
        if (_disposing)
        {
            return;
        }

        // _ready drops before anything else so IK callbacks arriving during shutdown do not pose.
        _ready = false;
        _disposing = true;
        End(null, ClimbEnd.Disabled);
        foreach (Actor actor in _actors.Values)
        {
            if (actor.Rig.Animator != null && actor.Lease.Pending)
            {
                try
                {
                    OriginalIKCleanup.Schedule(actor.Rig.Animator, actor.Lease);
                }
                catch (Exception error)
                {
                    Log("Original rig cleanup could not be scheduled: " + SafeFailure.Brief(error));
                }
            }
        }

        _actors.Clear();
        _remove.Clear();
        _closedPlayer = null;
        try
        {
            _harmony?.UnpatchSelf();
        }
        catch
        {
        }

        _harmony = null;
        if (ReferenceEquals(_current, this))
        {
            _current = null;
        }
    }

    /// <summary>
    /// Keeps only the first fault: it stops posing, ends every actor and logs once; Publish then
    /// throws on every call.
    /// </summary>
    private void Fail(string context, Exception error)
    {
        if (_failure is not null)
        {
            return;
        }

        _failure = SafeFailure.Brief(error);
        _ready = false;
        End(null, ClimbEnd.Fault);
        Log(context + ": " + _failure);
    }

    /// <summary>
    /// Errors from the log sink are swallowed so logging cannot break IK callbacks or shutdown.
    /// </summary>
    private void Log(string message)
    {
        try
        {
            _log(message);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs inside the layer-0 IK postfix and writes this frame's pose through the actor's lease:
    /// one body position and rotation, then an IK goal and bend hint per limb. Native actions can
    /// take over the arms, upper body and head; transitions reshape weights and targets; reach
    /// limits fade or skip limbs. Each limb's outcome is stored in Record for MeasureContacts and
    /// counted in Fit.
    /// </summary>
    private void PoseInIK(Actor actor)
    {
        OriginalRigBinding binding = actor.Rig;
        // An invalid binding or an unbound gait deactivates the actor instead of posing from stale
        // data.
        if (!binding.Valid || !actor.Gait.Ready)
        {
            actor.Active = false;
            return;
        }

        binding.BindBodyInIK();
        Animator animator = binding.Animator;

        ClimbPresentationFrame frame = actor.Frame;
        // outward is the run's standing side flattened to horizontal and multiplied by the numeric
        // face value; toward points at the ladder and right is its horizontal perpendicular.
        Vector3 outward = new(frame.Run.StandingSide.X, 0f, frame.Run.StandingSide.Z);
        outward *= (int)frame.Face;
        Vector3 toward = -outward;
        Vector3 right = Vector3.Cross(Vector3.up, toward);
        Vector3 pelvis = binding.Player.transform.position;
        NativeActionParts nativeParts = frame.NativeAction;
        // An attack with the hammer equipped leaves only the right arm to native animation; any
        // other attack or a minor action leaves both arms, the upper body and the head.
        NativeKind nativeKind = NativeActionNow(animator);
        if (nativeKind == NativeKind.Attack && frame.HammerEquipped)
        {
            nativeParts |= NativeActionParts.RightArm;
        }
        else if (nativeKind != NativeKind.None)
        {
            nativeParts |= NativeActionParts.LeftArm | NativeActionParts.RightArm |
                NativeActionParts.UpperBody | NativeActionParts.Head;
        }

        actor.Fit.Begin(this, frame.Motion, Time.time);

        TransitionAction? action = actor.Transition;
        // Progress comes from the actor's smoothed clock rather than straight from the frame.
        float progress = action is null ? 0f : actor.ProgressNow(Time.time, Time.deltaTime);
        bool leave = action is not null &&
                     (action.Kind == TransitionKind.TopExit ||
                      action.Kind == TransitionKind.SideExit ||
                      action.Kind == TransitionKind.BottomStepOff);
        float bodyWeight = action is null ? 1f : action.BodyWeightAt(progress);
        // When native animation owns the upper body, the body goal gets zero weight.
        if ((nativeParts & NativeActionParts.UpperBody) != 0)
        {
            bodyWeight = 0f;
        }
        // Sway fades out and lean blends toward SlideLean as SlideBlend rises.
        float sway = actor.Gait.Sway * (1f - actor.SlideBlend);
        float lean = Mathf.Lerp(ClimbTuning.Lean, ClimbTuning.SlideLean, actor.SlideBlend);
        if (action is not null)
        {
            lean += action.LeanAt(progress);
        }
        Vector3 to = Vector(frame.TransitionTo);
        Vector3 from = Vector(frame.TransitionFrom);
        Vector3 transitionForward = to - from;
        transitionForward.y = 0f;
        // Facing follows the horizontal transition direction when it is longer than 0.02 m
        // (squared 0.0004), otherwise the ladder direction.
        Vector3 facing = transitionForward.sqrMagnitude > 0.0004f ? transitionForward.normalized : toward;
        bool sustained = frame.Motion == PresentedMotion.Climb || frame.Motion == PresentedMotion.Fast;
        actor.Gait.Body(
            frame.Feet.Y,
            out float bodyUp,
            out float bodyToward,
            out float bodySide);
        // BodyBlend reaches 1 within 0.25 s of sustained climbing and falls back at the same rate
        // otherwise; its eased value scales the gait's body offsets.
        actor.BodyBlend = Mathf.MoveTowards(actor.BodyBlend, sustained ? 1f : 0f, Time.deltaTime / 0.25f);
        float bodyGait = LimbGait.Ease(actor.BodyBlend);
        lean += bodySide * bodyGait;
        float actionUp = action is null ? 0f : action.BodyUpAt(progress);
        float actionToward = action is null ? 0f : action.BodyTowardAt(progress);

        // topApproach rises from 0 to 1 as the pelvis climbs through TopApproachSpan, starting
        // TopApproachFrom below the top; it lowers the body, moves it toward the ladder and adds
        // lean. During TopExit it fades out over progress 0.05 to 0.35, e.g. progress 0.2 keeps 1
        // - Smooth01(0.5) = 0.5 of it; during TopEntry it only fades in over 0.55 to 0.85.
        float topApproach = Smooth01((pelvis.y - (frame.Run.Top.Y - ClimbTuning.TopApproachFrom)) / ClimbTuning.TopApproachSpan);
        if (action is not null && action.Kind == TransitionKind.TopExit)
        {
            topApproach *= 1f - Smooth01((progress - 0.05f) / 0.3f);
        }
        if (action is not null && action.Kind == TransitionKind.TopEntry)
        {
            topApproach *= Smooth01((progress - 0.55f) / 0.3f);
        }
        actionUp -= ClimbTuning.TopApproachDrop * topApproach;
        actionToward += ClimbTuning.TopApproachToward * topApproach;
        lean += ClimbTuning.TopApproachLean * topApproach;

        // Leaving toward a lower point lowers the body by the drop times the largest foot reach; a
        // destination 0.6 below the pelvis with foot reach 0.5 lowers it by 0.3.
        if (leave && to.y < pelvis.y)
        {
            float reach = 0f;
            for (int limb = 2; limb < 4; limb++)
            {
                reach = Mathf.Max(reach, action!.ReachAt(limb, progress));
            }

            actionUp += (to.y - pelvis.y) * reach;
        }

        // Pelvis target: the player position raised by pelvis height less PelvisDrop plus gait and
        // action offsets, moved toward the ladder by PelvisToward plus offsets, and shifted
        // sideways by sway.
        Vector3 target = pelvis +
                         Vector3.up * (binding.PelvisHeight - ClimbTuning.PelvisDrop + bodyGait * bodyUp + actionUp) +
                         toward * (ClimbTuning.PelvisToward + bodyGait * bodyToward + actionToward) +
                         right * (ClimbTuning.SwayShift * sway);
        // Faces the ladder, pitches by lean, rolls by sway and then applies the body's rest
        // rotation relative to the player.
        Quaternion rotation =
            Quaternion.LookRotation(toward, Vector3.up) *
            Quaternion.AngleAxis(lean, Vector3.right) *
            Quaternion.AngleAxis(-sway * ClimbTuning.SwayTilt, Vector3.forward) *
            binding.BodyInPlayer;

        Vector3 nativeBody = animator.bodyPosition;
        Quaternion nativeRotation = animator.bodyRotation;
        // Hip squaring: the native hip line from Roots[2] to Roots[3], carried into the new
        // rotation and flattened, is yawed toward right by its signed angle clamped to ±40° and
        // scaled by SquareHips.
        Vector3 cross = rotation * (Quaternion.Inverse(nativeRotation) *
            (binding.Roots[3].position - binding.Roots[2].position));
        cross.y = 0f;
        if (cross.sqrMagnitude > 0.0001f)
        {
            rotation = Quaternion.AngleAxis(Mathf.Clamp(Vector3.SignedAngle(cross, right, Vector3.up), -40f, 40f) *
                ClimbTuning.SquareHips, Vector3.up) * rotation;
        }
        // BodyFromPelvis is added after rotating so the goal lands on the body point rather than
        // the pelvis.
        target = target + rotation * binding.BodyFromPelvis;
        actor.Lease.BodyInIK(animator, target, rotation, bodyWeight);

        // posedTurn is the change from native to posed body rotation; with posedBody it carries
        // native limb roots into the posed body, because the bones have not moved yet in this
        // pass.
        Vector3 posedBody = animator.bodyPosition;
        Quaternion posedTurn = animator.bodyRotation * Quaternion.Inverse(nativeRotation);
        float initialChestTwist = 0f;
        Vector3 twistPivot = posedBody;
        // Chest squaring repeats the hip method on the shoulder line Roots[0] to Roots[1], scaled
        // by bodyWeight; the twist is written as a local chest rotation and its pivot is kept so
        // hand roots turn with it.
        if (ClimbTuning.SquareChest > 0f && bodyWeight > 0f)
        {
            Transform chest = animator.GetBoneTransform(HumanBodyBones.Chest);
            Vector3 nativeShoulders =
                posedTurn * (binding.Roots[1].position - binding.Roots[0].position);
            nativeShoulders.y = 0f;
            if (chest != null && chest.parent != null && nativeShoulders.sqrMagnitude > 0.0001f)
            {
                float twist = Mathf.Clamp(Vector3.SignedAngle(nativeShoulders, right, Vector3.up), -40f, 40f) *
                    ClimbTuning.SquareChest * bodyWeight;
                Quaternion squared = Quaternion.AngleAxis(twist, Vector3.up) * chest.rotation;
                animator.SetBoneLocalRotation(
                    HumanBodyBones.Chest,
                    Quaternion.Inverse(chest.parent.rotation) * squared);
                actor.ChestTwist = twist;
                initialChestTwist = twist;
                twistPivot = posedBody + posedTurn * (chest.position - nativeBody);
            }
        }

        // Records and Asked are cleared first, so limbs left to native animation or dropped below
        // carry no stale goal.
        for (int limb = 0; limb < 4; limb++)
        {
            actor.Asked[limb] = false;
            actor.Record[limb] = default;
        }

        for (int limb = 0; limb < 4; limb++)
        {
            bool hand = limb < 2;
            // The left hand yields to a native left arm or upper body, the right hand to a native
            // right arm or upper body; such a limb gets only a Native record and no IK goal.
            if ((limb == 0 && (nativeParts & (NativeActionParts.LeftArm | NativeActionParts.UpperBody)) != 0) ||
                (limb == 1 && (nativeParts & (NativeActionParts.RightArm | NativeActionParts.UpperBody)) != 0))
            {
                actor.Record[limb] = new ContactRecord
                {
                    Native = true
                };
                continue;
            }

            OriginalLimbContact contact = actor.Gait.Contact(limb);
            // side is -1 for the left limbs 0 and 2 and +1 for the right limbs 1 and 3.
            float side = limb == 0 || limb == 2 ? -1f : 1f;
            Vector3 root = posedBody + posedTurn * (binding.Roots[limb].position - nativeBody);
            if (hand && initialChestTwist != 0f)
            {
                root = twistPivot + Quaternion.AngleAxis(initialChestTwist, Vector3.up) * (root - twistPivot);
            }

            // Lateral spacing never exceeds the frame's half width less 0.04.
            float span = Mathf.Min(ClimbPresentationFrame.HalfWidth - 0.04f, hand ? ClimbTuning.HandSpan : ClimbTuning.FootSpan);

            RungProfile rung = frame.ProfileAt(contact.Height);
            float aboveRung, outside;
            // Box rungs use the tuned above and out values, corrected by the profile's half height
            // against the frame's half height.
            if (!rung.Round)
            {
                aboveRung = (hand ? ClimbTuning.HandAbove : ClimbTuning.FootAbove)
                          + rung.HalfHeight - ClimbPresentationFrame.HalfHeight;
                outside = hand ? ClimbTuning.HandOut : ClimbTuning.FootOut;
            }
            else if (hand)
            {
                // Wrap around the rod instead of clipping the palms through its middle.
                float wrap = ClimbTuning.HandWrapDegrees * (float)Math.PI / 180f;
                // The palm sits at radius plus palm thickness, split by the wrap angle: 0° puts it
                // straight above the rod, 90° straight out; 30° with a reach of 0.05 gives about
                // 0.043 up and 0.025 out.
                float wrapReach = rung.Radius + ClimbTuning.PalmThickness;
                aboveRung = wrapReach * Mathf.Cos(wrap);
                outside = wrapReach * Mathf.Sin(wrap);
            }
            else
            {
                aboveRung = rung.Radius + ClimbTuning.FootAbove - ClimbPresentationFrame.HalfHeight;
                outside = ClimbTuning.FootOut;
            }

            Vector3 surface = RungSurface(frame, contact.Height + aboveRung, outside, span * side);
            // A swinging limb adds the gait's arc: sideways advance, lift away from the rung face
            // and upward arc.
            if (contact.Swing > 0f)
            {
                actor.Gait.Arc(limb, contact.Swing, out float advance, out float placementLift, out float arcLift);
                surface += right * (side * advance) +
                           outward * placementLift +
                           Vector3.up * arcLift;
            }

            float railBlend = 0f;
            if (hand)
            {
                // Hands blend toward the rail as the shoulder root rises past RailFromBelow above
                // the contact height, fully after another RailBlend; the rail point stays at least
                // 0.04 below the top of the run.
                railBlend = Smooth01((root.y - contact.Height - ClimbTuning.RailFromBelow) / ClimbTuning.RailBlend);
                if (railBlend > 0f)
                {
                    float railHeight = Mathf.Min(frame.Run.Top.Y - 0.04f, root.y - ClimbTuning.RailBelowShoulder);
                    Vector3 rail = RungSurface(frame, railHeight, ClimbTuning.RailOut, side * ClimbTuning.RailSide);
                    surface = Vector3.Lerp(surface, rail, railBlend);
                }
            }

            // While sliding, contacts move toward fixed holds measured from the pelvis, weighted
            // by the eased SlideBlend.
            if (actor.SlideBlend > 0f)
            {
                float slideHeight = pelvis.y + (hand ? actor.Rig.ShoulderHeight - 0.16f : 0.24f);
                Vector3 slideSurface = RungSurface(frame, slideHeight, ClimbPresentationFrame.HalfDepth + (hand ? 0.02f : 0.11f), side * (hand ? 0.32f : 0.25f));
                surface = Vector3.Lerp(surface, slideSurface, LimbGait.Ease(actor.SlideBlend));
            }

            float contactWeight = 1f;
            float reach = 0f;
            // During a transition the action sets each limb's weight and its reach toward a
            // maintained target, then adds its own arc offsets.
            if (action is not null)
            {
                contactWeight = action.WeightAt(limb, progress);
                reach = action.ReachAt(limb, progress);
                if (reach > 0f)
                {
                    Vector3 maintained;
                    if (hand)
                    {
                        // Hands reach the top lip at the start height for a top entry and at the
                        // destination height otherwise, past the face by LipOnto.
                        float height = action.Kind == TransitionKind.TopEntry ? from.y : to.y;
                        maintained = RungSurface(frame, height + ClimbTuning.PalmThickness, -ClimbTuning.LipOnto, side * ClimbTuning.HandSpan);
                    }
                    else if (action.Kind == TransitionKind.TopEntry)
                    {
                        // Top-entry feet stay beside the pelvis at the start height.
                        maintained = new Vector3(pelvis.x, from.y, pelvis.z) + right * (side * ClimbTuning.FootSpan);
                    }
                    else if (action.Kind == TransitionKind.TopExit)
                    {
                        // Top-exit feet step onto the lip at the destination height, further in by
                        // FootOnto.
                        float height = action.Kind == TransitionKind.TopEntry ? from.y : to.y;
                        maintained = RungSurface(frame, height, -(ClimbTuning.LipOnto + ClimbTuning.FootOnto), side * ClimbTuning.FootSpan);
                    }
                    else
                    {
                        // Other exits place the feet either side of the start or destination
                        // point, across the facing direction.
                        maintained = (action.Kind == TransitionKind.TopEntry ? from : to)
                            + Vector3.Cross(Vector3.up, facing) * (side * -ClimbTuning.FootSpan);
                    }

                    surface = Vector3.Lerp(surface, maintained, reach);
                }

                surface += right * (side * action.ArcAt(limb, progress, 0)) +
                           outward * action.ArcAt(limb, progress, 1) +
                           Vector3.up * action.ArcAt(limb, progress, 2);
            }
            else if (hand)
            {
                // Without a transition the hands let go near the top: weight falls over
                // TopHandsFreeSpan once the pelvis passes TopHandsFree below the top.
                contactWeight *= 1f - Smooth01((pelvis.y - (frame.Run.Top.Y - ClimbTuning.TopHandsFree)) / ClimbTuning.TopHandsFreeSpan);
            }

            // Grips turn from the ladder toward the transition facing as reach grows, and hand
            // finger pitch moves toward 90°.
            Vector3 gripToward = Vector3.Slerp(toward, facing, reach);
            Quaternion goalRotation;
            Vector3 grip;
            if (hand)
            {
                grip = GripGoal(surface, gripToward, Mathf.Lerp(ClimbTuning.HandFingerPitch, 90f, reach), out goalRotation);
            }
            else
            {
                goalRotation = Quaternion.LookRotation(gripToward, Vector3.up);
                // A foot goal is the ankle: back from the contact by the ball length and up by the
                // ankle height.
                grip = surface - gripToward * ClimbTuning.FootBallForward + Vector3.up * ClimbTuning.FootAnkleHeight;
            }

            // fit over the limb's chain reach is the reach ratio used below for sampling, skipping
            // and fading.
            float fit = Vector3.Distance(root, grip);
            // A contact counts as planted only when the gait plants it with no transition, rail or
            // slide and at full weight.
            bool planted = contact.Planted && action is null && railBlend <= 0f && actor.SlideBlend <= 0f && contactWeight >= 0.999f;
            ContactRecord record = new()
            {
                Has = true,
                Target = surface,
                Planted = planted,
                Requested = contactWeight,
                Ratio = fit / actor.Rig.Reach[limb],
                Root = root,
                Chain = actor.Rig.Reach[limb],
                Progress = action is null ? -1f : progress,
                Descending = actor.Gait.Descending,
                RungCentre = RungSurface(frame, contact.Height, 0f, span * side),
                Hand = hand,
                Outward = outward,
                Profile = rung
            };
            // Shown weights ease toward the target at 1/WeightRiseSeconds per second during
            // transitions or while below 0.999; a steady full-weight limb takes its new weight at
            // once.
            if (action is not null || actor.ShownWeight[limb] < 0.999f)
            {
                contactWeight = Mathf.MoveTowards(actor.ShownWeight[limb], contactWeight, Time.deltaTime / ClimbTuning.WeightRiseSeconds);
            }
            actor.ShownWeight[limb] = contactWeight;
            record.Requested = contactWeight;
            // Near-zero weight keeps the record but sets no goal and takes no sample.
            if (contactWeight <= 0.01f)
            {
                actor.Record[limb] = record;
                continue;
            }

            actor.Fit.Sample(limb, fit / actor.Rig.Reach[limb], root, pelvis, frame, outward);
            // Goals beyond ReachLimit times the chain reach are skipped; between FadeFrom and
            // ReachLimit the weight fades by smoothstep, so halfway between them it is halved.
            if (fit > actor.Rig.Reach[limb] * ClimbTuning.ReachLimit)
            {
                actor.Fit.Skip(limb, planted);
                record.Skipped = true;
                actor.Record[limb] = record;
                continue;
            }

            contactWeight *= 1f - Smooth01((fit / actor.Rig.Reach[limb] - ClimbTuning.FadeFrom) / (ClimbTuning.ReachLimit - ClimbTuning.FadeFrom));
            record.Effective = contactWeight;
            actor.Record[limb] = record;
            actor.Lease.GoalInIK(animator, limb, grip, goalRotation, contactWeight);
            // Only full-weight goals are remembered for the solve-error check in Update.
            if (contactWeight >= 0.999f)
            {
                actor.Asked[limb] = true;
                actor.LastPivot[limb] = grip;
            }

            // Elbow hints go out, to the side and down, knee hints toward the ladder, to the side
            // and down; when ascending, knee hints blend toward a point ahead of the root-to-goal
            // midpoint. Hints use three quarters of the contact weight.
            Vector3 bendHint = hand
                ? root + outward * ClimbTuning.ElbowOut + right * (side * ClimbTuning.ElbowSide) - Vector3.up * ClimbTuning.ElbowDown
                : root + toward * ClimbTuning.KneeToward + right * (side * ClimbTuning.KneeSide) - Vector3.up * ClimbTuning.KneeDown;
            if (!hand && !actor.Gait.Descending && ClimbTuning.KneeMidAscent > 0f)
            {
                Vector3 midAscent = (root + grip) * 0.5f + toward * ClimbTuning.KneeAhead + right * (side * ClimbTuning.KneeSide);
                bendHint = Vector3.Lerp(bendHint, midAscent, ClimbTuning.KneeMidAscent);
            }

            actor.Lease.HintInIK(animator, limb, bendHint, contactWeight * 0.75f);
        }

        // Non-final report; FitCounters writes it only once its window is at least 3 s old.
        actor.Fit.Report(this, Time.time, false);
    }

    /// <summary>
    /// Builds a hand goal from a contact point: at pitch 0 the fingers point up and the palm normal
    /// toward the ladder, at 90 the fingers point toward the ladder and the normal down. The goal
    /// is pulled back from the contact along the fingers by HandPalmAlong and along the normal by
    /// HandPalmDepth.
    /// </summary>
    private static Vector3 GripGoal(Vector3 contact, Vector3 toward, float fingerPitch, out Quaternion rotation)
    {
        float radians = fingerPitch * (float)Math.PI / 180f;
        Vector3 fingers = Vector3.up * Mathf.Cos(radians) + toward * Mathf.Sin(radians);
        Vector3 normal = toward * Mathf.Cos(radians) - Vector3.up * Mathf.Sin(radians);
        rotation = Quaternion.LookRotation(fingers, -normal * ClimbTuning.HandNormalSign);
        return contact - fingers * ClimbTuning.HandPalmAlong - normal * ClimbTuning.HandPalmDepth;
    }

    /// <summary>
    /// Maps a height, an offset from the rung face and a lateral offset to a world point on the
    /// run; the run is copied to a local so it can be passed by in reference.
    /// </summary>
    private static Vector3 RungSurface(in ClimbPresentationFrame frame, float worldY, float faceOffset, float lateral)
    {
        LadderGeometry run = frame.Run;
        return Vector(OriginalRungSurface.At(in run, frame.Face, frame.RungPlane, worldY, faceOffset, lateral));
    }

    /// <summary>
    /// Clamped smoothstep 3x² - 2x³; 0.25 gives 0.15625 and 0.5 gives 0.5.
    /// </summary>
    private static float Smooth01(float value)
    {
        float x = Mathf.Clamp01(value);
        return x * x * (3f - 2f * x);
    }

    /// <summary>Eased position of a progress value between two points of a transition clock.</summary>
    private static float Window(float progress, float from, float to)
    {
        return LimbGait.Ease((progress - from) / (to - from));
    }

    private static Vector3 Vector(ClimbPoint point)
    {
        return new Vector3(point.X, point.Y, point.Z);
    }

    /// <summary>
    /// Checks each animator layer's current state, and its next state during a transition, for
    /// action tags and returns the strongest found.
    /// </summary>
    private static NativeKind NativeActionNow(Animator animator)
    {
        NativeKind found = NativeKind.None;
        for (int layer = 0; layer < animator.layerCount; layer++)
        {
            found = Strongest(found, Tag(animator.GetCurrentAnimatorStateInfo(layer)));
            if (animator.IsInTransition(layer))
            {
                found = Strongest(found, Tag(animator.GetNextAnimatorStateInfo(layer)));
            }
        }

        return found;
    }

    /// <summary>
    /// The minor action tags outrank the attack tag; any other state is None.
    /// </summary>
    private static NativeKind Tag(AnimatorStateInfo state)
    {
        if (state.IsTag("minoraction") || state.IsTag("minoraction_fast"))
        {
            return NativeKind.Minor;
        }

        return state.IsTag("attack") ? NativeKind.Attack : NativeKind.None;
    }

    private static NativeKind Strongest(NativeKind a, NativeKind b)
    {
        if (a == NativeKind.Minor || b == NativeKind.Minor)
        {
            return NativeKind.Minor;
        }

        return a == NativeKind.Attack || b == NativeKind.Attack ? NativeKind.Attack : NativeKind.None;
    }

    /// <summary>
    /// Forwards the interface call to the public Publish.
    /// </summary>
    void IClimbPresenter.Publish(Player player, in ClimbPresentationFrame frame)
    {
        Publish(player, frame);
    }

    /// <summary>
    /// Per-rig state shared by Publish, Update and the IK callbacks: the rig binding and gait, the
    /// last accepted frame, the transition clock, blend values and per-limb arrays indexed 0 left
    /// hand, 1 right hand, 2 left foot, 3 right foot.
    /// </summary>
    private sealed class Actor
    {
        internal readonly OriginalRigBinding Rig;
        internal readonly LimbGait Gait = new();
        /// <summary>
        /// Weights start at full so a first pose without a transition sets goals immediately.
        /// </summary>
        internal readonly float[] ShownWeight = { 1f, 1f, 1f, 1f };
        internal readonly FitCounters Fit = new();
        internal readonly bool[] Asked = new bool[4];
        internal readonly ContactRecord[] Record = new ContactRecord[4];
        internal readonly Vector3[] AnchorTarget = new Vector3[4];
        internal readonly Vector3[] AnchorPatch = new Vector3[4];
        internal readonly bool[] Anchored = new bool[4];
        internal readonly Vector3[] LastPivot = new Vector3[4];
        internal float BodyBlend;
        internal bool Caught;
        internal int TuningVersion = -1;
        internal TransitionAction? Transition;
        internal float ChestTwist;
        /// <summary>
        /// ShownProgress is the smoothed value PoseInIK reads; TransitionProgress, ProgressRate and
        /// ProgressAt are the last sample, its rate and when it was taken.
        /// </summary>
        internal float ShownProgress;
        internal float ProgressRate;
        internal float ProgressAt;
        internal float TransitionProgress;
        internal bool EntryTimed;
        internal readonly NativeIKLease Lease = new();
        internal ClimbPresentationFrame Frame;
        internal bool Active;
        internal float Seen;
        internal float Age;
        internal float SlideBlend;

        internal Actor(OriginalRigBinding rig)
        {
            Rig = rig;
        }

        /// <summary>
        /// Extrapolates the last progress by its rate for at most 0.05 s after ProgressAt, then
        /// moves ShownProgress toward that clock exponentially with time constant
        /// ProgressSmoothing; a renderDelta equal to that constant closes about 63% of the gap.
        /// </summary>
        internal float ProgressNow(float now, float renderDelta)
        {
            float clock = Mathf.Clamp01(TransitionProgress +
                ProgressRate * Mathf.Clamp(now - ProgressAt, 0f, 0.05f));
            ShownProgress += (clock - ShownProgress) * (1f - Mathf.Exp(
                -Mathf.Max(0f, renderDelta) / ClimbTuning.ProgressSmoothing));
            return ShownProgress;
        }
    }

    /// <summary>
    /// Per-limb reach and contact statistics for one window, a stretch of a single PresentedMotion.
    /// Begin closes the window when the motion changes, and Report logs it, at most 40 lines
    /// between Reset calls and only with LogFit, then starts a new one. Only Sample counts toward
    /// Total, so a window without samples is never reported.
    /// </summary>
    internal sealed class FitCounters
    {
        private readonly int[] _count = new int[4];
        private readonly int[] _skips = new int[4];
        private readonly float[] _worst = new float[4];
        private readonly float[] _sum = new float[4];
        /// <summary>
        /// These hold the latest sample, not sums, and Clear leaves them unchanged.
        /// </summary>
        private readonly float[] _rootUp = new float[4];
        private readonly float[] _rootOut = new float[4];
        private readonly float[] _error = new float[4];
        private readonly float[] _errorSum = new float[4];
        private readonly int[] _errorCount = new int[4];
        private readonly int[] _planted = new int[4];
        private readonly int[] _plantedSkips = new int[4];
        private readonly int[] _plantedFades = new int[4];
        private readonly float[] _patchWorst = new float[4];
        private readonly float[] _patchSum = new float[4];
        private readonly float[] _gapMin = new float[4];
        private readonly float[] _gapMax = new float[4];
        private readonly float[] _drift = new float[4];
        private PresentedMotion _motion;
        private float _since;
        private int _lines;

        internal void Reset()
        {
            Clear();
            _lines = 0;
        }

        internal void Begin(OriginalClimbPresenter owner, PresentedMotion motion, float now)
        {
            // The current window continues while the motion is unchanged and has a start time.
            if (motion == _motion && _since > 0f)
            {
                return;
            }

            if (Total > 0)
            {
                Report(owner, now, final: true);
            }

            _motion = motion;
            _since = now;
        }

        /// <summary>
        /// Ignores non-finite ratios. The root height is stored relative to the passed reference
        /// point, and its outward distance is measured from the rung surface at the root's own
        /// height.
        /// </summary>
        internal void Sample(int limb, float ratio, Vector3 root, Vector3 feet,
            in ClimbPresentationFrame frame, Vector3 outward)
        {
            if (Single.IsNaN(ratio) || Single.IsInfinity(ratio))
            {
                return;
            }

            _count[limb]++;
            _sum[limb] += ratio;
            _worst[limb] = Math.Max(_worst[limb], ratio);
            _rootUp[limb] = root.y - feet.y;
            LadderGeometry run = frame.Run;
            Vector3 surface = OriginalClimbPresenter.Vector(OriginalRungSurface.At(
                in run, frame.Face, frame.RungPlane, root.y, 0f, 0f));
            _rootOut[limb] = Vector3.Dot(root - surface, outward);
        }

        internal void Skip(int limb, bool planted)
        {
            _skips[limb]++;
            if (planted)
            {
                _plantedSkips[limb]++;
            }
        }

        internal void Planted(int limb, float patchError, float gap, float drift, bool faded)
        {
            if (Single.IsNaN(patchError) || Single.IsNaN(gap) || Single.IsNaN(drift))
            {
                return;
            }

            // The first planted sample of a window seeds the gap range, since Clear zeroes it.
            if (_planted[limb] == 0)
            {
                _gapMin[limb] = gap;
                _gapMax[limb] = gap;
            }

            _planted[limb]++;
            _patchSum[limb] += patchError;
            _patchWorst[limb] = Math.Max(_patchWorst[limb], patchError);
            _gapMin[limb] = Math.Min(_gapMin[limb], gap);
            _gapMax[limb] = Math.Max(_gapMax[limb], gap);
            _drift[limb] = Math.Max(_drift[limb], drift);
            if (faded)
            {
                _plantedFades[limb]++;
            }
        }

        internal void Solved(int limb, float error)
        {
            if (Single.IsNaN(error) || Single.IsInfinity(error))
            {
                return;
            }

            _errorCount[limb]++;
            _errorSum[limb] += error;
            _error[limb] = Math.Max(_error[limb], error);
        }

        /// <summary>
        /// Non-final calls wait until the window is at least 3 s old; when reporting, the window is
        /// cleared and restarted at now even if no line is logged.
        /// </summary>
        internal void Report(OriginalClimbPresenter owner, float now, bool final)
        {
            if (Total == 0 || (!final && now - _since < 3f))
            {
                return;
            }

            if (_lines < 40 && ClimbTuning.LogFit)
            {
                _lines++;
                StringBuilder line = new StringBuilder("Climb fit ")
                    .Append(_motion)
                    .Append(' ')
                    .Append((now - _since).ToString("0.0", CultureInfo.InvariantCulture))
                    .Append('s');
                // In the line, err is worst/mean solve error, patch is worst/mean patch error and
                // gap is its min..max.
                string[] names = { "LH", "RH", "LF", "RF" };
                for (int limb = 0; limb < 4; limb++)
                {
                    float mean = _count[limb] == 0 ? 0f : _sum[limb] / _count[limb];
                    float errorMean = _errorCount[limb] == 0 ? 0f : _errorSum[limb] / _errorCount[limb];
                    line.Append(" | ")
                        .Append(names[limb])
                        .Append(" n=")
                        .Append(_count[limb])
                        .Append(" skip=")
                        .Append(_skips[limb])
                        .Append(" worst=")
                        .Append(_worst[limb].ToString("0.00", CultureInfo.InvariantCulture))
                        .Append(" mean=")
                        .Append(mean.ToString("0.00", CultureInfo.InvariantCulture))
                        .Append(" up=")
                        .Append(_rootUp[limb].ToString("0.00", CultureInfo.InvariantCulture))
                        .Append(" out=")
                        .Append(_rootOut[limb].ToString("0.00", CultureInfo.InvariantCulture))
                        .Append(" err=")
                        .Append(_error[limb].ToString("0.000", CultureInfo.InvariantCulture))
                        .Append('/')
                        .Append(errorMean.ToString("0.000", CultureInfo.InvariantCulture))
                        .Append(" planted=")
                        .Append(_planted[limb])
                        .Append(" patch=")
                        .Append(_patchWorst[limb].ToString("0.000", CultureInfo.InvariantCulture))
                        .Append('/')
                        .Append((_planted[limb] == 0 ? 0f : _patchSum[limb] / _planted[limb])
                            .ToString("0.000", CultureInfo.InvariantCulture))
                        .Append(" gap=")
                        .Append(_gapMin[limb].ToString("0.000", CultureInfo.InvariantCulture))
                        .Append("..")
                        .Append(_gapMax[limb].ToString("0.000", CultureInfo.InvariantCulture))
                        .Append(" drift=")
                        .Append(_drift[limb].ToString("0.000", CultureInfo.InvariantCulture))
                        .Append(" pfade=")
                        .Append(_plantedFades[limb])
                        .Append(" pskip=")
                        .Append(_plantedSkips[limb]);
                }

                owner.Log(line.ToString());
            }

            Clear();
            _since = now;
        }

        private int Total => _count[0] + _count[1] + _count[2] + _count[3];

        private void Clear()
        {
            Array.Clear(_count, 0, 4);
            Array.Clear(_skips, 0, 4);
            Array.Clear(_worst, 0, 4);
            Array.Clear(_sum, 0, 4);
            Array.Clear(_error, 0, 4);
            Array.Clear(_errorSum, 0, 4);
            Array.Clear(_errorCount, 0, 4);
            Array.Clear(_planted, 0, 4);
            Array.Clear(_plantedSkips, 0, 4);
            Array.Clear(_plantedFades, 0, 4);
            Array.Clear(_patchWorst, 0, 4);
            Array.Clear(_patchSum, 0, 4);
            Array.Clear(_gapMin, 0, 4);
            Array.Clear(_gapMax, 0, 4);
            Array.Clear(_drift, 0, 4);
        }
    }

    /// <summary>
    /// One limb's result from the last IK pass. Has marks a limb that reached contact planning,
    /// Native a limb left to native animation and Skipped a goal beyond reach. Requested is the
    /// eased weight, Effective the weight after reach fading, and Ratio the root-to-goal distance
    /// over Chain.
    /// </summary>
    internal struct ContactRecord
    {
        internal bool Has;
        internal bool Planted;
        internal bool Skipped;
        internal bool Native;
        internal bool Hand;
        internal Vector3 Target;
        internal Vector3 RungCentre;
        internal Vector3 Outward;
        internal Vector3 Root;
        internal RungProfile Profile;
        internal float Requested;
        internal float Effective;
        internal float Ratio;
        internal float Chain;
        internal float Progress;
        internal bool Descending;
    }
}
