/*
 * Makes a ladder section's placement ghost snap to a placed section, to a column's end, or to a
 * floor or wall edge, and refuses ghosts that would duplicate a section or lie out of reach.
 * Install first checks that the player's private placement fields and methods exist with the
 * expected types, and patches nothing when they do not. On each ghost update the prefix records
 * the local player. The no-build check that the update runs next moves the ghost and rewrites the
 * position it tests. The finalizer then paints a refused ghost invalid. The hooks pass state
 * through static fields: _updating goes from the update prefix to the check, and _refused from the
 * check to the finalizer.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using RenroNor.ConcernedLadders.Domain;
using RenroNor.ConcernedLadders.Runtime;
using RenroNor.ConcernedLadders.Runtime.Animation;
using RenroNor.Diagnostics;
using RenroNor.Ladders;
namespace RenroNor.ConcernedLadders.Pieces
{
    /// <summary>
    /// The instance holds only the log and the Harmony handle; every hook and the state the hooks
    /// share are static.
    /// </summary>
    internal sealed class LadderSnapAlignment: IDisposable
    {
        internal LadderSnapAlignment(Action<string> log) => _log = log;

        /// <summary>
        /// Returns true only when both patches were applied; any exception on the way is logged and
        /// Dispose undoes whatever was already set up.
        /// </summary>
        internal bool Install(string harmonyId)
        {
            try
            {
                // AccessTools.Method yields null when no method matches the name and parameter
                // types, and the checks below turn that into the logged unavailable path instead
                // of an exception.
                MethodInfo update = AccessTools.Method(typeof(Player), "UpdatePlacementGhost", new[] { typeof(bool) });
                MethodInfo valid = AccessTools.Method(typeof(Location), "IsInsideNoBuildLocation", new[] { typeof(Vector3) });
                // Each field must exist with exactly the type that its field-ref accessor below is
                // created for, so a game build with changed fields stops here with a log line.
                Boolean maySnap =
                    update != null && valid != null && valid.ReturnType == typeof(bool) &&
                    Is<GameObject>("m_placementGhost") &&
                    Is<int>("m_manualSnapPoint") &&
                    Is<List<Transform>>("m_tempSnapPoints1") &&
                    Is<bool>("m_altPlace") &&
                    Is<Player.PlacementStatus>("m_placementStatus") &&
                    AccessTools.Method(typeof(Player), "SetPlacementGhostValid", new[] { typeof(bool) }) != null;
                if (!maySnap)
                {
                    _log("Ladder snapping unavailable: the installed game's placement API did not match. Native snapping is unchanged.");
                    return false;
                }
                // The accessors are built before the patches, so the hooks can use them from the
                // first patched frame.
                _ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
                _manual = AccessTools.FieldRefAccess<Player, Int32>("m_manualSnapPoint");
                _snapPoints = AccessTools.FieldRefAccess<Player, List<Transform>>("m_tempSnapPoints1");
                _altPlace = AccessTools.FieldRefAccess<Player, Boolean>("m_altPlace");
                _status = AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
                _paintGhost = AccessTools.MethodDelegate<Action<Player, Boolean>>(
                    AccessTools.Method(typeof(Player), "SetPlacementGhostValid", new[] { typeof(bool) }));
                // LayerMask.GetMask combines the bits of the named layers into the mask used by
                // every ray in this class.
                _placeMask = LayerMask.GetMask(PlaceRayLayers);
                // The static hooks cannot reach the instance's _log, so Decide logs through this
                // static copy.
                _say = _log;
                _harmony = new Harmony(harmonyId);
                // A Harmony finalizer runs after the original even when it throws, so the frame
                // state set by the prefix is always cleared.
                _harmony.Patch(
                    update,
                    prefix: new HarmonyMethod(typeof(LadderSnapAlignment), nameof(BeforeGhostUpdate)),
                    finalizer: new HarmonyMethod(typeof(LadderSnapAlignment), nameof(AfterGhostUpdate)));
                // A prefix alone is enough here: it takes the position argument by ref and can
                // replace it before the game tests it.
                _harmony.Patch(
                    valid,
                    prefix: new HarmonyMethod(typeof(LadderSnapAlignment), nameof(BeforeValidity)));
                return true;
            }
            catch (Exception failure)
            {
                _log($"Ladder snapping unavailable ({SafeFailure.Brief(failure)}). Native snapping is unchanged.");
                // Dispose tolerates a null Harmony handle and accessors that were never set, so it
                // is safe to call at any stage of a failed install.
                Dispose();
                return false;
            }
        }

        /// <summary>
        /// The field type must equal T exactly; a field of a derived or base type fails the check.
        /// </summary>
        private static Boolean Is<T>(string name)
        {
            FieldInfo field = AccessTools.Field(typeof(Player), name);
            return field != null && field.FieldType == typeof(T);
        }

        // Remembers the local player whose ghost is being updated, for the
        // no-build check the update runs next.
        private static void BeforeGhostUpdate(Player __instance)
        {
            // Only the local player's update is handled; for any other player _updating is null
            // and the validity prefix returns at once. Clearing _refused drops a veto left over
            // from an earlier frame.
            _updating = Player.m_localPlayer == __instance ? __instance : null;
            _refused = null;
        }

        // A refused ghost is marked invalid and repainted at once, so it is
        // never drawn as placeable.
        private static Exception AfterGhostUpdate(Player __instance, Exception __exception)
        {
            // Clearing _updating here also covers frames in which the check never ran, so a later
            // check outside a ghost update is not taken as part of one.
            _updating = null;
            // A finalizer still runs when the original threw: the veto must not
            // remain armed from one frame over into the next.
            Player refused = _refused;
            _refused = null;
            // The veto is applied only to the same player and only after a normal return; after an
            // exception nothing is repainted.
            if (__exception == null && refused != null && refused == __instance
                && _status != null && _paintGhost != null)
            {
                try
                {
                    // The status is written through the field ref and
                    // SetPlacementGhostValid(false) is called, so both the stored state and the
                    // ghost's look say invalid.
                    _status(__instance) = Player.PlacementStatus.Invalid;
                    _paintGhost(__instance, false); // mesh off too
                }
                catch
                {
                    // Diagnostics in a hot path must not break the frame.
                }
            }
            // Returning the received exception lets it propagate as before; returning null would
            // swallow it.
            return __exception;
        }

        /// <summary>
        /// __0 is the position argument of the no-build check, and assigning it changes the point
        /// the game tests. Taking and clearing _updating means only the first check after a ghost
        /// update is handled. The side-mode restore runs first, and a successful Align then
        /// overwrites its position.
        /// </summary>
        private static void BeforeValidity(ref Vector3 __0)
        {
            Player player = _updating;
            _updating = null;
            if (player == null)
            {
                return;
            }
            // A ghost that could not be restored is refused.
            Boolean freed;
            Vector3 free;
            // If the restore throws, for example on a non-finite position, the player is refused
            // and no alignment is tried.
            try { freed = RestoreSideGhost(player, out free); }
            catch { _refused = player; return; }
            if (freed)
            {
                __0 = free;
            }
            try
            {
                Vector3 placed;
                // When Align fails, the duplicate check runs only for an unmoved ghost and only
                // when Align did not already refuse, so the first refusal reason is the one that
                // gets logged.
                if (Align(player, out placed))
                {
                    __0 = placed;
                }
                else if (_refused == null && !freed && DuplicatesPlacedSection(player))
                {
                    _refused = player;
                    Decide("refused: the game's snap put the ghost inside a placed section");
                }
                else if (_refused == null && freed)
                {
                    // Nothing to turn toward: the section stays on the aimed point.
                    Decide("side mode: nothing to align to, origin on the aimed point");
                }
            }
            catch
            {
                // A ghost that was not moved and could not be judged keeps its native position and
                // validity.
                if (freed)
                {
                    // A moved ghost that could not be judged is refused.
                    _refused = player;
                }
            }
        }
        // A ghost whose foot lands on a placed section's foot would duplicate it.
        private static Boolean DuplicatesPlacedSection(Player player)
        {
            // Without the ghost accessor, an inactive ghost or a non-ladder ghost, nothing counts
            // as a duplicate.
            if (_ghost == null)
            {
                return false;
            }
            GameObject ghost = _ghost(player);
            if (ghost == null || !ghost.activeSelf)
            {
                return false;
            }
            LadderSegment section = ghost.GetComponent<LadderSegment>();
            if (section == null)
            {
                return false;
            }
            // The ghost's foot point is moved into world space and looked up among placed sections
            // within DuplicateTolerance, 0.30.
            return LadderSegment.FindOverlapping(ghost.transform.TransformPoint(section.LocalBottom), DuplicateTolerance) != null;
        }

        // In a side mode the selected snap point, not the ghost origin, rests
        // on the aimed point: the ghost is moved by that point's offset.
        private static Boolean RestoreSideGhost(Player player, out Vector3 free)
        {
            // The out value is zero on every false return; the caller uses it only when the method
            // returns true.
            free = new Vector3();
            if (_ghost == null)
            {
                return false;
            }
            GameObject ghost = _ghost(player);
            if (ghost == null || !ghost.activeSelf || ghost.GetComponent<LadderSegment>() == null)
            {
                return false;
            }
            LadderSnapMode mode;
            Vector3 requested;
            if (!TrySelectedPoint(player, out mode, out requested) || !LadderSnapPoints.IsSide(mode))
            {
                return false;
            }
            Transform ghostTransform = ghost.transform;
            // The snap point's local offset is rotated by the ghost's rotation before it is added.
            // For example, an unrotated ghost at (10, 0, 5) with a selected point at local (0.4,
            // 0, 0) moves to (10.4, 0, 5).
            free = ghostTransform.position + ghostTransform.rotation * requested;
            if (!LadderSegment.Finite(free))
            {
                throw new InvalidOperationException("Side-mode ghost position is not finite.");
            }
            // The ghost is moved here, before Align runs, because Align reads the ghost's
            // transform.
            ghostTransform.position = free;
            return true;
        }

        /// <summary>
        /// Tries, in order, a stack on a placed section, extending an aimed ladder's column, and a
        /// floor or wall edge of the aimed piece. The first success places the ghost and returns
        /// true. An out-of-reach target sets _refused and returns false; other failures just leave
        /// the native result.
        /// </summary>
        private static Boolean Align(Player player, out Vector3 aligned)
        {
            aligned = new Vector3();
            if (_ghost == null || SnappingSuppressed(player))
            {
                return false;
            }
            GameObject ghost = _ghost(player);
            if (ghost == null || !ghost.activeSelf)
            {
                return false;
            }
            LadderSegment section = ghost.GetComponent<LadderSegment>();
            Piece piece = ghost.GetComponent<Piece>();
            LadderSnapMode mode;
            Vector3 requested;
            if (section == null || piece == null || !TrySelectedPoint(player, out mode, out requested))
            {
                return false;
            }
            Boolean side = LadderSnapPoints.IsSide(mode);
            Transform ghostTransform = ghost.transform;
            // Reach is the player's placement distance plus the piece's own extra distance, and is
            // measured from the eye point.
            Single reach = player.m_maxPlaceDistance + piece.m_extraPlacementDistance;
            ClimbPoint viewer = LadderSegment.Point(player.GetEyePoint());
            Vector3 bottom = ghostTransform.TransformPoint(section.LocalBottom);
            Vector3 above = ghostTransform.TransformPoint(section.LocalTop);
            Boolean overhang;
            // Side modes never stack, so the partner search is skipped for them; 0.01 is the
            // tolerance handed to the search.
            LadderSegment partner = side ? null : LadderSegment.FindStackPartner(bottom, above, 0.01f, out overhang);
            if (partner != null)
            {
                // Joined to a placed section: the ghost takes its heading.
                Transform lowerTransform = partner.transform;
                Vector3 lowerTop = lowerTransform.TransformPoint(partner.LocalBottom);
                if (LadderSnap.TryAlignStack(LadderSegment.Point(bottom), LadderSegment.Point(above), LadderSegment.Point(lowerTop), LadderSegment.Point(lowerTransform.TransformPoint(partner.LocalTop)),
                    out ClimbPoint joining, out Boolean nailed))
                {
                    // Only in Auto mode, when the stack alignment reports nailed as false and the
                    // partner's run stands on ground that is not a ladder, is the joint moved to
                    // the top of the whole column.
                    if (!nailed && mode == LadderSnapMode.Auto && LadderSegment.TryRun(partner, Run, out LadderGeometry lower)
                        && StandsOnSomething(LadderSegment.Vector(lower.Bottom)))
                    {
                        // A column on firm ground grows from its top.
                        if (LadderSnap.TryExtendColumn(lower.Top.Y, lower.Bottom, lower.Top, LadderSnap.Extend.Above, true,
                                out ClimbPoint extended, out Boolean _))
                        {
                            // Here reach is measured to the column's top, not to the partner.
                            if (!LadderSnap.WithinPlacementReach(viewer, lower.Top, reach))
                            {
                                _refused = player;
                                return false;
                            }
                            joining = extended;
                        }
                    }
                    Decide("stack on " + partner.name);
                    // The ghost takes the partner's rotation, so the stack keeps its heading.
                    return Place(ghostTransform, lowerTransform.rotation, LadderSegment.Vector(joining), out aligned);
                }
            }
            RaycastHit hit;
            Piece target;
            // A miss, or a hit on something that is not a piece, leaves native placement untouched
            // and refuses nothing.
            if (!AimedPiece(out hit, out target) || target == null)
            {
                Decide("native: aim hits no piece");
                return false;
            }
            LadderSegment other = target.GetComponent<LadderSegment>();
            if (other != null)
            {
                // A side ghost cannot be put against a ladder.
                if (side)
                {
                    _refused = player;
                    Decide("refused: side mode aimed at a ladder");
                    return false;
                }
                // A section that is not live, or whose run cannot be built, falls back to the
                // native result without a veto.
                if (!other.IsLive || !LadderSegment.TryRun(other, Run, out LadderGeometry started))
                {
                    return false;
                }
                // Top extends above, Bottom below, and every other mode the nearest end. at_top
                // reports which end was chosen, and the reach check uses that end.
                LadderSnap.Extend towards = mode == LadderSnapMode.Top ? LadderSnap.Extend.Above
                    : mode == LadderSnapMode.Bottom ? LadderSnap.Extend.Below
                    : LadderSnap.Extend.Nearest;
                if (!LadderSnap.TryExtendColumn(hit.point.y, started.Bottom, started.Top, towards,
                        StandsOnSomething(LadderSegment.Vector(started.Bottom)),
                        out ClimbPoint joining, out Boolean at_top))
                {
                    return false;
                }
                if (!LadderSnap.WithinPlacementReach(viewer, at_top ? started.Top : started.Bottom, reach))
                {
                    _refused = player;
                    Decide("refused: column end out of reach");
                    return false;
                }
                Decide("extend column " + (at_top ? "above" : "below"));
                return Place(ghostTransform, other.transform.rotation, LadderSegment.Vector(joining), out aligned);
            }
            Transform targetTransform = target.transform;
            // TargetPoints and Corners are static buffers reused every frame, so they are cleared
            // before filling. Null snap points are skipped, and the corners are kept in the
            // target's local space.
            TargetPoints.Clear();
            target.GetSnapPoints(TargetPoints);
            Corners.Clear();
            foreach (Transform corner in TargetPoints)
            {
                if (corner != null)
                {
                    Corners.Add(LadderSegment.Point(targetTransform.InverseTransformPoint(corner.position)));
                }
            }
            // The camera position is used when a camera exists, otherwise the player's eye point.
            Vector3 viewPoint = GameCamera.instance != null ? GameCamera.instance.transform.position : player.GetEyePoint();
            // The ghost's forward axis is expressed in the target's space, and only its x and z
            // parts go into the request.
            Vector3 facing = targetTransform.InverseTransformDirection(ghostTransform.rotation * Vector3.forward);
            LadderEdgeRequest request = new LadderEdgeRequest
            {
                Corners = Corners,
                Aim = LadderSegment.Point(targetTransform.InverseTransformPoint(hit.point)),
                Viewer = LadderSegment.Point(targetTransform.InverseTransformPoint(viewPoint)),
                Mode = mode,
                Footprint = Footprint(section),
                HasPlayerFacing = true,
                PlayerFacingX = facing.x,
                PlayerFacingZ = facing.z,
            };
            // The body box is added only for collider shapes that TryBodyBounds can measure;
            // otherwise the request goes without it.
            if (TryBodyBounds(hit.collider, targetTransform, out Vector3 bodyMin, out Vector3 bodyMax))
            {
                request.HasBody = true;
                request.BodyMin = LadderSegment.Point(bodyMin);
                request.BodyMax = LadderSegment.Point(bodyMax);
            }
            if (!LadderEdgeSnap.TryPlace(request, out LadderEdgePlacement placement))
            {
                Decide("native: " + target.name + " is neither floor nor wall (" + Corners.Count.ToString() + " snap points)");
                return false;
            }
            // A ladder hanging more than a metre down from a floor edge stands
            // on the ground outside it instead, when there is ground there.
            Vector3 joint = targetTransform.TransformPoint(LadderSegment.Vector(placement.Joint));
            Vector3 normal = targetTransform.TransformDirection(new Vector3(placement.NormalX, 0f, placement.NormalZ));
            // For example, with the joint at height 3 and the origin at 1.5 the ladder hangs 1.5
            // down, which exceeds 1. The ray then starts 0.15 outward along the edge normal and
            // 0.05 up, and looks 1.9 down. This never applies in Top mode.
            if (placement.OnFloor && placement.Origin.Y < placement.Joint.Y - 1f && mode != LadderSnapMode.Top
                && Physics.Raycast(joint + normal * 0.15f + Vector3.up * 0.05f, Vector3.down, 1.9f, _placeMask, QueryTriggerInteraction.Ignore))
            {
                request.StandOnFloorEdge = true;
                // If the standing placement fails, the method returns false without a veto, even
                // though the hanging placement had succeeded.
                if (!LadderEdgeSnap.TryPlace(request, out placement))
                {
                    return false;
                }
                joint = targetTransform.TransformPoint(LadderSegment.Vector(placement.Joint));
            }
            if (!LadderSnap.WithinPlacementReach(viewer, LadderSegment.Point(joint), reach))
            {
                _refused = player;
                Decide("refused: " + target.name + " edge out of reach");
                return false;
            }
            Vector3 toward = targetTransform.TransformDirection(new Vector3(placement.FacingX, 0f, placement.FacingZ));
            toward.y = 0f;
            // A flattened facing shorter than 0.01, with a squared length under 1e-4, gives no
            // usable heading.
            if (toward.sqrMagnitude < 1e-4f)
            {
                return false;
            }
            Vector3 ground = targetTransform.TransformPoint(LadderSegment.Vector(placement.Origin));
            Decide(mode + " on " + target.name + " at " + ground.ToString("F2") + ", turned " + placement.TurnDegrees.ToString("F1") + " deg");
            // LookRotation with world up keeps the ghost upright and turns it only about the
            // vertical.
            return Place(ghostTransform, Quaternion.LookRotation(toward.normalized, Vector3.up), ground, out aligned);
        }

        // The section's own faces; an invalid footprint falls back to the
        // standard section's.
        private static LadderFootprint Footprint(LadderSegment section)
        {
            // For example, RailCentre 0.25 and RailWidth 0.06 give a first value of 0.28.
            LadderFootprint footprint = new LadderFootprint(
                section.RailCentre + section.RailWidth * 0.5f,
                section.BackFaceDepth,
                section.FrontFaceDepth);
            return footprint.IsValid ? footprint : LadderFootprint.Section;
        }

        // The hit collider's bounds in the target's local space.
        private static Boolean TryBodyBounds(Collider collider, Transform target, out Vector3 min, out Vector3 max)
        {
            min = new Vector3();
            max = new Vector3();
            // Trigger colliders are skipped, as are shapes other than box, mesh, sphere and
            // capsule.
            if (collider == null || collider.isTrigger)
            {
                return false;
            }
            Vector3 center;
            Vector3 size;
            if (collider is BoxCollider box)
            {
                center = box.center;
                size = box.size;
            }
            else if (collider is MeshCollider mesh && mesh.sharedMesh != null)
            {
                center = mesh.sharedMesh.bounds.center;
                size = mesh.sharedMesh.bounds.size;
            }
            else if (collider is SphereCollider sphere)
            {
                center = sphere.center;
                size = Vector3.one * (sphere.radius * 2f);
            }
            else if (collider is CapsuleCollider capsule && capsule.direction >= 0 && capsule.direction <= 2)
            {
                center = capsule.center;
                size = Vector3.one * (capsule.radius * 2f);
                // A capsule is the radius-wide box lengthened along its axis. For example, radius
                // 0.3, height 2 and direction 1 give (0.6, 2, 0.6); a height of 0.4 still gives
                // 0.6 along the axis.
                size[capsule.direction] = Math.Max(capsule.height, capsule.radius * 2f);
            }
            else
            {
                return false;
            }
            Transform body = collider.transform;
            // Starting from the extreme values, any real corner replaces both bounds.
            min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            // Bits 0, 1 and 2 of the corner index pick the minus or plus side on x, y and z. Each
            // corner goes through world space into the target's space, so the result is the
            // target-aligned box that encloses the rotated collider box.
            for (Int32 corner = 0; corner < 8; corner++)
            {
                Vector3 local = new Vector3(
                    center.x + ((corner & 1) == 0 ? -0.5f : 0.5f) * size.x,
                    center.y + ((corner & 2) == 0 ? -0.5f : 0.5f) * size.y,
                    center.z + ((corner & 4) == 0 ? -0.5f : 0.5f) * size.z);
                Vector3 point = target.InverseTransformPoint(body.TransformPoint(local));
                min = Vector3.Min(min, point);
                max = Vector3.Max(max, point);
            }
            return LadderSegment.Finite(min) && LadderSegment.Finite(max);
        }

        // Logs the branch, but only when it moves: the prefix runs on every
        // frame of the placement mode, and a still aim would flood the log at
        // that rate. Only under the explicit diagnostics switch.
        private static void Decide(String decision)
        {
            // Repeated decisions are compared with the last logged string, so only changes are
            // written.
            if (!ClimbTuning.LogSnapDecisions || decision == _decision)
            {
                return;
            }
            _decision = decision;
            try
            {
                _say?.Invoke("Ladder snap: " + decision);
            }
            catch
            {
                // Diagnostics in a hot path must not break the frame.
            }
        }

        // The layers the aim ray tests.
        private static readonly String[] PlaceRayLayers =
            { "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle" };
        private static Boolean AimedPiece(out RaycastHit hit, out Piece piece)
        {
            hit = new RaycastHit();
            piece = null;
            if (GameCamera.instance == null)
            {
                return false;
            }
            Transform view = GameCamera.instance.transform;
            // Hits on colliders with an attached rigidbody are ignored, and the ray reaches
            // ReachDistance, 50.
            if (!Physics.Raycast(view.position, view.forward, out hit, ReachDistance, _placeMask)
                || hit.collider == null || hit.collider.attachedRigidbody != null)
            {
                return false;
            }
            piece = hit.collider.GetComponentInParent<Piece>();
            if (piece == null)
            {
                return false;
            }
            LadderSegment section = piece.GetComponent<LadderSegment>();
            // A ladder section counts as a target only while it is live; other pieces always
            // count.
            return section == null || section.IsLive;
        }

        // Whether something other than a ladder section is under the foot.
        private static readonly RaycastHit[] Under = new RaycastHit[16];
        private static Boolean StandsOnSomething(Vector3 foot)
        {
            // The ray starts 0.05 above the foot and is 0.35 long, so it covers 0.30 below the
            // foot.
            Int32 count = Physics.RaycastNonAlloc(foot + Vector3.up * 0.05f, Vector3.down, Under, 0.35f, _placeMask, QueryTriggerInteraction.Ignore);
            if (count >= Under.Length)
            {
                // With all 16 slots filled, more hits may have been cut off.
                return true; // no room to tell; assume ground
            }
            for (Int32 i = 0; i < count; i++)
            {
                Collider collider = Under[i].collider;
                // Any collider outside a ladder section counts as ground; hits on ladder sections
                // alone return false.
                if (collider != null && collider.GetComponentInParent<LadderSegment>() == null)
                {
                    return true;
                }
            }
            return false;
        }

        // Alternative placement: AltPlace, or JoyAltPlace without JoyRotate;
        // held, a place ghost stays free.
        private static Boolean SnappingSuppressed(Player player)
        {
            // In this gamepad scheme the game's own m_altPlace flag decides, and a missing
            // accessor counts as suppressed.
            if (ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive())
            {
                return _altPlace == null || _altPlace(player);
            }
            return ZInput.GetButton("AltPlace") || (ZInput.GetButton("JoyAltPlace") && !ZInput.GetButton("JoyRotate"));
        }

        private static Boolean Place(Transform ghost, Quaternion rotation, Vector3 origin, out Vector3 placed)
        {
            // placed is set even on failure, but BeforeValidity writes it into the position
            // argument only when Place returns true.
            placed = origin;
            if (!LadderSegment.Finite(origin))
            {
                // The caller's live origin then stands.
                return false;
            }
            ghost.rotation = rotation;
            ghost.position = origin;
            return true;
        }

        // The player's placement ghost.
        private static AccessTools.FieldRef<Player, GameObject> _ghost;
        // m_manualSnapPoint: -1 is automatic snapping, otherwise an index
        // into m_tempSnapPoints1.
        private static AccessTools.FieldRef<Player, Int32> _manual;
        private static AccessTools.FieldRef<Player, List<Transform>> _snapPoints;
        private static AccessTools.FieldRef<Player, bool> _altPlace;
        private static AccessTools.FieldRef<Player, Player.PlacementStatus> _status;
        private static Action<Player, Boolean> _paintGhost;
        /// <summary>
        /// The distance used when looking for a placed section at the ghost's foot.
        /// </summary>
        private const Single DuplicateTolerance = 0.30f;
        /// <summary>
        /// The local player whose ghost update is running, consumed by the first no-build check.
        /// </summary>
        private static Player _updating;
        /// <summary>
        /// The player whose ghost is to be marked invalid when the update ends; only the first
        /// refusal of a frame is logged.
        /// </summary>
        private static Player _refused;
        private static Action<String> _say;
        private static String _decision = "";
        private static Int32 _placeMask;
        /// <summary>
        /// Reused buffer that TryRun fills with a section's run.
        /// </summary>
        private static readonly List<LadderSegment> Run = new List<LadderSegment>();
        private static readonly List<Transform> TargetPoints = new List<Transform>();
        private static readonly List<ClimbPoint> Corners = new List<ClimbPoint>();

        // How far the aim ray looks for a piece.
        private const Single ReachDistance = 50f;

        private readonly Action<String> _log;
        private Harmony _harmony;

        /// <summary>
        /// Returns Auto mode with a zero offset when m_manualSnapPoint is -1. Otherwise the index
        /// must fall inside the snap point list and name a non-null point; its local position then
        /// picks the mode through TryModeOf.
        /// </summary>
        private static Boolean TrySelectedPoint(Player player, out LadderSnapMode mode, out Vector3 local)
        {
            mode = LadderSnapMode.Auto;
            local = Vector3.zero;
            if (_manual == null || _snapPoints == null)
            {
                return false;
            }
            Int32 selected = _manual(player);
            if (selected == -1)
            {
                return true;
            }
            List<Transform> points = _snapPoints(player);
            // Any other negative index, or one past the end, fails instead of throwing.
            if (selected < 0 || points == null || selected >= points.Count || points[selected] == null)
            {
                return false;
            }
            local = points[selected].localPosition;
            return LadderSnapPoints.TryModeOf(LadderSegment.Point(local), out mode);
        }
        public void Dispose()
        {
            try
            {
                // Unpatching first means the hooks stop running before the static accessors they
                // read are cleared.
                _harmony?.UnpatchSelf();
            }
            catch
            {
                // Teardown must not surface.
            }
            // With every static cleared, a later Install starts afresh.
            _harmony = null;
            _ghost = null;
            _manual = null;
            _snapPoints = null;
            _altPlace = null;
            _status = null;
            _paintGhost = null;
            _updating = null;
            _refused = null;
            _say = null;
        }
    }
}
