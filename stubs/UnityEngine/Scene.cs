// Stands in for the engine's native side of the object model: the registry of live objects, the
// lifecycle messages (Awake, OnEnable, Start, OnDisable, OnDestroy...) found by name on scripts,
// destruction, and Instantiate's hierarchy clone with Unity's field-copy rules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Engine-side bookkeeping; StandIn.Frames walks these lists each step.</summary>
    internal static class Scene
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Collider> Colliders = new List<Collider>();
        internal static readonly List<Rigidbody> Bodies = new List<Rigidbody>();
        internal static readonly List<Animator> Animators = new List<Animator>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        /// <summary>Exceptions thrown by message methods; Unity logs them and carries on.</summary>
        internal static readonly List<Exception> Errors = new List<Exception>();

        static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Attach(GameObject go, Component c, bool lifecycle)
        {
            c._gameObject = go;
            go._components.Add(c);
            switch (c)
            {
                case MonoBehaviour mb: Behaviours.Add(mb); break;
                case Collider col: Colliders.Add(col); break;
                case Rigidbody rb: Bodies.Add(rb); break;
                case Animator an: Animators.Add(an); break;
            }
            if (lifecycle && c is MonoBehaviour m) Refresh(m);
        }

        static void Unregister(Component c)
        {
            switch (c)
            {
                case MonoBehaviour mb: Behaviours.Remove(mb); break;
                case Collider col: Colliders.Remove(col); break;
                case Rigidbody rb: Bodies.Remove(rb); break;
                case Animator an: Animators.Remove(an); break;
            }
        }

        /// <summary>The most derived method of that name (any visibility) taking the given parameters.</summary>
        internal static MethodInfo FindMessage(Type type, string name, Type[] parameters)
        {
            if (_messages.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, parameters, null);
                if (found != null) break;
            }
            return _messages[(type, name)] = found;
        }

        /// <summary>Calls a message if the script has it; exceptions are logged and kept, not rethrown.</summary>
        internal static void Send(MonoBehaviour mb, string name) => Send(mb, name, Type.EmptyTypes, null);
        internal static void Send(MonoBehaviour mb, string name, Type[] parameters, object[] args)
        {
            MethodInfo m = FindMessage(mb.GetType(), name, parameters);
            if (m == null) return;
            try { m.Invoke(mb, args); }
            catch (TargetInvocationException e)
            {
                Errors.Add(e.InnerException);
                System.Console.Error.WriteLine($"[engine] {mb.GetType().Name}.{name}: {e.InnerException}");
            }
        }

        /// <summary>Brings one script in line with its object's state: Awake once active, then OnEnable/OnDisable.</summary>
        internal static void Refresh(MonoBehaviour mb)
        {
            if (mb._destroyed || mb._gameObject == null) return;
            if (!mb._awoken && mb._gameObject.activeInHierarchy)
            {
                mb._awoken = true;
                Send(mb, "Awake");
                if (mb._destroyed) return;
            }
            bool want = mb._awoken && mb._enabled && mb._gameObject.activeInHierarchy;
            if (want && !mb._live) { mb._live = true; Send(mb, "OnEnable"); }
            else if (!want && mb._live) { mb._live = false; Send(mb, "OnDisable"); }
        }

        /// <summary>Refreshes every script in the subtree (after SetActive, SetParent or Instantiate).</summary>
        internal static void Sync(GameObject go)
        {
            if (go._destroyed) return;
            foreach (Component c in go._components.ToArray()) if (c is MonoBehaviour mb) Refresh(mb);
            foreach (Transform child in go.transform._children.ToArray()) Sync(child.gameObject);
        }

        internal static void FlushDestroy()
        {
            while (PendingDestroy.Count > 0)
            {
                Object o = PendingDestroy[0];
                PendingDestroy.RemoveAt(0);
                DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj._destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    DisableTree(go);
                    DestroyTree(go);
                    go.transform._parent?._children.Remove(go.transform);
                    go.transform._parent = null;
                    break;
                case Transform:
                    System.Console.Error.WriteLine("[engine] Destroying the Transform component is not allowed.");
                    break;
                case Component c:
                    if (c is MonoBehaviour mb) EndScript(mb);
                    c._gameObject?._components.Remove(c);
                    Unregister(c);
                    c._destroyed = true;
                    break;
                default:
                    obj._destroyed = true;
                    break;
            }
        }

        static void DisableTree(GameObject go)
        {
            foreach (Component c in go._components.ToArray())
                if (c is MonoBehaviour mb && mb._live && !mb._destroyed) { mb._live = false; Send(mb, "OnDisable"); }
            foreach (Transform child in go.transform._children.ToArray()) DisableTree(child.gameObject);
        }

        static void DestroyTree(GameObject go)
        {
            if (go._destroyed) return;
            foreach (Transform child in go.transform._children.ToArray()) DestroyTree(child.gameObject);
            foreach (Component c in go._components.ToArray())
            {
                if (c is MonoBehaviour mb) EndScript(mb);
                Unregister(c);
                c._destroyed = true;
            }
            go._destroyed = true;
            Objects.Remove(go);
        }

        static void EndScript(MonoBehaviour mb)
        {
            if (mb._destroyed) return;
            if (mb._live) { mb._live = false; Send(mb, "OnDisable"); }
            if (mb._awoken) Send(mb, "OnDestroy");
        }

        /// <summary>Destroys everything and clears the clock-independent registries (Frames.Reset).</summary>
        internal static void Clear()
        {
            foreach (GameObject go in Objects.ToArray())
                if (!go._destroyed && go.transform._parent is null) DestroyNow(go);
            Objects.Clear(); Behaviours.Clear(); Colliders.Clear(); Bodies.Clear(); Animators.Clear();
            PendingDestroy.Clear(); Errors.Clear();
        }

        // ---------------- Instantiate ----------------

        /// <summary>
        /// Clones a GameObject hierarchy (or a component's object, or an asset). Engine components copy all
        /// their state; scripts copy what Unity serializes (public or [SerializeField] fields, arrays, lists and
        /// plain data classes, deep), references into the original hierarchy are redirected into the clone,
        /// then Awake/OnEnable run on the clone's active scripts.
        /// </summary>
        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (original is null || original._destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcRoot = original is GameObject g ? g : original is Component c ? c.gameObject : null;
            if (srcRoot is null) return original.CloneAsset();

            var map = new Dictionary<Object, Object>();
            GameObject root = CloneStructure(srcRoot, map);
            root.name = srcRoot.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map.ToArray())
                if (pair.Key is Component sc && !(sc is Transform)) CopyFields(sc, (Component)pair.Value, map);

            Transform rt = root.transform;
            if (parent != null)
            {
                Transform st = srcRoot.transform;
                rt.SetParentRaw(parent);
                if (worldPositionStays) { rt.position = st.position; rt.rotation = st.rotation; }
            }
            if (position.HasValue) rt.position = position.Value;
            if (rotation.HasValue) rt.rotation = rotation.Value;
            Sync(root);
            return map[original];
        }

        static GameObject CloneStructure(GameObject src, Dictionary<Object, Object> map)
        {
            Transform st = src.transform;
            var go = new GameObject(src.name, st.GetType() == typeof(Transform) ? Type.EmptyTypes : new[] { st.GetType() });
            go.layer = src.layer;
            go.tag = src.tag;
            go.hideFlags = src.hideFlags;
            if (!src.activeSelf) go.SetActive(false);
            map[src] = go;
            map[st] = go.transform;
            CopyFields(st, go.transform, map);
            foreach (Component c in src._components)
            {
                if (c is Transform || c._destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                Attach(go, copy, false);
                map[c] = copy;
            }
            foreach (Transform child in st._children)
            {
                GameObject cc = CloneStructure(child.gameObject, map);
                cc.transform.SetParentRaw(go.transform);
            }
            return go;
        }

        static readonly Dictionary<Type, FieldInfo[]> _fieldCache = new Dictionary<Type, FieldInfo[]>();

        /// <summary>Fields Instantiate copies for a type: all fields of engine types, serializable ones of scripts.</summary>
        static FieldInfo[] CopiedFields(Type type)
        {
            if (_fieldCache.TryGetValue(type, out FieldInfo[] cached)) return cached;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                bool engine = IsEngine(t);
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (t == typeof(MonoBehaviour) || f.IsDefined(typeof(NonSerializedAttribute))) continue;
                    if (engine || Serialized(f)) list.Add(f);
                }
            }
            return _fieldCache[type] = list.ToArray();
        }

        static bool IsEngine(Type t) => t.Namespace != null && (t.Namespace.StartsWith("UnityEngine") || t.Namespace == "TMPro");
        static bool Serialized(FieldInfo f) =>
            !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !typeof(Delegate).IsAssignableFrom(f.FieldType);

        static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in CopiedFields(src.GetType()))
            {
                object v = CopyValue(f.GetValue(src), IsEngine(f.DeclaringType), map, 0, out bool copied);
                if (copied) f.SetValue(dst, v);
            }
        }

        static object CopyValue(object v, bool engine, Dictionary<Object, Object> map, int depth, out bool copied)
        {
            copied = true;
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object m) ? m : o;
                case string: return v;
            }
            Type t = v.GetType();
            // Value types are copied whole, so Object references inside a script's serializable
            // struct field still point at the original hierarchy. Unity serializes such struct
            // fields member by member and would redirect those references into the clone.
            if (t.IsValueType) return v;
            if (depth > 10) { copied = false; return null; }
            if (v is Array array)
            {
                var copy = Array.CreateInstance(t.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), engine, map, depth + 1, out _), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)v) list.Add(CopyValue(e, engine, map, depth + 1, out _));
                return list;
            }
            if (engine && v is IDictionary dict)
            {
                var copy = (IDictionary)Activator.CreateInstance(t);
                foreach (DictionaryEntry e in dict) copy[CopyValue(e.Key, true, map, depth + 1, out _)] = CopyValue(e.Value, true, map, depth + 1, out _);
                return copy;
            }
            // Plain data classes are deep-copied as if [Serializable] (the game's prefab data always is);
            // other collections and delegates are left to the new component's constructor.
            bool plain = !(v is IEnumerable) && !typeof(Delegate).IsAssignableFrom(t);
            if (!engine && plain)
            {
                object copy = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                    ? Activator.CreateInstance(t, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
                for (Type bt = t; bt != null && bt != typeof(object); bt = bt.BaseType)
                    foreach (FieldInfo f in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (!Serialized(f)) continue;
                        object fv = CopyValue(f.GetValue(v), false, map, depth + 1, out bool ok);
                        if (ok) f.SetValue(copy, fv);
                    }
                return copy;
            }
            copied = engine;
            return engine ? v : null;
        }
    }
}
