using System;
using System.Collections.Generic;
using RenroNor.ConcernedLadders.Domain;
using UnityEngine;

namespace RenroNor.ConcernedLadders.Runtime
{
    /// <summary>
    /// Collision checks for the player's capsule during a ladder run, against the
    /// level's solid layers.
    ///
    /// The capsule's offset from the feet and its size under the current scale
    /// are read once when the instance is built and then treated as constants;
    /// <see cref="IsUnchanged"/> tells whether they still hold.
    /// </summary>
    internal sealed class LadderClearance
    {
        /// <summary>
        /// The margin the capsule is shrunk by for overlaps and sweeps, and the
        /// distance within which a touching contact that does not oppose the
        /// movement is ignored.
        /// </summary>
        private const float Skin = 0.02f;

        /// <summary>
        /// Eight unit directions on the ground plane, the four axes and the four diagonals, sampled
        /// by the footprint check at 0.9 of the radius.
        /// </summary>
        private static readonly Vector3[] Footprint =
        {
            Vector3.forward, Vector3.back, Vector3.left, Vector3.right,
            new Vector3(0.7071f, 0f, 0.7071f), new Vector3(-0.7071f, 0f, 0.7071f),
            new Vector3(0.7071f, 0f, -0.7071f), new Vector3(-0.7071f, 0f, -0.7071f),
        };

        private readonly Player _player;
        private readonly CapsuleCollider _capsule;
        private readonly int _mask;
        private readonly Vector3 _centreOffset;
        private readonly float _halfSegment;

        /// <summary>
        /// Shared result buffers for the non-allocating queries; a count that fills a buffer is
        /// treated as a refusal, because hits past the end would be lost.
        /// </summary>
        private readonly RaycastHit[] _hits = new RaycastHit[64];
        private readonly Collider[] _overlaps = new Collider[64];
        /// <summary>
        /// The ladders of the current run, used to tell the run's own segments from any other
        /// blocker.
        /// </summary>
        private readonly HashSet<LadderSegment> _run = new HashSet<LadderSegment>();
        private static readonly int TerrainLayer = LayerMask.NameToLayer("terrain");

        // How far the capsule is raised so that its lowest point sits at least
        // GroundClearance above the feet, keeping the checks off the surface the
        // feet stand on.
        private readonly float _groundLift;
        private const float GroundClearance = 0.05f;

        internal float Radius { get; }
        internal float Height { get; }

        /// <summary>
        /// What the most recent refusal hit, by kind, for the diagnostics.
        /// </summary>
        internal BlockerKind LastBlocker { get; private set; }
        internal string LastBlockerName { get; private set; } = string.Empty;

        /// <summary>
        /// How far the capsule's lowest point sits above the feet, read once at
        /// construction.
        /// </summary>
        internal float BottomGap { get; }

        /// <summary>
        /// The feet argument is not read; the capsule's offset is measured from the player's
        /// transform position instead.
        /// </summary>
        internal LadderClearance(Player player, CapsuleCollider capsule, Vector3 feet)
        {
            _player = player;
            _capsule = capsule;

            Vector3 scale = capsule.transform.lossyScale;
            // Only a capsule along the Y axis (direction 1) is supported, since every check
            // assumes a vertical segment.
            if (capsule.direction != 1
                || !capsule.enabled
                || !LadderSegment.Finite(scale))
            {
                throw new InvalidOperationException("The player's capsule is not a supported upright capsule.");
            }

            // Under non-uniform scale the radius follows the larger horizontal axis and the height
            // the vertical one, with the height kept at least a full diameter. Example: radius 0.4
            // and height 1.8 at scale (1, 1.1, 1.2) give radius 0.48 and height 1.98.
            Radius = capsule.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            float height = Mathf.Max(2f * Radius, capsule.height * Mathf.Abs(scale.y));
            Height = height;
            // Half the length of the capsule's inner segment between its two sphere centres; zero
            // when the capsule is a sphere.
            _halfSegment = Mathf.Max(0f, height * 0.5f - Radius);
            _centreOffset = capsule.transform.TransformPoint(capsule.center) - player.transform.position;

            // Refuse to build unless every dimension and the placement are sane.
            if (!Finite(Radius) || !Finite(height) || !LadderSegment.Finite(_centreOffset)
                || Mathf.Abs(_centreOffset.x) > 0.05f || Mathf.Abs(_centreOffset.z) > 0.05f
                || Radius < GroundClearance || Radius > 1f || height > 4f)
            {
                throw new InvalidOperationException("The player's capsule has unsupported dimensions.");
            }

            // Negative when the capsule reaches below the feet. Example: offset 0.9 and height 1.8
            // give a gap of 0, so the lift becomes 0.05.
            BottomGap = _centreOffset.y - height * 0.5f;
            _groundLift = Mathf.Max(0f, GroundClearance - BottomGap);

            _mask = LayerMask.GetMask(
                "piece", "Default", "static_solid", "Default_small", "terrain", "blocker",
                "vehicle", "character", "character_net", "character_ghost");
            // A mask of zero means none of the named layers exist, and every query would then hit
            // nothing and pass.
            if (_mask == 0) throw new InvalidOperationException("Collision layers were unavailable.");
        }

