/*
 * Builds two TerrainOp templates, with raise deltas of -Step and +Step, under an inactive
 * container that survives scene loads. It adds them to ObjectDB's terrain-op list and hash table
 * each time items are registered. Install only subscribes Register to ItemManager's callback.
 * Register builds the templates on its first successful call and then adds each one, refusing an
 * op whose name hash already points to a different op. For chooses the template by dig kind, and
 * OperationY gives the matching center height. Dispose unsubscribes, removes only the entries that
 * are these exact objects, and destroys the container.
 */
using System;
using Jotunn.Managers;
using RenroNor.ConcernedLadders.Domain.Excavation;
using RenroNor.Diagnostics;
using UnityEngine;

namespace RenroNor.ConcernedLadders.Excavation
{
    // A pair of terrain operations, one lowering and one raising by Step. Both are square,
    // unpowered and have a zero radius, so each touches a single vertex.
    internal sealed class ExcavationTerrainOps : IDisposable
    {
        internal const string LowerPrefabName = "tcc_excavate_vertex_lower";
        internal const string RaisePrefabName = "tcc_excavate_vertex_raise";
        /// <summary>
        /// Used both as the size of each op's raise delta and as the center offset in OperationY.
        /// </summary>
        internal const float Step = 8f;

        private readonly Action<string> _log;
        private GameObject _container;
        private TerrainOp _lower;
        private TerrainOp _raise;
        private bool _subscribed;
        /// <summary>
        /// Once Register has thrown, every later callback returns at once; nothing resets this
        /// flag.
        /// </summary>
        private bool _failed;

        internal ExcavationTerrainOps(Action<string> log)
        {
            _log = log;
        }

        // Registration waits for the items-registered callback, when ObjectDB is ready.
        internal void Install()
        {
            if (_subscribed)
            {
                return;
            }
            // Register runs on each items-registered callback; repeated runs reuse the built
            // templates, and Add treats an op that is already present as success.
            ItemManager.OnItemsRegistered += Register;
            _subscribed = true;
        }

        internal TerrainOp For(DigFlightKind kind)
        {
            // Any kind other than Dig gets the raising op.
            return kind == DigFlightKind.Dig ? _lower : _raise;
        }

        // The operation's center for a target height.
        internal static float OperationY(DigFlightKind kind, float target)
        {
            // For a target of 10, a dig is centered at 18 and any other kind at 2.
            return kind == DigFlightKind.Dig ? target + Step : target - Step;
        }

        internal bool IsRegistered()
        {
            // Both ops must be found in the current ObjectDB as these exact objects; a hash entry
            // that points to a different op counts as not registered.
            return Registered(_lower) && Registered(_raise);
        }

        private static bool Registered(TerrainOp op)
        {
            ObjectDB db = ObjectDB.instance;
            if (op == null || db == null)
            {
                return false;
            }
            TerrainOp found;
            return db.m_terrainOpsByHash.TryGetValue(db.GetPrefabHash(op.gameObject), out found) && ReferenceEquals(found, op);
        }

        private void Register()
        {
            if (_failed)
            {
                return;
            }
            try
            {
                ObjectDB db = ObjectDB.instance;
                if (db == null)
                {
                    _log("Excavation terrain operations not registered: no ObjectDB in this scene.");
                    return;
                }
                // Templates are built only once while the container exists; later callbacks add
                // the same objects again.
                if (_container == null)
                {
                    Build();
                }
                // Both adds always run, so the log reports each op separately even when the first
                // is refused.
                bool lower = Add(db, _lower);
                bool raise = Add(db, _raise);
                _log("Excavation terrain operations " + (lower && raise ? "registered" : "NOT fully registered") +
                     " (" + LowerPrefabName + " " + (lower ? "ok" : "refused") + ", " + RaisePrefabName + " " + (raise ? "ok" : "refused") + ").");
            }
            catch (Exception failure)
            {
                _failed = true;
                _log("Excavation terrain operations unavailable: " + SafeFailure.Brief(failure) + ".");
            }
        }

