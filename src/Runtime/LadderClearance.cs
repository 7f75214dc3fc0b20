/*
 * Probes the world around the player's capsule: whether a position has room, whether a straight
 * move or a chain of moves is clear, whether a line of sight is open, and where a walkable floor
 * lies. The constructor reads and checks the capsule once and keeps the offsets that CapsuleAt
 * later uses to rebuild the probe capsule at any feet position. When a room, move or sight probe
 * fails, Classify and Blocked record the reason in LastBlocker and LastBlockerName until
 * ClearBlocker resets them. SetRun supplies the ladder segments that line-of-sight probes look
 * through. Surface probes also defer to trapdoor lids and cellar leaves when any are live.
 */
using System.Collections.Generic;
using UnityEngine;
using RenroNor.Diagnostics;
using RenroNor.ConcernedLadders.Domain;

namespace RenroNor.ConcernedLadders.Runtime
{
    /// <summary>Runtime collision, surface and contact probes supplied by the adapter.</summary>
    internal sealed class LadderClearance
    {
        /// <summary>
        /// Shrinks every probe radius, lets hits that only graze at the start of a sweep pass, and
        /// lifts each found floor by this much.
        /// </summary>
        private const float Skin = 0.02f;
        private readonly Player _player;
        private readonly CapsuleCollider _capsule;
        private readonly int _mask;
        /// <summary>
        /// The vector from the player's position to the capsule's world centre, read once; the
        /// constructor limits its x and z to the ground clearance.
        /// </summary>
        private readonly Vector3 _centreOffset;
        /// <summary>
        /// Half the distance between the capsule's two sphere centres, zero when the height equals
        /// the diameter.
        /// </summary>
        private readonly float _halfSegment;
        /// <summary>
        /// How far the probe capsule is raised so its bottom keeps the ground clearance above the
        /// feet.
        /// </summary>
        private readonly float _groundLift;

        /// <summary>The least clearance the capsule's bottom keeps above the feet, and the shape tolerance.</summary>
        private const float GroundClearance = 0.05f;

        /// <summary>
        /// How far above the desired feet TryTopSurface starts its downward ray.
        /// </summary>
        internal const float TopSurfaceAbove = 0.75f;

        internal float Radius { get; }
        internal float Height { get; }
        internal BlockerKind LastBlocker { get; private set; }
        internal string LastBlockerName { get; private set; } = string.Empty;
        internal float BottomGap { get; }
        /// <summary>
        /// Shared buffers that every probe reuses; a query that fills one is treated as an overflow
        /// rather than read.
        /// </summary>
        private readonly RaycastHit[] _hits = new RaycastHit[64];
        private readonly Collider[] _overlaps = new Collider[64];
        /// <summary>
        /// Segments whose colliders HasLineOfSight ignores and Classify reports as the player's own
        /// ladder.
        /// </summary>
        private readonly HashSet<LadderSegment> _run = new HashSet<LadderSegment>();

        /// <summary>
        /// Reads the player's capsule once and refuses one that is not upright, enabled, finite and of
        /// plausible size. Everything below is measured from the player's position.
        /// </summary>
        internal LadderClearance(Player player, CapsuleCollider capsule, Vector3 feet)
        {
            _player = player;
            _capsule = capsule;
            Vector3 scale = capsule.transform.lossyScale;
            // Direction 1 is the Y axis, so only an upright capsule is accepted.
            if (capsule.direction != 1 || !capsule.enabled || !LadderSegment.Finite(scale))
                throw new System.InvalidOperationException("The player's capsule is not a supported upright capsule.");
            // The radius takes the larger horizontal scale, so a 0.5 radius under a scale of (2,
            // 1, 1) gives 1.0.
            Radius = capsule.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            // The height is never below the diameter, which keeps the half segment from going
            // negative.
            float height = Mathf.Max(2f * Radius, capsule.height * Mathf.Abs(scale.y));
            Height = height;
            _halfSegment = Mathf.Max(0f, height * 0.5f - Radius);
            _centreOffset = capsule.transform.TransformPoint(capsule.center) - player.transform.position;
            if (!Finite(Radius) || !Finite(height) || !LadderSegment.Finite(_centreOffset)
                || Mathf.Abs(_centreOffset.x) > GroundClearance || Mathf.Abs(_centreOffset.z) > GroundClearance
                || Radius < GroundClearance || Radius > 1f || height > 4f)
                throw new System.InvalidOperationException("The player's capsule has unsupported dimensions.");
            // The probed capsule is lifted so its bottom clears the feet by at least the ground clearance.
            BottomGap = _centreOffset.y - height * 0.5f;
            // With a centre offset of 0.9 and a height of 1.8 the bottom gap is 0 and the lift is
            // 0.05; with a gap of 0.1 the lift is 0.
            _groundLift = Mathf.Max(0f, GroundClearance - BottomGap);
            _mask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small",
                "terrain", "blocker", "vehicle", "character", "character_net", "character_ghost");
            if (_mask == 0) throw new System.InvalidOperationException("Collision layers were unavailable.");
        }