        /// <summary>Registers the run's own ladders.</summary>
        internal void SetRun(IEnumerable<LadderSegment> segments)
        {
            _run.Clear();
            foreach (LadderSegment segment in segments)
            {
                // Null entries are skipped, so an empty or all-null run leaves no ladder of this
                // run exempt.
                if (segment != null) _run.Add(segment);
            }
        }

        /// <summary>Forgets the most recent refusal.</summary>
        internal void ClearBlocker()
        {
            LastBlocker = BlockerKind.None;
            LastBlockerName = string.Empty;
        }

        /// <summary>
        /// Whether the capsule this was built around is still the same body: the
        /// same instance, enabled, upright, with the same placement and
        /// dimensions everything here was measured against.
        /// </summary>
        internal bool IsUnchanged()
        {
            if (_capsule == null
                || !_capsule.enabled
                || _capsule.direction != 1)
            {
                return false;
            }

            Vector3 scale = _capsule.transform.lossyScale;
            float radius = _capsule.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            float height = Mathf.Max(2f * radius, _capsule.height * Mathf.Abs(scale.y));
            Vector3 offset = _capsule.transform.TransformPoint(_capsule.center) - _player.transform.position;
            // Compared against the values measured at construction with a tolerance of 0.001, so
            // float noise in the transform is not reported as a change.
            return LadderSegment.Finite(scale)
                   && Finite(radius) && Finite(height) && LadderSegment.Finite(offset)
                   && Vector3.Distance(offset, _centreOffset) < 0.001f
                   && Mathf.Abs(radius - Radius) < 0.001f
                   && Mathf.Abs(height * 0.5f - radius - _halfSegment) < 0.001f;
        }

        /// <summary>Whether the capsule fits at the feet's position, walls and solids only.</summary>
        internal bool HasRoom(Vector3 feet)
        {
            if (!LadderSegment.Finite(feet)) return false;
            CapsuleAt(feet, out Vector3 low, out Vector3 high);
            // The capsule is shrunk by Skin, but never below Skin itself, so a surface it only
            // touches does not count as an overlap.
            int count = Physics.OverlapCapsuleNonAlloc(low, high, Mathf.Max(Skin, Radius - Skin), _overlaps, _mask,
                QueryTriggerInteraction.Ignore);
            // A full buffer may have cut off further colliders, so the result cannot be trusted.
            if (count >= _overlaps.Length)
            {
                Blocked(BlockerKind.Overflow, "query overflow");
                return false;
            }

            for (int i = 0; i < count; i++)
            {
                // The first solid overlap refuses and is recorded for the diagnostics; the overlap
                // test makes no exception for this run's own ladders.
                if (Solid(_overlaps[i]))
                {
                    Classify(_overlaps[i]);
                    return false;
                }
            }
            return true;
        }