        private void Build()
        {
            GameObject container = new GameObject("tcc_excavation_ops");
            // The container stays inactive, so the templates themselves never run.
            container.SetActive(false);
            // Keeps the templates across scene loads; only Dispose destroys them.
            UnityEngine.Object.DontDestroyOnLoad(container);
            _lower = Make(container.transform, LowerPrefabName, -Step);
            _raise = Make(container.transform, RaisePrefabName, Step);
            _container = container;
            // The result only chooses the log wording and changes no behavior.
            bool gameCheck = _lower.gameObject.GetComponentInChildren<TerrainOp>() != null;
            _log("Excavation terrain operations built; the game's own terrain-tool re-check " + (gameCheck ? "applies" : "is skipped (the mod's stricter ward and no-build checks still run)") + ".");
        }

        private static TerrainOp Make(Transform parent, string name, float delta)
        {
            GameObject gameObject = new GameObject(name);
            gameObject.transform.SetParent(parent, false);
            TerrainOp op = gameObject.AddComponent<TerrainOp>();
            // Square shape, zero radius and power, no levelling, smoothing, paint or rotation; the
            // delta is the only difference between the two ops.
            TerrainOp.Settings s = op.m_settings;
            s.m_raise = true;
            s.m_square = true;
            s.m_raiseRadius = 0f;
            s.m_raiseDelta = delta;
            s.m_raisePower = 0f;
            s.m_level = false;
            s.m_smooth = false;
            s.m_paintCleared = false;
            s.m_rotation = false;
            s.m_levelOffset = 0f;
            op.m_spawnOnPlaced = null;
            // Enforces the single-vertex rule; the throw reaches Register's catch, which sets
            // _failed and stops any later registration.
            if (op.GetRadius() != 0f)
            {
                throw new InvalidOperationException("Terrain operation radius is not zero.");
            }
            return op;
        }

        private bool Add(ObjectDB db, TerrainOp op)
        {
            int hash = db.GetPrefabHash(op.gameObject);
            TerrainOp existing;
            // A slot that holds null is overwritten as if it were free; a slot holding this same
            // op is success without writing.
            if (db.m_terrainOpsByHash.TryGetValue(hash, out existing) && existing != null)
            {
                if (ReferenceEquals(existing, op))
                {
                    return true;
                }
                _log("Excavation terrain operation " + op.gameObject.name + " not registered: its name hash is already used by " + existing.gameObject.name + ".");
                return false;
            }
            // The Contains check keeps repeated registrations from adding duplicates to the list.
            if (!db.m_terrainOps.Contains(op))
            {
                db.m_terrainOps.Add(op);
            }
            db.m_terrainOpsByHash[hash] = op;
            return true;
        }

        // Only our own entry leaves: a replaced one was already refused, never added.
        private static void Remove(ObjectDB db, TerrainOp op)
        {
            if (op == null)
            {
                return;
            }
            int hash = db.GetPrefabHash(op.gameObject);
            TerrainOp existing;
            if (db.m_terrainOpsByHash.TryGetValue(hash, out existing) && ReferenceEquals(existing, op))
            {
                db.m_terrainOpsByHash.Remove(hash);
            }
            // Removed from the list whether or not the hash entry was still this op.
            db.m_terrainOps.Remove(op);
        }

        /// <summary>
        /// Each step is guarded on its own, so a failed unsubscribe or removal still leads to the
        /// container being destroyed and the fields cleared.
        /// </summary>
        public void Dispose()
        {
            if (_subscribed)
            {
                try
                {
                    ItemManager.OnItemsRegistered -= Register;
                }
                catch
                {
                }
                _subscribed = false;
            }
            try
            {
                ObjectDB db = ObjectDB.instance;
                if (db != null)
                {
                    Remove(db, _lower);
                    Remove(db, _raise);
                }
            }
            catch
            {
            }
            if (_container != null)
            {
                try
                {
                    UnityEngine.Object.Destroy(_container);
                }
                catch
                {
                }
                _container = null;
            }
            _lower = null;
            _raise = null;
        }
    }
}