        /// <summary>The ladder segments of the current run, which line-of-sight probes see through.</summary>
        internal void SetRun(IEnumerable<LadderSegment> segments)
        {
            // Replaces the previous run rather than adding to it; null segments are skipped.
            _run.Clear();
            foreach (LadderSegment segment in segments)
                if (segment != null) _run.Add(segment);
        }

        internal void ClearBlocker()
        {
            LastBlocker = BlockerKind.None;
            LastBlockerName = string.Empty;
        }

        /// <summary>
        /// Whether the capsule still has the shape that was read when this was built.
        /// </summary>
        internal bool IsUnchanged()
        {
            // Repeats the constructor's measurements so a capsule resized or swapped since then is
            // caught.
            if (_capsule == null || !_capsule.enabled || _capsule.direction != 1) return false;
            Vector3 scale = _capsule.transform.lossyScale;
            float radius = _capsule.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            float height = Mathf.Max(2f * radius, _capsule.height * Mathf.Abs(scale.y));
            Vector3 centre = _capsule.transform.TransformPoint(_capsule.center) - _player.transform.position;
            return LadderSegment.Finite(scale) && Finite(radius) && Finite(height)
                && LadderSegment.Finite(centre) && Vector3.Distance(centre, _centreOffset) < 0.001f
                && Mathf.Abs(radius - Radius) < 0.001f && Mathf.Abs(height * 0.5f - radius - _halfSegment) < 0.001f;
        }

        internal bool HasRoom(Vector3 feet)
        {
            if (!LadderSegment.Finite(feet)) return false;
            CapsuleAt(feet, out Vector3 low, out Vector3 high);
            // Probing at the radius less Skin, but never below Skin, keeps a surface the capsule
            // only touches from counting as an overlap.
            int found = Physics.OverlapCapsuleNonAlloc(low, high,
                Mathf.Max(Skin, Radius - Skin), _overlaps, _mask, QueryTriggerInteraction.Ignore);
            // More hits may exist beyond the buffer, so a full one counts as blocked.
            if (found >= _overlaps.Length) { Blocked(BlockerKind.Overflow, "query overflow"); return false; }
            for (int i = 0; i < found; i++)
            {
                // Solid skips triggers and the player's own colliders; the first other overlap is
                // classified and fails the check.
                if (Solid(_overlaps[i])) { Classify(_overlaps[i]); return false; }
            }
            return true;
        }

