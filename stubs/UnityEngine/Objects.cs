// Stands in for UnityEngine's object model: Object (fake null, Destroy, Instantiate), GameObject,
// Component, Behaviour, MonoBehaviour with their lifecycle messages, ScriptableObject, and the small
// statics (Time, LayerMask, Application, SystemInfo) with the enums that go with them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum CursorLockMode { None, Locked, Confined }

    /// <summary>Marks a private field of a game/mod component as copied by Instantiate (Unity's serialization rule).</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    /// <summary>Base of every engine object: identity, name, and "fake null" once destroyed.</summary>
    public class Object
    {
        static int _lastId;
        int _id = ++_lastId;
        string _name = "";
        internal bool _destroyed;

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        /// <summary>A destroyed object equals null, as the mod's caches and registries rely on.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed, bNull = b is null || b._destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o._destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && _destroyed;
        public override int GetHashCode() => _id;
        public override string ToString() => _destroyed ? "null" : $"{name} ({GetType().FullName})";

        /// <summary>Deferred destruction: the object is gone at the end of the current frame (Frames.Step).</summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj._destroyed) return;
            if (!Scene.PendingDestroy.Contains(obj)) Scene.PendingDestroy.Add(obj);
        }

        /// <summary>Immediate destruction: OnDisable/OnDestroy run and the object leaves its parent at once.</summary>
        public static void DestroyImmediate(Object obj) => Scene.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object obj) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Scene.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Scene.Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Scene.Clone(original, parent, worldPositionStays, null, null);

        /// <summary>Copy of an asset (material, mesh...) with a fresh identity; overridden where state must not be shared.</summary>
        internal virtual Object CloneAsset()
        {
            var copy = (Object)MemberwiseClone();
            copy._id = ++_lastId;
            copy.name = name + "(Clone)";
            return copy;
        }

        internal void NewIdentity() => _id = ++_lastId;
    }

    /// <summary>Asset base (the game's Recipe and similar).</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    /// <summary>Scene node: components, children (via Transform), activation, layer and tag.</summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        /// <summary>Types deriving from Transform replace the default Transform (RectTransform for UI).</summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type tt = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            Scene.Attach(this, (Component)Activator.CreateInstance(tt, true), false);
            Scene.Objects.Add(this);
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => (Transform)_components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !_destroyed && _activeSelf && (transform._parent is null || transform._parent.gameObject.activeInHierarchy);

        /// <summary>Runs Awake/OnEnable/OnDisable on the subtree whose active state changed.</summary>
        public void SetActive(bool value)
        {
            if (_activeSelf == value || _destroyed) return;
            _activeSelf = value;
            Scene.Sync(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) throw new InvalidOperationException("A GameObject has exactly one Transform.");
            var c = (Component)Activator.CreateInstance(type, true);
            Scene.Attach(this, c, true);
            return c;
        }

        public T GetComponent<T>() { foreach (Component c in _components) if (c is T t && !c._destroyed) return t; return default; }
        public T[] GetComponents<T>() => _components.Where(c => !c._destroyed).OfType<T>().ToArray();

        /// <summary>Unity's rule: without includeInactive, inactive objects are skipped.</summary>
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in transform._children.ToArray())
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            list.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform._children) Collect(child.gameObject, includeInactive, list);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t is not null; t = t._parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>A unit primitive with mesh, renderer and collider (only Cube is used).</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Cube();
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<BoxCollider>();
            return go;
        }
    }

    /// <summary>Anything attached to a GameObject.</summary>
    public class Component : Object
    {
        internal GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public override string name { get => _gameObject != null ? _gameObject.name : base.name; set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => _gameObject.GetComponentInParent<T>(includeInactive);
    }

    /// <summary>A component that can be switched on and off; MonoBehaviours get OnEnable/OnDisable.</summary>
    public class Behaviour : Component
    {
        internal bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set { if (_enabled == value) return; _enabled = value; if (this is MonoBehaviour mb && _gameObject != null) Scene.Refresh(mb); }
        }
        public bool isActiveAndEnabled => _enabled && _gameObject != null && _gameObject.activeInHierarchy;
    }

    /// <summary>Script base: the engine calls its private or public message methods by name.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _live, _started;
    }

    /// <summary>Frame clock. Set by StandIn.Frames; inside FixedUpdate deltaTime/time read the fixed clock, as in Unity.</summary>
    public static class Time
    {
        internal static float _deltaTime = 0.02f, _time, _fixedTime, _realtime;
        internal static bool _inFixedStep;
        public static float deltaTime => _inFixedStep ? fixedDeltaTime : _deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float time => _inFixedStep ? _fixedTime : _time;
        public static float fixedTime => _fixedTime;
        public static int frameCount { get; internal set; }
        /// <summary>Simulated real time (sum of frame steps), so tests stay deterministic.</summary>
        public static float realtimeSinceStartup => _realtime;
    }

    /// <summary>Layer names of the game; each gets a fixed number (the stand-in's own numbering).</summary>
    public struct LayerMask
    {
        static readonly string[] _names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
            "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker",
            "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "smoke", "", "",
        };
        public static int NameToLayer(string name) => string.IsNullOrEmpty(name) ? -1 : Array.IndexOf(_names, name);
        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (string n in names) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    /// <summary>Process facts the mod branches on. Setters are driver hooks.</summary>
    public static class Application
    {
        /// <summary>Driver hook: false by default so the icon/key-hint paths run.</summary>
        public static bool isBatchMode { get; set; }
    }

    [Flags]
    public enum CopyTextureSupport { None = 0, Basic = 1, Copy3D = 2, DifferentTypes = 4, TextureToRT = 8, RTToTexture = 16 }

    /// <summary>GPU capabilities. The setter is a driver hook.</summary>
    public static class SystemInfo
    {
        public static CopyTextureSupport copyTextureSupport { get; set; } = CopyTextureSupport.Basic | CopyTextureSupport.DifferentTypes;
    }
}
