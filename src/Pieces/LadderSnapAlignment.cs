/*
 * Moves the local player's ladder placement ghost by patching the game's placement update through
 * Harmony. A prefix on the ghost update marks the local player, a prefix on the no-build location
 * check aligns the ghost and hands that check the aligned position, and a finalizer marks the
 * ghost invalid if a refusal was recorded. The three hooks pass state through static fields:
 * _updating is used up by the first no-build check of an update, and _refused lasts only until the
 * finalizer runs. Alignment tries, in order, stacking on a coincident ladder, extending an aimed
 * column, hatch and cellar door anchors, then floor or wall edges; anything else is left to native
 * snapping.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using RenroNor.Diagnostics;
using RenroNor.ConcernedLadders.Domain;
using RenroNor.ConcernedLadders.Domain.Doors;
using RenroNor.ConcernedLadders.Runtime;
using RenroNor.ConcernedLadders.Runtime.Animation;
using RenroNor.Ladders;

namespace RenroNor.ConcernedLadders.Pieces
{
    /// <summary>
    /// Hooks the local player's placement ghost update and moves a ladder ghost onto
    /// ladder stacks, column ends, hatches, cellar doors and floor/wall edges. Refused
    /// placements are marked invalid after the game's own update has run.
    /// </summary>
    internal sealed class LadderSnapAlignment : IDisposable
    {
        /// <summary>
        /// Accessors for the Player's private placement fields. Each stays null until Install binds
        /// it and goes back to null on Dispose, and every hook checks for null before using one.
        /// </summary>
        private static AccessTools.FieldRef<Player, GameObject> _ghost;
        private static AccessTools.FieldRef<Player, int> _manual;
        private static AccessTools.FieldRef<Player, List<Transform>> _snapPoints;
        private static AccessTools.FieldRef<Player, bool> _altPlace;
        private static AccessTools.FieldRef<Player, Player.PlacementStatus> _status;
        /// <summary>
        /// Delegate bound to Player.SetPlacementGhostValid, used by the finalizer to repaint a
        /// refused ghost as invalid.
        /// </summary>
        private static Action<Player, bool> _paintGhost;
        /// <summary>
        /// The local player whose ghost update is running. Set by the update prefix and cleared by
        /// the first no-build check that reads it, so only one check per update moves the ghost.
        /// </summary>
        private static Player _updating;
        /// <summary>
        /// Player whose current placement was refused. Written by the no-build hook and read and
        /// cleared by the finalizer of the same update.
        /// </summary>
        private static Player _refused;
        private static Action<string> _say;
        /// <summary>
        /// Last logged decision, kept across frames so the same outcome repeated every frame is
        /// logged once.
        /// </summary>
        private static string _decision = "";
        private static int _placeMask;
        /// <summary>
        /// Scratch collections reused on every call instead of allocating. Their contents are only
        /// meaningful until the next alignment.
        /// </summary>
        private static readonly List<LadderSegment> Run = new List<LadderSegment>();
        private static readonly List<Transform> TargetPoints = new List<Transform>();
        private static readonly List<ClimbPoint> Corners = new List<ClimbPoint>();
        /// <summary>
        /// Raycast hit buffer shared by RoomBelow and StandsOnSomething. A call that fills all 16
        /// slots is treated as overflow.
        /// </summary>
        private static readonly RaycastHit[] Under = new RaycastHit[16];

        // Layers the placement observation rays may hit.
        private static readonly string[] PlaceRayLayers =
        {
            "Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
            "terrain", "vehicle"
        };
        /// <summary>
        /// Logger from the caller. Install also copies it into the static _say so the static hooks
        /// can log.
        /// </summary>
        private readonly Action<string> _log;
        private Harmony _harmony;
        /// <summary>Distance within which the ghost counts as lying inside a placed section.</summary>
        private const float DuplicateTolerance = 0.3f;

        /// <summary>
        /// Creating the object changes nothing; the hooks only take effect once Install succeeds.
        /// </summary>
        internal LadderSnapAlignment(Action<string> log) { _log = log; }

        /// <summary>
        /// Checks every reflected member before patching anything, so a mismatch leaves native
        /// placement untouched and returns false.
        /// </summary>
        internal bool Install(string harmonyId)
        {
            try
            {
                var update = AccessTools.Method(
                    typeof(Player), "UpdatePlacementGhost", new[] { typeof(bool) });
                // Patched because the placement update passes the ghost position to this check,
                // which lets the prefix substitute the aligned position.
                var noBuildCheck = AccessTools.Method(typeof(Location), "IsInsideNoBuildLocation", new[] { typeof(Vector3) });
                // Each private field must exist with exactly the expected type; Is returns false
                // for a missing field or one of another type.
                if (update == null || noBuildCheck == null || noBuildCheck.ReturnType != typeof(bool)
                    || !Is<GameObject>("m_placementGhost")
                    || !Is<int>("m_manualSnapPoint")
                    || !Is<List<Transform>>("m_tempSnapPoints1")
                    || !Is<bool>("m_altPlace")
                    || !Is<Player.PlacementStatus>("m_placementStatus")
                    || AccessTools.Method(typeof(Player), "SetPlacementGhostValid", new[] { typeof(bool) }) == null)
                {
                    _log("Ladder snapping unavailable: the installed game's placement API did not match. Native snapping is unchanged.");
                    return false;
                }

                _ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
                _manual = AccessTools.FieldRefAccess<Player, int>("m_manualSnapPoint");
                _snapPoints = AccessTools.FieldRefAccess<Player, List<Transform>>("m_tempSnapPoints1");
                _altPlace = AccessTools.FieldRefAccess<Player, bool>("m_altPlace");
                _status = AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
                _paintGhost = AccessTools.MethodDelegate<Action<Player, bool>>(
                    AccessTools.Method(typeof(Player), "SetPlacementGhostValid", new[] { typeof(bool) }));
                // Builds the bit mask from the layer names; the placement rays in AimedPiece,
                // RoomBelow, StandsOnSomething and the floor-edge probe all use it.
                _placeMask = LayerMask.GetMask(PlaceRayLayers);
                _say = _log;
                _harmony = new Harmony(harmonyId);
                // A Harmony finalizer runs even when the update throws, so _updating and _refused
                // are always cleared at the end of an update.
                _harmony.Patch(update,
                    prefix: new HarmonyMethod(typeof(LadderSnapAlignment), "BeforeGhostUpdate"),
                    finalizer: new HarmonyMethod(typeof(LadderSnapAlignment), "AfterGhostUpdate"));
                _harmony.Patch(noBuildCheck,
                    prefix: new HarmonyMethod(typeof(LadderSnapAlignment), "BeforeValidity"));
                return true;
            }
            catch (Exception failure)
            {
                // Dispose undoes any patch already applied before the failure and nulls the static
                // accessors, so no half-installed hook stays active.
                _log("Ladder snapping unavailable (" + SafeFailure.Brief(failure) + "). Native snapping is unchanged.");
                Dispose();
                return false;
            }
        }

        /// <summary>
        /// True only when Player declares a field of this name whose type equals T exactly; a
        /// derived or different type fails.
        /// </summary>
        private static bool Is<T>(string name)
        {
            var field = AccessTools.Field(typeof(Player), name);
            return field != null && field.FieldType == typeof(T);
        }

        private static void BeforeGhostUpdate(Player __instance)
        {
            // Only the local player's update is tracked. For any other player _updating is null,
            // so BeforeValidity returns at once.
            _updating = ReferenceEquals(__instance, Player.m_localPlayer) ? __instance : null;
            // Clears a refusal left over from an update that ended without reaching the finalizer.
            _refused = null;
        }

        private static Exception AfterGhostUpdate(Player __instance, Exception __exception)
        {
            _updating = null;
            // Takes and clears the refusal before acting, so it can never carry over into the next
            // update.
            Player refused = _refused;
            _refused = null;
            // The ghost is marked invalid only when the update finished normally and the refusal
            // belongs to this same player.
            if (__exception == null && refused != null && ReferenceEquals(refused, __instance)
                && _status != null && _paintGhost != null)
            {
                try
                {
                    // Written after the game's own update has set the status, so this overrides
                    // whatever validity the game decided.
                    _status(__instance) = Player.PlacementStatus.Invalid;
                    _paintGhost(__instance, false);
                }
                catch
                {
                }
            }
            // Returning the incoming exception lets any failure from the game's update propagate
            // unchanged; null means there was none.
            return __exception;
        }

        // Runs inside the local player's ghost update, before the no-build check reads
        // the ghost position; the aligned position is handed to that check.
        private static void BeforeValidity(ref Vector3 __0)
        {
            // Reading and clearing _updating together means a second no-build check in the same
            // update leaves the position alone.
            Player player = _updating;
            _updating = null;
            if (player == null)
            {
                return;
            }
            bool side;
            Vector3 freeOrigin;
            try
            {
                // Side mode moves the ghost off the native snap point first. If that throws, the
                // placement is refused.
                side = RestoreSideGhost(player, out freeOrigin);
            }
            catch
            {
                _refused = player; return;
            }
            if (side)
            {
                // Set even if alignment then fails, so in side mode the validity check always sees
                // the freed origin instead of the native snap position.
                __0 = freeOrigin; // validity reads the free position
            }
            try
            {
                Vector3 moved;
                if (Align(player, out moved))
                {
                    __0 = moved;
                    return;
                }
                // Runs only when alignment left the native result without refusing it. Outside
                // side mode, a native snap that buries the ghost's foot in an existing section is
                // refused.
                if (_refused == null && !side && DuplicatesPlacedSection(player))
                {
                    _refused = player;
                    Decide("refused: the game's snap put the ghost inside a placed section");
                }
                else if (_refused == null && side)
                {
                    Decide("side mode: nothing to align to, origin on the aimed point");
                }
            }
            catch
            {
                // In side mode the ghost was already moved off the native position, so a failure
                // refuses the placement; otherwise the game's own position stands.
                if (side)
                {
                    _refused = player;
                }
            }
        }

        /// <summary>
        /// True when the ghost's bottom point, in world space, lies within DuplicateTolerance (0.3)
        /// of a placed section as found by LadderSegment.FindOverlapping.
        /// </summary>
        private static bool DuplicatesPlacedSection(Player player)
        {
            if (_ghost == null)
            {
                return false;
            }
            GameObject ghostObject = _ghost(player);
            // Only an active ghost carrying a LadderSegment is checked; any other piece returns
            // false.
            var own = ghostObject != null && ghostObject.activeSelf ? ghostObject.GetComponent<LadderSegment>() : null;
            if (own == null)
            {
                return false;
            }
            return LadderSegment.FindOverlapping(ghostObject.transform.TransformPoint(own.LocalBottom), DuplicateTolerance) != null;
        }

        /// <summary>Side mode frees the ghost origin from the selected snap point.</summary>
        private static bool RestoreSideGhost(Player player, out Vector3 free)
        {
            // Returns false without moving the ghost unless it is an active ladder ghost with a
            // recognised side-mode snap point selected.
            free = default(Vector3);
            if (_ghost == null)
            {
                return false;
            }
            GameObject ghostObject = _ghost(player);
            if (ghostObject == null || !ghostObject.activeSelf || ghostObject.GetComponent<LadderSegment>() == null
                || !TrySelectedPoint(player, out LadderSnapMode mode, out Vector3 point) || !LadderSnapPoints.IsSide(mode))
            {
                return false;
            }
            Transform ghost = ghostObject.transform;
            // Rotates the selected snap point's local offset into world space and adds it to the
            // ghost position. Example: ghost at (0,0,0) with identity rotation and point (0,2,0)
            // gives a free origin of (0,2,0).
            free = ghost.position + ghost.rotation * point;
            if (!LadderSegment.Finite(free))
            {
                // The caller catches this and refuses the placement instead of writing a
                // non-finite position to the ghost.
                throw new InvalidOperationException("Side-mode ghost position is not finite.");
            }
            ghost.position = free;
            return true;
        }

        /// <summary>
        /// Tries each alignment rule in turn. True means the ghost was moved and aligned holds the
        /// new origin; false means native placement stands, unless a refusal was recorded in
        /// _refused.
        /// </summary>
        private static bool Align(Player player, out Vector3 aligned)
        {
            aligned = default(Vector3);
            // Holding alt-placement turns ladder snapping off entirely for this frame.
            if (_ghost == null || SnappingSuppressed(player))
            {
                return false;
            }
            GameObject ghostObject = _ghost(player);
            if (ghostObject == null || !ghostObject.activeSelf)
            {
                return false;
            }
            LadderSegment section = ghostObject.GetComponent<LadderSegment>();
            Piece piece = ghostObject.GetComponent<Piece>();
            if (section == null || piece == null || !TrySelectedPoint(player, out LadderSnapMode mode, out Vector3 selectedLocal))
            {
                return false; // an unrecognised selection belongs to native placement untouched
            }
            bool side = LadderSnapPoints.IsSide(mode);
            Transform ghost = ghostObject.transform;
            // Reach is the player's placement distance plus the piece's extra distance; every
            // reach check below compares the eye point with a joint or column end at this range.
            float reach = player.m_maxPlaceDistance + piece.m_extraPlacementDistance;
            ClimbPoint eye = LadderSegment.Point(player.GetEyePoint());
            Vector3 origin = ghost.TransformPoint(section.LocalBottom);
            Vector3 top = ghost.TransformPoint(section.LocalTop);

            // Side mode never stacks. Otherwise a placed section whose ends coincide with the
            // ghost's ends, within LadderSnap.Coincident, becomes the host.
            LadderSegment host = side ? null : LadderSegment.FindStackPartner(origin, top, LadderSnap.Coincident, out _);
            if (host != null)
            {
                Transform partner = host.transform;
                Vector3 partnerBottom = partner.TransformPoint(host.LocalBottom);
                if (LadderSnap.TryAlignStack(
                    LadderSegment.Point(origin), LadderSegment.Point(top),
                    LadderSegment.Point(partnerBottom), LadderSegment.Point(partner.TransformPoint(host.LocalTop)),
                    out ClimbPoint stackOrigin, out bool previewFaceless))
                {
                    // The ghost is carried to the top of the whole column only in Auto mode, when
                    // the preview is not faceless and the column's foot rests on ground.
                    if (!previewFaceless && mode == LadderSnapMode.Auto && LadderSegment.TryRun(host, Run, out LadderGeometry stackRun)
                        && StandsOnSomething(LadderSegment.Vector(stackRun.Bottom)))
                    {
                        // Continue along the column's vertical lane.
                        if (LadderSnap.TryExtendColumn(stackRun.Top.Y, stackRun.Bottom, stackRun.Top,
                            LadderSnap.Extend.Above, true, out ClimbPoint extended, out _))
                        {
                            // The reach check uses the column's top, where the new section would
                            // join, not the ghost's native position. Out of reach refuses the
                            // placement.
                            if (!LadderSnap.WithinPlacementReach(eye, stackRun.Top, reach))
                            {
                                // This refusal records no decision, so the log keeps the previous
                                // message.
                                _refused = player; return false;
                            }
                            stackOrigin = extended;
                        }
                    }
                    Decide("stack on " + host.name);
                    // The stacked ghost takes the partner's rotation so the two sections line up.
                    return Place(ghost, partner.rotation, LadderSegment.Vector(stackOrigin), out aligned);
                }
            }

            // Past this point every rule needs a piece under the camera ray; with none the game's
            // snap is kept.
            if (!AimedPiece(out RaycastHit aimed, out Piece hit) || hit == null)
            {
                Decide("native: aim hits no piece");
                return false;
            }
            LadderSegment aimedSection = hit.GetComponent<LadderSegment>();
            if (aimedSection != null)
            {
                if (side)
                {
                    _refused = player; // side mode never joins a ladder
                    Decide("refused: side mode aimed at a ladder");
                    return false;
                }
                // A section that is not live, or whose column LadderSegment.TryRun cannot collect,
                // is left to native placement.
                if (!aimedSection.IsLive || !LadderSegment.TryRun(aimedSection, Run, out LadderGeometry column))
                {
                    return false;
                }
                // Explicit point selection wins over the aim; Top and Bottom pick the column end.
                LadderSnap.Extend extend = mode == LadderSnapMode.Top
                    ? LadderSnap.Extend.Above : mode == LadderSnapMode.Bottom
                    ? LadderSnap.Extend.Below
                    : LadderSnap.Extend.Nearest;
                // The aimed height picks the nearest end in Auto mode. Whether the column's foot
                // rests on non-ladder ground is also passed to TryExtendColumn, which reports in
                // upward which end it extended.
                if (!LadderSnap.TryExtendColumn(aimed.point.y, column.Bottom, column.Top, extend,
                    StandsOnSomething(LadderSegment.Vector(column.Bottom)), out ClimbPoint stacked, out bool upward))
                {
                    return false;
                }
                // Reach is measured to the end being extended: the top when upward, the bottom
                // otherwise.
                if (!LadderSnap.WithinPlacementReach(eye, upward ? column.Top : column.Bottom, reach))
                {
                    _refused = player;
                    Decide("refused: column end out of reach");
                    return false;
                }
                Decide("extend column " + (upward ? "above" : "below"));
                return Place(ghost, aimedSection.transform.rotation, LadderSegment.Vector(stacked), out aligned);
            }

            // The hatch rule applies only when the anchor supports the selected mode and either
            // Top is selected or nothing lies in the probed depth below the hatch. Otherwise the
            // code falls through to the cellar and edge rules.
            TrapdoorLid lid = TrapdoorLid.Any ? hit.GetComponent<TrapdoorLid>() : null;
            if (lid != null && HatchLadder.UsesAnchor(mode)
                && (mode == LadderSnapMode.Top || RoomBelowHatch(hit.transform)))
            {
                Transform hatch = hit.transform;
                LadderEdgePlacement anchor = HatchLadder.Anchor;
                if (!LadderSnap.WithinPlacementReach(eye,
                    LadderSegment.Point(hatch.TransformPoint(LadderSegment.Vector(anchor.Joint))), reach))
                {
                    _refused = player;
                    Decide("refused: " + hit.name + " hatch out of reach");
                    return false;
                }
                // The anchor's facing is turned into world space and flattened so the ladder stays
                // upright.
                Vector3 facing = hatch.TransformDirection(new Vector3(anchor.FacingX, 0f, anchor.FacingZ));
                facing.y = 0f;
                // A flattened facing shorter than 0.01 cannot give a LookRotation, so the game's
                // own placement is kept.
                if (facing.sqrMagnitude < 0.0001f)
                {
                    return false;
                }
                Decide(mode + " in the hatch of " + hit.name);
                return Place(ghost, Quaternion.LookRotation(facing.normalized, Vector3.up),
                    hatch.TransformPoint(LadderSegment.Vector(anchor.Origin)), out aligned);
            }

            CellarLeaves leaves = CellarLeaves.Any ? hit.GetComponent<CellarLeaves>() : null;
            if (leaves != null)
            {
                Transform cover = hit.transform;
                // Unlike a hatch, a cellar door never falls through: an unsupported mode, or a
                // non-Top mode with something below the door, refuses the placement.
                if (!CellarLadder.UsesAnchor(mode)
                    || (mode != LadderSnapMode.Top && !RoomBelowCellar(cover)))
                {
                    _refused = player; // a refusal marks the ghost invalid
                    Decide("refused: " + mode + " on the cellar door " + hit.name);
                    return false;
                }
                LadderEdgePlacement anchor = CellarLadder.Anchor;
                if (!LadderSnap.WithinPlacementReach(eye,
                    LadderSegment.Point(cover.TransformPoint(LadderSegment.Vector(anchor.Joint))), reach))
                {
                    _refused = player;
                    Decide("refused: " + hit.name + " cellar door out of reach");
                    return false;
                }
                Vector3 facing = cover.TransformDirection(new Vector3(anchor.FacingX, 0f, anchor.FacingZ));
                facing.y = 0f;
                // Here a degenerate facing refuses the placement instead of keeping the native
                // one.
                if (facing.sqrMagnitude < 0.0001f)
                {
                    _refused = player;
                    return false;
                }
                Decide(mode + " in the cellar door " + hit.name);
                return Place(ghost, Quaternion.LookRotation(facing.normalized, Vector3.up),
                    cover.TransformPoint(LadderSegment.Vector(anchor.Origin)), out aligned);
            }

            // Snap candidates are collected in the target's local frame and compared there.
            Transform target = hit.transform;
            // The target's snap points are converted into its local frame, with null sockets
            // skipped, so the edge solver works the same however the target is turned.
            TargetPoints.Clear();
            hit.GetSnapPoints(TargetPoints);
            Corners.Clear();
            foreach (Transform socket in TargetPoints)
            {
                if (socket != null)
                {
                    Corners.Add(LadderSegment.Point(target.InverseTransformPoint(socket.position)));
                }
            }
            // The viewer is the camera position when a game camera exists, else the player's eye
            // point.
            Vector3 viewPoint = GameCamera.instance != null ? GameCamera.instance.transform.position : player.GetEyePoint();
            // The ghost's current forward, expressed in the target's frame, serves as the player's
            // facing hint.
            Vector3 lookLocal = target.InverseTransformDirection(ghost.rotation * Vector3.forward);
            var request = new LadderEdgeRequest
            {
                Corners = Corners,
                Aim = LadderSegment.Point(target.InverseTransformPoint(aimed.point)),
                Viewer = LadderSegment.Point(target.InverseTransformPoint(viewPoint)),
                Mode = mode,
                Footprint = Footprint(section),
                HasPlayerFacing = true,
                PlayerFacingX = lookLocal.x,
                PlayerFacingZ = lookLocal.z
            };
            // A solid collider's bounds are added when they can be measured; otherwise the request
            // goes without a body.
            if (TryBodyBounds(aimed.collider, target, out Vector3 bodyMin, out Vector3 bodyMax))
            {
                request.HasBody = true;
                request.BodyMin = LadderSegment.Point(bodyMin);
                request.BodyMax = LadderSegment.Point(bodyMax);
            }
            if (!LadderEdgeSnap.TryPlace(in request, out LadderEdgePlacement placement))
            {
                Decide("native: " + hit.name + " is neither floor nor wall (" + Corners.Count + " snap points)");
                return false;
            }
            Vector3 joint = target.TransformPoint(LadderSegment.Vector(placement.Joint));
            // placement.Normal is the host surface's outward horizontal direction.
            Vector3 outward = target.TransformDirection(new Vector3(placement.NormalX, 0f, placement.NormalZ));
            // Retries with StandOnFloorEdge when a floor placement would put the origin more than
            // 1 unit below the joint, Top is not selected, and a ray cast just outside the edge
            // (0.15 outward, 0.05 up, 1.9 down) hits something there.
            if (placement.OnFloor && placement.Origin.Y < placement.Joint.Y - 1f
                && mode != LadderSnapMode.Top
                && Physics.Raycast(joint + outward * 0.15f + Vector3.up * 0.05f, Vector3.down, 1.9f, _placeMask, QueryTriggerInteraction.Ignore))
            {
                request.StandOnFloorEdge = true;
                if (!LadderEdgeSnap.TryPlace(in request, out placement))
                {
                    // If the retry fails, the first placement is dropped as well and native
                    // snapping stays.
                    return false;
                }
                joint = target.TransformPoint(LadderSegment.Vector(placement.Joint));
            }
            // Reach is checked against the joint at the edge, not the ladder's origin.
            if (!LadderSnap.WithinPlacementReach(eye, LadderSegment.Point(joint), reach))
            {
                _refused = player;
                Decide("refused: " + hit.name + " edge out of reach");
                return false;
            }
            Vector3 edgeFacing = target.TransformDirection(new Vector3(placement.FacingX, 0f, placement.FacingZ));
            edgeFacing.y = 0f;
            if (edgeFacing.sqrMagnitude < 0.0001f)
            {
                return false;
            }
            Vector3 refined = target.TransformPoint(LadderSegment.Vector(placement.Origin));
            Decide(mode + " on " + hit.name + " at " + refined.ToString("F2")
                   + ", turned " + placement.TurnDegrees.ToString("F1") + " deg");
            return Place(ghost, Quaternion.LookRotation(edgeFacing.normalized, Vector3.up), refined, out aligned);
        }

        /// <summary>
        /// Half-width is the rail centre plus half the rail width; for example a centre of 0.3 and
        /// width of 0.1 give 0.35. An invalid footprint falls back to LadderFootprint.Section.
        /// </summary>
        private static LadderFootprint Footprint(LadderSegment section)
        {
            var footprint = new LadderFootprint(
                section.RailCentre + section.RailWidth * 0.5f,
                section.BackFaceDepth, section.FrontFaceDepth);
            return footprint.IsValid ? footprint : LadderFootprint.Section;
        }

        /// <summary>Exact solid-collider bounds expressed in the target's local coordinates; unsupported colliders return false.</summary>
        private static bool TryBodyBounds(Collider collider, Transform target, out Vector3 min, out Vector3 max)
        {
            min = default(Vector3);
            max = default(Vector3);
            // Trigger colliders are ignored, since only solid bodies matter for placement.
            if (collider == null || collider.isTrigger)
            {
                return false;
            }
            Vector3 center, size;
            switch (collider)
            {
                case BoxCollider box:
                    center = box.center;
                    size = box.size;
                    break;
                // A mesh collider uses its shared mesh's local bounds; without a mesh it falls to
                // the default case and returns false.
                case MeshCollider mesh when mesh.sharedMesh != null:
                    center = mesh.sharedMesh.bounds.center;
                    size = mesh.sharedMesh.bounds.size;
                    break;
                case SphereCollider sphere:
                    center = sphere.center;
                    // A sphere is measured as a cube whose side equals its diameter.
                    size = Vector3.one * (2f * sphere.radius);
                    break;
                // Only capsule directions 0 to 2 (x, y, z) index a Vector3 axis; any other value
                // returns false.
                case CapsuleCollider capsule when capsule.direction >= 0 && capsule.direction <= 2:
                    center = capsule.center;
                    size = Vector3.one * (2f * capsule.radius);
                    // The long axis is at least the diameter; for example radius 0.5 and height
                    // 0.6 give 1.0 on that axis.
                    size[capsule.direction] = Math.Max(capsule.height, 2f * capsule.radius);
                    break;
                default:
                    return false;
            }
            Transform source = collider.transform;
            min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            // Bits 0, 1 and 2 of i choose the minus or plus half-size on x, y and z, covering all
            // eight box corners.
            for (int i = 0; i < 8; i++)
            {
                var local = new Vector3(
                    center.x + ((i & 1) == 0 ? -0.5f : 0.5f) * size.x,
                    center.y + ((i & 2) == 0 ? -0.5f : 0.5f) * size.y,
                    center.z + ((i & 4) == 0 ? -0.5f : 0.5f) * size.z);
                // Each corner goes from the collider's local space to world space and then into
                // the target's local frame, so the min and max form a box aligned with the
                // target's axes.
                Vector3 point = target.InverseTransformPoint(source.TransformPoint(local));
                min = Vector3.Min(min, point);
                max = Vector3.Max(max, point);
            }
            return LadderSegment.Finite(min) && LadderSegment.Finite(max);
        }

        /// <summary>
        /// Logs only when decision logging is on and the text differs from the last one. Logger
        /// failures are swallowed so they cannot interrupt placement.
        /// </summary>
        private static void Decide(string decision)
        {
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
            }
        }

        /// <summary>
        /// Casts 50 units from the camera along its forward direction. A hit on a collider with an
        /// attached rigidbody, or with no Piece on it or its parents, counts as no piece.
        /// </summary>
        private static bool AimedPiece(out RaycastHit hit, out Piece piece)
        {
            hit = default(RaycastHit);
            piece = null;
            if (GameCamera.instance == null)
            {
                return false;
            }
            Transform camera = GameCamera.instance.transform;
            if (!Physics.Raycast(camera.position, camera.forward, out hit, 50f, _placeMask) || hit.collider == null
                || hit.collider.attachedRigidbody != null)
            {
                return false;
            }
            piece = hit.collider.GetComponentInParent<Piece>();
            if (piece == null)
            {
                return false;
            }
            LadderSegment section = piece.GetComponent<LadderSegment>();
            // A ladder piece counts only when live; any other piece is accepted.
            return section == null || section.IsLive;
        }

        private static bool RoomBelowHatch(Transform hatch)
        {
            return RoomBelow(hatch, HatchLadder.RoomProbe, HatchLadder.RoomProbeDepth);
        }

        private static bool RoomBelowCellar(Transform cover)
        {
            return RoomBelow(cover, CellarLadder.RoomProbe, CellarLadder.RoomProbeDepth);
        }

        /// <summary>
        /// True only when nothing but the piece itself lies within depth below the probe point,
        /// which is given in the piece's own frame.
        /// </summary>
        private static bool RoomBelow(Transform piece, ClimbPoint probe, float depth)
        {
            int count = Physics.RaycastNonAlloc(piece.TransformPoint(LadderSegment.Vector(probe)),
                Vector3.down, Under, depth, _placeMask, QueryTriggerInteraction.Ignore);
            // With all 16 slots filled some hits may be missing, so the space is assumed not to be
            // free.
            if (count >= Under.Length)
            {
                return false; // overflowed: assume something is there
            }
            for (int i = 0; i < count; i++)
            {
                Collider collider = Under[i].collider;
                if (collider != null && !collider.transform.IsChildOf(piece))
                {
                    return false; // a floor is below
                }
            }
            return true;
        }

        /// <summary>
        /// Casts from 0.05 above the foot over 0.35, so it detects support down to 0.3 below the
        /// foot.
        /// </summary>
        private static bool StandsOnSomething(Vector3 foot)
        {
            int count = Physics.RaycastNonAlloc(foot + Vector3.up * 0.05f, Vector3.down, Under, 0.35f,
                _placeMask, QueryTriggerInteraction.Ignore);
            if (count >= Under.Length)
            {
                // A full buffer cannot be checked hit by hit, so the foot is assumed to be
                // supported.
                return true;
            }
            for (int i = 0; i < count; i++)
            {
                Collider collider = Under[i].collider;
                // Anything but a ladder section counts as ground.
                if (collider != null && collider.GetComponentInParent<LadderSegment>() == null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when the player is holding alt-placement, which turns ladder snapping off for the
        /// frame.
        /// </summary>
        private static bool SnappingSuppressed(Player player)
        {
            if (ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive())
            {
                // On gamepad the player's own alt-placement flag decides.
                return _altPlace == null || _altPlace(player);
            }
            // On keyboard or classic input, AltPlace alone suppresses snapping; the joystick alt
            // button counts only while JoyRotate is not held.
            return ZInput.GetButton("AltPlace") || (ZInput.GetButton("JoyAltPlace") && !ZInput.GetButton("JoyRotate"));
        }

        /// <summary>
        /// A non-finite origin returns false and leaves the ghost where it was, although placed
        /// still carries that origin.
        /// </summary>
        private static bool Place(Transform ghost, Quaternion rotation, Vector3 origin, out Vector3 placed)
        {
            placed = origin;
            if (!LadderSegment.Finite(origin))
            {
                return false;
            }
            ghost.rotation = rotation;
            ghost.position = origin;
            return true;
        }

        /// <summary>
        /// The snap point the player selected (Player.m_manualSnapPoint); true with Auto
        /// when automatic (-1), false for any selection that cannot be recognised.
        /// </summary>
        private static bool TrySelectedPoint(Player player, out LadderSnapMode mode, out Vector3 local)
        {
            // Defaults to Auto at the local origin, the values returned for automatic selection.
            mode = LadderSnapMode.Auto;
            local = Vector3.zero;
            if (_manual == null || _snapPoints == null)
            {
                return false; // not installed
            }
            int selected = _manual(player);
            if (selected == -1)
            {
                return true; // automatic
            }
            // The index refers to the player's temporary snap point list as filled by the game for
            // this update.
            List<Transform> points = _snapPoints(player);
            if (selected < 0 || points == null || selected >= points.Count || points[selected] == null)
            {
                return false; // the selected slot does not exist
            }
            local = points[selected].localPosition;
            // The snap point's local position identifies the mode; a position that maps to no mode
            // returns false, leaving the ghost to native placement.
            return LadderSnapPoints.TryModeOf(LadderSegment.Point(local), out mode);
        }

        public void Dispose()
        {
            // Unpatch failures are ignored so the static state below is still cleared.
            try { _harmony?.UnpatchSelf(); }
            catch { }
            _harmony = null;
            // With the accessors null every hook returns early, so any call still in progress
            // becomes harmless.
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
