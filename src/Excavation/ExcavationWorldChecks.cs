using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RenroNor.ConcernedLadders.Excavation
{
    using RenroNor.ConcernedLadders.Domain.Excavation;

    // The world queries a dig asks before it starts: whether a ward or a no-build location refuses the footprint, and what stands inside it.
    internal sealed class ExcavationWorldChecks
    {
        // How far the scan reaches above the top and below the bottom of the dug span, and how far it stays inside the footprint's edge, so a
        // structure that only grazes the very edge of the plan is not caught.
        internal const float ScanHeadroom = 0.3f;
        internal const float ScanFootroom = 0.1f;
        internal const float ScanInset = 0.05f;
        private const int ScanCapacity = 128;

        private readonly FieldInfo _locations;
        private int _mask;
        private readonly Collider[] _hits = new Collider[ScanCapacity];
        private readonly HashSet<GameObject> _seen = new HashSet<GameObject>();

        internal ExcavationWorldChecks()
        {
            // Resolved once by reflection and public or not, so each no-build check only reads the
            // field's value.
            var found = typeof(Location).GetField("s_allLocations", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            // A field that is not a list counts as absent, and Missing then names it.
            _locations = found != null && typeof(IList).IsAssignableFrom(found.FieldType) ? found : null;
            Missing = _locations == null ? "Location.s_allLocations" : null;
        }

        internal bool Available { get { return Missing == null; } }
        internal string Missing { get; }

        // The radius that covers the footprint, one voxel of margin on each side, so the ward check sees the whole plan rather than its centre.
        internal static float AccessCheckRadius(DigFootprint footprint)
        {
            // Width 3 and length 4 give half sizes 2.5 and 3. The radius is then sqrt(15.25),
            // about 3.9, which is the corner of the padded rectangle.
            float halfX = (footprint.Width + 2) * 0.5f;
            float halfZ = (footprint.Length + 2) * 0.5f;
            return (float)System.Math.Sqrt(halfX * halfX + halfZ * halfZ);
        }

        // Asks the wards over the footprint, letting a refusing ward flash.
        internal static bool WardAllows(DigFootprint footprint, float y)
        {
            return PrivateArea.CheckAccess(Centre(footprint, y), AccessCheckRadius(footprint), true, true);
        }

        // The same check without the flash, for asking rather than acting.
        internal static bool WardAllowsQuietly(DigFootprint footprint, float y)
        {
            return PrivateArea.CheckAccess(Centre(footprint, y), AccessCheckRadius(footprint), false, true);
        }

        // True when a no-build location reaches the circle the ward check uses, or when the location list cannot be read.
        internal bool InNoBuildArea(DigFootprint footprint, float y)
        {
            // An unreadable list reports a no-build area, so the dig is refused rather than
            // allowed.
            if (_locations == null || !(_locations.GetValue(null) is IList all)) return true;
            var centre = Centre(footprint, y);
            float radius = AccessCheckRadius(footprint);
            for (int i = 0; i < all.Count; i++)
                if (all[i] is Location location && location != null && location.m_noBuild && location.IsInside(centre, radius, true)) return true;
            return false;
        }

        // A box over the plan between `bottom` and `top`, sorted into pickables, other removable network objects and earth fills. Pieces are counted in
        // `pieces`; the return counts what blocks the dig - vehicles, loose physics bodies and objects without a valid network view - and `blocker` names the
        // first of them. `overflow` reports a scan that filled its buffer.
        internal int Survey(DigFootprint footprint, float bottom, float top, List<GameObject> toPick, List<GameObject> toRemove, List<GameObject> fills, out int pieces, out bool overflow, out string blocker)
        {
            toPick.Clear();
            toRemove.Clear();
            fills.Clear();
            _seen.Clear();

            int count = Overlap(footprint, bottom, top, out overflow);
            pieces = 0;
            blocker = null;
            int obstructions = 0;

            for (int i = 0; i < count; i++)
            {
                Collider hit = _hits[i];
                _hits[i] = null;
                if (hit == null) continue;

                var body = hit.attachedRigidbody;
                // Vehicles are found before any sorting, so a cart or ship is never taken as a
                // piece, item or fill.
                bool vehicle = hit.GetComponentInParent<Vagon>() != null || hit.GetComponentInParent<Ship>() != null;

                // Pieces are counted per collider hit, not per object.
                if (!vehicle && hit.GetComponentInParent<WearNTear>() != null) { pieces++; continue; }

                // Loose items are left where they lie.
                if (!vehicle && hit.GetComponentInParent<ItemDrop>() != null) continue;

                var view = hit.GetComponentInParent<ZNetView>();
                if (!vehicle && view != null && view.IsValid() && EarthFillPlacement.IsFill(view.gameObject))
                {
                    if (_seen.Add(view.gameObject)) fills.Add(view.gameObject);
                    continue;
                }

                // Fills were sorted earlier, so a fill with a moving body stays a fill rather than
                // a blocker.
                var looseBody = body != null && !body.isKinematic;
                if (vehicle || looseBody || view == null || !view.IsValid()) { obstructions++; blocker = blocker ?? NameOf(hit); continue; }

                // An object with several colliders is queued once, while blockers above are
                // counted per collider.
                if (!_seen.Add(view.gameObject)) continue;
                if (view.GetComponent<Pickable>() != null) toPick.Add(view.gameObject); else toRemove.Add(view.gameObject);
            }
            return obstructions;
        }

        private int Overlap(DigFootprint footprint, float bottom, float top, out bool overflow)
        {
            if (_mask == 0)
                // Built once, on the first scan: the layers a dig has to look at.
                _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "vehicle", "item");

            // With width 3 the half width is (3 + 2) * 0.5 - 0.05 = 2.45, just inside the padded
            // footprint.
            float lower = bottom - ScanFootroom, upper = top + ScanHeadroom;
            float halfX = (footprint.Width + 2) * 0.5f - ScanInset;
            float halfZ = (footprint.Length + 2) * 0.5f - ScanInset;
            var centre = Centre(footprint, (lower + upper) * 0.5f);
            var half = new Vector3(halfX, (upper - lower) * 0.5f, halfZ);
            // Trigger colliders are ignored, and at most 128 colliders come back.
            int found = Physics.OverlapBoxNonAlloc(centre, half, _hits, Quaternion.identity, _mask, QueryTriggerInteraction.Ignore);
            // A full buffer may have left colliders out.
            overflow = found >= _hits.Length;
            return found;
        }

        private static string NameOf(Collider hit)
        {
            var root = hit.transform.root;
            string name = (root != null ? root : hit.transform).name;
            // Cuts the name at its first parenthesis, as before a "(Clone)" suffix. A name that
            // starts with one is kept whole.
            int paren = name.IndexOf('(');
            return paren > 0 ? name.Substring(0, paren).Trim() : name;
        }

        // The footprint's midpoint in world metres, at height `y`.
        private static Vector3 Centre(DigFootprint footprint, float y)
        {
            return new Vector3((footprint.MinX + footprint.MaxX) * 0.5f, y, (footprint.MinZ + footprint.MaxZ) * 0.5f);
        }
    }
}