        internal bool CanMove(Vector3 from, Vector3 to)
        {
            // The destination must have room before the sweep is cast, so a blocked end fails
            // first and records its own blocker.
            if (!LadderSegment.Finite(from) || !LadderSegment.Finite(to) || !HasRoom(to)) return false;
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            // A move this small needs only the room already checked at the destination.
            if (distance < 0.0001f) return true;
            CapsuleAt(from, out Vector3 low, out Vector3 high);
            Vector3 direction = delta / distance;
            int found = Physics.CapsuleCastNonAlloc(low, high, Mathf.Max(Skin, Radius - Skin),
                direction, _hits, distance, _mask, QueryTriggerInteraction.Ignore);
            if (found >= _hits.Length) { Blocked(BlockerKind.Overflow, "query overflow"); return false; }
            for (int i = 0; i < found; i++)
            {
                RaycastHit hit = _hits[i];
                // A solid hit within Skin whose normal does not point against the motion belongs
                // to a surface the capsule is already touching and is leaving or sliding along, so
                // it is ignored.
                if (!Solid(hit.collider) || (hit.distance <= Skin && Vector3.Dot(hit.normal, direction) >= -0.01f)) continue;
                Classify(hit.collider);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Each point is swept from the previous one, starting at from; the first blocked leg
        /// fails, and an empty array passes.
        /// </summary>
        internal bool CanFollow(Vector3 from, Vector3[] points)
        {
            foreach (Vector3 step in points)
            {
                if (!CanMove(from, step)) return false;
                from = step;
            }
            return true;
        }

        internal bool HasLineOfSight(Vector3 from, Vector3 to)
        {
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            // A torn or non-finite probe must never be reported as visible.
            if (!LadderSegment.Finite(from) || !LadderSegment.Finite(to))
            {
                Blocked(BlockerKind.Overflow, "not finite");
                return false;
            }
            if (distance < 0.001f) return true;
            int found = Physics.RaycastNonAlloc(from, delta / distance, _hits, distance, _mask, QueryTriggerInteraction.Ignore);
            if (found >= _hits.Length) { Blocked(BlockerKind.Overflow, "query overflow"); return false; }
            for (int i = 0; i < found; i++)
            {
                Collider collider = _hits[i].collider;
                // Colliders of the current run are looked through, so the ladder being climbed
                // never hides its own path.
                if (!Solid(collider) || OwnRun(collider)) continue;
                Classify(collider);
                return false;
            }
            return true;
        }

        internal bool Supported(Vector3 feet)
        {
            // Casts from 0.15 above the feet to 0.2 below for any walkable surface.
            return TrySurface(feet, 0.15f, 0.2f, out _);
        }

        internal bool SupportedFootprint(Vector3 feet)
        {
            return SupportedFootprint(feet, out _);
        }

        /// <summary>
        /// Unlike <see cref="Supported"/>, demands ground near every edge of the capsule's radius too,
        /// each within a step of the ground under the centre.
        /// </summary>
        internal bool SupportedFootprint(Vector3 feet, out string why)
        {
            return SupportedFootprint(feet, 0.15f, out why);
        }

        /// <summary>
        /// The same footprint, demanded at the caller's own step tolerance.
        /// </summary>
        internal bool SupportedFootprint(Vector3 feet, float step, out string why)
        {
            why = "";
            if (!TrySurface(feet, 0.15f, 0.2f, out Vector3 centre)) { why = "no surface under the centre"; return false; }
            // The edges are sampled at 0.9 of the radius in the eight Footprint directions.
            float reach = Radius * 0.9f;
            foreach (Vector3 direction in Footprint)
            {
                if (!TrySurface(feet + direction * reach, 0.15f, 0.2f, out Vector3 edge)) { why = "no surface at an edge"; return false; }
                // With a centre floor at 1.0, an edge floor at 1.2 and a step of 0.15, the 0.2
                // difference fails the footprint.
                if (Mathf.Abs(edge.y - centre.y) > step) { why = "a step at an edge"; return false; }
            }
            return true;
        }

        /// <summary>
        /// Finds the walkable surface reaching down from above the desired feet height, so the answer
        /// may lie slightly above the feet.
        /// </summary>
        internal bool TryTopSurface(Vector3 desired, out Vector3 floor)
        {
            return TrySurface(desired, TopSurfaceAbove, 0.5f, out floor);
        }

        /// <summary>
        /// A walkable surface within 0.45 above or below the desired feet.
        /// </summary>
        internal bool TryNearbySurface(Vector3 desired, out Vector3 floor)
        {
            return TrySurface(desired, 0.45f, 0.45f, out floor);
        }

        /// <summary>
        /// A walkable surface within the caller's own reach above and below the desired feet.
        /// </summary>
        internal bool TryLandingSurface(Vector3 desired, float above, float below, out Vector3 floor)
        {
            return TrySurface(desired, above, below, out floor);
        }

        /// <summary>
        /// Whether something landable is at most <paramref name="maxDrop"/> below the feet.
        /// </summary>
        internal bool TryFloorBelow(Vector3 feet, float maxDrop, out float floorY)
        {
            floorY = float.NaN;
            if (!TrySurface(feet, 0.15f, maxDrop, out Vector3 floor)) return false;
            floorY = floor.y;
            return true;
        }

        private bool TrySurface(Vector3 desired, float above, float below, out Vector3 floor)
        {
            floor = default;
            if (!LadderSegment.Finite(desired)) return false;
            // The ray starts above the desired point and runs the sum of both reaches downward, so
            // floors on either side of the feet are found.
            int found = Physics.RaycastNonAlloc(desired + Vector3.up * above, Vector3.down, _hits,
                above + below, _mask, QueryTriggerInteraction.Ignore);
            // A full buffer gives no surface rather than a possibly incomplete one.
            if (found >= _hits.Length) return false;
            float best = float.MaxValue;
            bool any = false;
            for (int i = 0; i < found; i++)
            {
                RaycastHit hit = _hits[i];
                // Any solid hit on a lid or leaf that refuses landing rejects the whole probe,
                // even when other hits would serve as floors.
                if (TrapdoorLid.Any && Solid(hit.collider) && !TrapdoorLid.MayLandOn(hit.collider))
                {
                    floor = default;
                    return false;
                }
                if (CellarLeaves.Any && Solid(hit.collider) && !CellarLeaves.MayLandOn(hit.collider))
                {
                    floor = default;
                    return false;
                }
                // Surfaces whose normal has a y below 0.65 are too steep, and ladder segments and
                // characters never count as floors.
                if (!Solid(hit.collider) || hit.normal.y < 0.65f
                    || hit.collider.GetComponentInParent<LadderSegment>() != null
                    || hit.collider.GetComponentInParent<Character>() != null) continue;
                // The hit nearest the desired height wins from either side: for a desired y of 5.0
                // with hits at 5.3 and 4.8, 4.8 wins and the floor is 4.82.
                float drop = Mathf.Abs(hit.point.y - desired.y);
                if (drop < best)
                {
                    best = drop;
                    floor = new Vector3(desired.x, hit.point.y + Skin, desired.z);
                    any = true;
                }
            }
            return any;
        }

        private bool OwnRun(Collider collider)
        {
            LadderSegment segment = collider.GetComponentInParent<LadderSegment>();
            return segment != null && _run.Contains(segment);
        }

        private void Classify(Collider collider)
        {
            // The order matters: the player's own ladder is named before any character, building
            // piece, terrain or other collider.
            if (OwnRun(collider)) { Blocked(BlockerKind.OwnLadder, collider.name); return; }
            Character character = collider.GetComponentInParent<Character>();
            if (character != null) { Blocked(BlockerKind.Actor, character.m_name); return; }
            Piece piece = collider.GetComponentInParent<Piece>();
            if (piece != null) { Blocked(BlockerKind.Building, piece.m_name); return; }
            if (collider.GetComponent<Heightmap>() != null || collider.gameObject.layer == TerrainLayer)
            { Blocked(BlockerKind.Terrain, "terrain"); return; }
            Blocked(BlockerKind.Other, collider.name);
        }

        private void Blocked(BlockerKind kind, string name)
        {
            LastBlocker = kind;
            string text = name ?? string.Empty;
            // Names are cut to 48 characters.
            LastBlockerName = text.Length > 48 ? text.Substring(0, 48) : text;
        }

        private bool Solid(Collider collider)
        {
            // Anything in the player's own hierarchy is never solid, so the player's colliders
            // never block their own probes.
            return collider != null && !collider.isTrigger && !collider.transform.IsChildOf(_player.transform);
        }

        /// <summary>
        /// Whether the value is neither NaN nor infinite.
        /// </summary>
        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private void CapsuleAt(Vector3 feet, out Vector3 low, out Vector3 high)
        {
            // The capsule's centre sits at the feet plus the stored offset plus the lift, with its
            // sphere centres a half segment above and below.
            Vector3 centre = feet + _centreOffset + Vector3.up * _groundLift;
            low = centre - Vector3.up * _halfSegment;
            high = centre + Vector3.up * _halfSegment;
        }

        /// <summary>
        /// Four axis and four diagonal unit directions on the horizontal plane.
        /// </summary>
        private static readonly Vector3[] Footprint =
        {
            Vector3.forward, Vector3.back, Vector3.left, Vector3.right,
            new Vector3(0.7071f, 0f, 0.7071f), new Vector3(-0.7071f, 0f, 0.7071f),
            new Vector3(0.7071f, 0f, -0.7071f), new Vector3(-0.7071f, 0f, -0.7071f),
        };

        /// <summary>
        /// If the terrain layer is missing this is -1 and never matches a collider's layer, leaving
        /// only the Heightmap test to find terrain.
        /// </summary>
        private static readonly int TerrainLayer = LayerMask.NameToLayer("terrain");
    }
}