        /// <summary>Moving the capsule from one place to another, swept through the level geometry.</summary>
        internal bool CanMove(Vector3 from, Vector3 to)
        {
            // The destination must have room first, because a sweep does not report colliders the
            // capsule already overlaps at its start.
            if (!LadderSegment.Finite(from) || !LadderSegment.Finite(to) || !HasRoom(to)) return false;

            Vector3 delta = to - from;
            float distance = delta.magnitude;
            // A move this short counts as standing still and passes on the room check alone.
            if (distance < 0.0001f) return true;

            CapsuleAt(from, out Vector3 low, out Vector3 high);
            Vector3 direction = delta / distance;
            int count = Physics.CapsuleCastNonAlloc(low, high, Mathf.Max(Skin, Radius - Skin), direction, _hits, distance,
                _mask, QueryTriggerInteraction.Ignore);
            if (count >= _hits.Length)
            {
                Blocked(BlockerKind.Overflow, "query overflow");
                return false;
            }
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = _hits[i];
                if (!Solid(hit.collider)) continue;
                // A contact within Skin whose normal does not face against the movement is one the
                // capsule is sliding along or leaving, so it does not block.
                if (hit.distance <= Skin && Vector3.Dot(hit.normal, direction) >= -0.01f) continue;
                Classify(hit.collider);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sweeps a chain of waypoints as one move: each leg from the one before,
        /// starting at <paramref name="from"/>, stopping at the first that fails.
        /// </summary>
        internal bool CanFollow(Vector3 from, Vector3[] points)
        {
            // Each leg starts where the one before it ended, so the chain is checked as a single
            // path rather than every point from the same start.
            foreach (Vector3 point in points)
            {
                if (!CanMove(from, point)) return false;
                from = point;
            }
            return true;
        }

        /// <summary>
        /// Whether the straight line between the two points is free of everything
        /// solid, apart from this run's own ladders.
        /// </summary>
        internal bool HasLineOfSight(Vector3 from, Vector3 to)
        {
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            if (!LadderSegment.Finite(from) || !LadderSegment.Finite(to))
            {
                Blocked(BlockerKind.Overflow, "not finite");
                return false;
            }
            // Coincident points have no direction to cast along and are treated as clear.
            if (distance < 0.001f) return true;

            int count = Physics.RaycastNonAlloc(from, delta / distance, _hits, distance, _mask,
                QueryTriggerInteraction.Ignore);
            if (count >= _hits.Length)
            {
                Blocked(BlockerKind.Overflow, "query overflow");
                return false;
            }

            for (int i = 0; i < count; i++)
            {
                Collider collider = _hits[i].collider;
                if (!Solid(collider)) continue;
                // This run's own ladders never block the line.
                if (OwnRun(collider)) continue;
                Classify(collider);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Whether the body has walkable ground within a short distance below it.
        /// </summary>
        internal bool Supported(Vector3 feet)
        {
            return TrySurface(feet, 0.15f, 0.2f, out _);
        }

        /// <summary>
        /// Whether walkable ground lies under the body's centre and under a ring
        /// of points around it, each within <c>step</c> of the height found under
        /// the centre.
        /// </summary>
        internal bool SupportedFootprint(Vector3 feet)
        {
            return SupportedFootprint(feet, out _);
        }

        internal bool SupportedFootprint(Vector3 feet, out string why)
        {
            return SupportedFootprint(feet, 0.15f, out why);
        }

        internal bool SupportedFootprint(Vector3 feet, float step, out string why)
        {
            why = "";
            // The ring is measured against the height found under the centre, so without a centre
            // surface there is nothing to compare the edges to.
            if (!TrySurface(feet, 0.15f, 0.2f, out Vector3 centre))
            {
                why = "no surface under the centre";
                return false;
            }
            // Sampling at 0.9 of the radius keeps the edge points just inside the body's outline.
            float ring = Radius * 0.9f;
            foreach (Vector3 direction in Footprint)
            {
                if (!TrySurface(feet + direction * ring, 0.15f, 0.2f, out Vector3 edge))
                {
                    why = "no surface at an edge";
                    return false;
                }
                // Any edge more than step above or below the centre surface counts as an uneven
                // footing. Example: with step 0.15, a centre at 10.0 and an edge at 10.2 refuse.
                if (Mathf.Abs(edge.y - centre.y) > step)
                {
                    why = "a step at an edge";
                    return false;
                }
            }
            return true;
        }

        /// <summary>Whether something solid lies beneath the feet, and where its top is.</summary>
        internal bool TryTopSurface(Vector3 desired, out Vector3 floor)
        {
            return TrySurface(desired, 0.75f, 0.5f, out floor);
        }

        /// <summary>
        /// Whether walkable ground exists within a short distance above or below
        /// the given point.
        /// </summary>
        internal bool TryNearbySurface(Vector3 desired, out Vector3 floor)
        {
            return TrySurface(desired, 0.45f, 0.45f, out floor);
        }

        /// <summary>
        /// Whether walkable ground exists within the given distances above and
        /// below a point.
        /// </summary>
        internal bool TryLandingSurface(Vector3 desired, float above, float below, out Vector3 floor)
        {
            return TrySurface(desired, above, below, out floor);
        }

        /// <summary>
        /// Whether walkable ground exists below a point, within a maximum drop,
        /// and the height of its top.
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
            // The ray starts above the point, so a surface slightly above the feet can be found as
            // well as one below.
            int count = Physics.RaycastNonAlloc(desired + Vector3.up * above, Vector3.down, _hits, above + below,
                _mask, QueryTriggerInteraction.Ignore);
            // When the buffer fills, the closest surface might be among the lost hits, so none is
            // reported.
            if (count >= _hits.Length) return false;
            float best = float.MaxValue;
            bool found = false;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = _hits[i];
                Collider collider = hit.collider;
                // A normal with a Y component under 0.65 is too steep to stand on, roughly 49
                // degrees from flat.
                if (!Solid(collider) || hit.normal.y < 0.65f) continue;
                // Ladders and characters are never ground.
                if (collider.GetComponentInParent<LadderSegment>() != null) continue;
                if (collider.GetComponentInParent<Character>() != null) continue;
                // The hit whose height is nearest to the requested point wins, not the first hit
                // or the highest one.
                float delta = Mathf.Abs(hit.point.y - desired.y);
                if (delta >= best) continue;
                best = delta;
                // The floor keeps the requested X and Z and is raised by Skin, so a capsule placed
                // on it does not start inside the surface.
                floor = new Vector3(desired.x, hit.point.y + Skin, desired.z);
                found = true;
            }
            return found;
        }

        /// <summary>Whether the collider belongs to one of this run's own ladders.</summary>
        private bool OwnRun(Collider collider)
        {
            LadderSegment segment = collider.GetComponentInParent<LadderSegment>();
            return segment != null && _run.Contains(segment);
        }

        /// <summary>
        /// Checked in order of precedence: this run's ladders, then characters, then building
        /// pieces, then terrain, and anything else by its collider name.
        /// </summary>
        private void Classify(Collider collider)
        {
            if (OwnRun(collider))
            {
                Blocked(BlockerKind.OwnLadder, collider.name);
                return;
            }
            Character character = collider.GetComponentInParent<Character>();
            if (character != null)
            {
                Blocked(BlockerKind.Actor, character.m_name);
                return;
            }
            Piece piece = collider.GetComponentInParent<Piece>();
            if (piece != null)
            {
                Blocked(BlockerKind.Building, piece.m_name);
                return;
            }
            // Heightmap is its own component, not a Piece, so terrain is
            // recognised by it or by its layer.
            if (collider.GetComponent<Heightmap>() != null || collider.gameObject.layer == TerrainLayer)
            {
                Blocked(BlockerKind.Terrain, "terrain");
                return;
            }
            Blocked(BlockerKind.Other, collider.name);
        }

        private void Blocked(BlockerKind kind, string name)
        {
            LastBlocker = kind;
            string cleaned = name ?? string.Empty;
            // Names are cut to 48 characters for the diagnostics; a null name becomes empty.
            LastBlockerName = cleaned.Length > 48 ? cleaned.Substring(0, 48) : cleaned;
        }

        private bool Solid(Collider collider)
        {
            if (collider == null) return false;
            if (collider.isTrigger) return false;
            // The player's own colliders are never counted, or the capsule would always overlap
            // itself.
            if (collider.transform.IsChildOf(_player.transform)) return false;
            return true;
        }

        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        private void CapsuleAt(Vector3 feet, out Vector3 low, out Vector3 high)
        {
            // The capsule is raised by the ground lift so its lowest point stays at least
            // GroundClearance above the feet.
            Vector3 centre = feet + _centreOffset + Vector3.up * _groundLift;
            low = centre - Vector3.up * _halfSegment;
            high = centre + Vector3.up * _halfSegment;
        }
    }
}
