// Stand-in for the engine's (UnityEngine) object model: objects that compare equal to null once
// destroyed, game objects with a real transform hierarchy and components, cloning, messages
// (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) and the frame loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute { }

    public class Object
    {
        [NonSerialized] internal bool destroyed;
        [NonSerialized] string _name = "";
        public HideFlags hideFlags;

        public virtual string name { get => _name; set => _name = value; }

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            switch (original)
            {
                case GameObject go: return (T)(Object)Cloner.Clone(go, parent);
                case Component c: return (T)(Object)Cloner.Clone(c.gameObject, parent).GetComponents<Component>()[Array.IndexOf(c.gameObject.GetComponents<Component>(), c)];
                default:
                    var copy = (T)original.MemberwiseClone();
                    copy.name = original.name + "(Clone)";
                    return copy;
            }
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject go = Cloner.Clone(original, null, position, rotation);
            return go;
        }

        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            EngineLoop.PendingDestroy.Add(obj);
        }

        /// <summary>
        /// This does nothing here, unlike Unity, which moves the object out of the current scene so
        /// that it survives later scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        /// <summary>
        /// Only components of active game objects are searched, so
        /// FindObjectsOfType&lt;GameObject&gt;() gives an empty array here, unlike Unity, which
        /// returns the active game objects themselves.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                if (go.activeInHierarchy) go.NotifyActive(false);
                foreach (Component c in go.components.ToArray()) { Messages.Send(c, "OnDestroy"); c.destroyed = true; }
                go.transform.SetParent(null, false);
                go.destroyed = true;
                GameObject.All.Remove(go);
            }
            else if (obj is Component c)
            {
                // A Transform is skipped silently here, unlike Unity, which refuses to destroy a
                // transform and logs an error.
                if (c is Transform) return;
                if (c is Behaviour b && b.enabled && c.gameObject.activeInHierarchy && c.awoken) Messages.Send(c, "OnDisable");
                Messages.Send(c, "OnDestroy");
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
            else obj.destroyed = true;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] Transform _transform;
        [NonSerialized] bool _activeSelf = true;
        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            _transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            _transform.gameObject = this;
            this.components.Add(_transform);
            All.Add(this);
            foreach (Type t in components) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        public Transform transform => _transform;
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool before = activeInHierarchy;
            _activeSelf = value;
            if (before != activeInHierarchy) NotifyActive(activeInHierarchy);
        }

        // Sets the flag alone, for the cloner, which sends the messages once the whole clone is built.
        internal void SetActiveQuiet(bool value) => _activeSelf = value;

        // Runs Awake/OnEnable (or OnDisable) through this object and the children whose state follows it.
        internal void NotifyActive(bool active)
        {
            foreach (Component c in components.ToArray())
            {
                if (active && !c.awoken) { c.awoken = true; Messages.Send(c, "Awake"); }
                if (c is Behaviour b && b.enabled && !c.destroyed) Messages.Send(c, active ? "OnEnable" : "OnDisable");
            }
            foreach (Transform child in transform.children.ToArray())
                if (child.gameObject._activeSelf) child.gameObject.NotifyActive(active);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (activeInHierarchy)
            {
                c.awoken = true;
                Messages.Send(c, "Awake");
                if (c is Behaviour b && b.enabled && !c.destroyed) Messages.Send(c, "OnEnable");
            }
            return c;
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, list, includeInactive);
            return list.ToArray();
        }

        static void Collect<T>(GameObject go, List<T> list, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            list.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform.children) Collect(child.gameObject, list, includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            // This walks every parent whether it is active or not, unlike Unity, whose
            // GetComponentInParent with no argument only returns components on active game
            // objects.
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject _gameObject;
        [NonSerialized] internal bool awoken;
        [NonSerialized] internal bool started;

        public GameObject gameObject { get => _gameObject; internal set => _gameObject = value; }
        public virtual Transform transform => gameObject.transform;
        public override string name { get => gameObject != null ? gameObject.name : base.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        [NonSerialized] bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject != null && awoken && gameObject.activeInHierarchy) Messages.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        internal bool EnabledFlag { get => _enabled; set => _enabled = value; }
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        [NonSerialized] internal Transform _parent;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public override Transform transform => this;
        public Transform parent { get => _parent; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// The scale is the per-axis product of the chain of local scales, which ignores rotated
        /// parents, unlike Unity, whose lossyScale allows for the skew that rotation brings.
        /// </summary>
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position), s = lossyScale;
            return new Vector3(s.x != 0f ? local.x / s.x : 0f, s.y != 0f ? local.y / s.y : 0f, s.z != 0f ? local.z / s.z : 0f);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent == this || newParent == _parent) return;
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            _parent?.children.Remove(this);
            _parent = newParent;
            _parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = _parent == null ? Vector3.one : _parent.lossyScale;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            if (wasActive != gameObject.activeInHierarchy) gameObject.NotifyActive(!wasActive);
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.gameObject.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t._parent) if (t == other) return true;
            return false;
        }
    }

    public class RectTransform : Transform { }

    public static class Time
    {
        /// <summary>
        /// The step is fixed at EngineLoop.Step, which is 1/60, and the loop resets it every frame,
        /// unlike Unity, where deltaTime is the measured length of the last frame.
        /// </summary>
        public static float deltaTime { get; internal set; } = EngineLoop.Step;
        public static float time { get; internal set; }
        /// <summary>
        /// This is the same value as the simulated time, unlike Unity, where it is the real time
        /// since startup and ignores time scale.
        /// </summary>
        public static float realtimeSinceStartup => time;
    }

    public static class Random
    {
        static readonly System.Random Rng = new System.Random();
        public static int Range(int min, int max) => Rng.Next(min, max);
    }

    // Finds and calls engine messages by name, private ones included, on the most derived type.
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> Cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            if (Cache.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1);
            return Cache[(type, name)] = m;
        }

        internal static void Send(Component c, string name, object arg = null)
        {
            MethodInfo m = Find(c.GetType(), name);
            if (m == null) return;
            try { m.Invoke(c, m.GetParameters().Length == 1 ? new[] { arg } : null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Error  :   Engine] {c.GetType().Name}.{name}: {e.InnerException}"); }
        }
    }

    // Clones a hierarchy: each component is a new instance (field initialisers run) that gets the
    // original's public and [SerializeField] fields (all state for the stand-ins' own components),
    // with references into the cloned hierarchy pointed at the clones.
    internal static class Cloner
    {
        static readonly Assembly Own = typeof(Cloner).Assembly;

        internal static GameObject Clone(GameObject original, Transform parent, Vector3? position = null, Quaternion? rotation = null)
        {
            var map = new Dictionary<Object, Object>();
            GameObject root = CloneTree(original, map);
            root.name = original.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component src && !(src is Transform)) CopyFields(src, (Component)pair.Value, map);
            Transform rt = root.transform;
            rt.localPosition = original.transform.localPosition;
            rt.localRotation = original.transform.localRotation;
            rt.localScale = original.transform.localScale;
            if (parent != null) rt.SetParent(parent, false);
            if (position.HasValue) rt.position = position.Value;
            if (rotation.HasValue) rt.rotation = rotation.Value;
            if (original.activeSelf) { root.SetActiveQuiet(true); if (root.activeInHierarchy) root.NotifyActive(true); }
            return root;
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.SetActiveQuiet(false);
            go.layer = src.layer;
            go.tag = src.tag;
            go.hideFlags = src.hideFlags;
            map[src] = go;
            map[src.transform] = go.transform;
            foreach (Component c in src.components)
            {
                if (c is Transform) continue;
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                if (c is Behaviour b) ((Behaviour)clone).EnabledFlag = b.enabled;
                go.Attach(clone);
                map[c] = clone;
            }
            foreach (Transform child in src.transform.children)
            {
                GameObject cc = CloneTree(child.gameObject, map);
                cc.transform.SetParent(go.transform, false);
                cc.transform.localPosition = child.localPosition;
                cc.transform.localRotation = child.localRotation;
                cc.transform.localScale = child.localScale;
                if (child.gameObject.activeSelf) cc.SetActiveQuiet(true);
            }
            return go;
        }

        static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            for (Type t = src.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly) continue;
                    if (t.Assembly != Own && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    // Values are copied as they are, so lists and serializable non-Object classes
                    // stay shared between the original and the clone, and only Object values and
                    // Object arrays are remapped. Unity instead deep-copies serialized lists and
                    // classes and remaps references inside them too.
                    f.SetValue(dst, Remap(f.GetValue(src), map));
                }
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o && map.TryGetValue(o, out Object mapped)) return mapped;
            if (value is Array arr && typeof(Object).IsAssignableFrom(arr.GetType().GetElementType()))
            {
                var copy = (Array)arr.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            return value;
        }
    }

    /// <summary>
    /// The frame loop that the host calls: advances Time by a fixed step, runs Start once, then
    /// Update, trigger contacts, LateUpdate, removes what was destroyed, and ends the key presses.
    /// </summary>
    public static class EngineLoop
    {
        public const float Step = 1f / 60f;
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        public static event Action FrameEnded;

        public static void Frame()
        {
            Time.deltaTime = Step;
            Time.time += Step;
            Behaviour[] live = Live();
            foreach (Behaviour b in live)
                if (!b.started && IsLive(b)) { b.started = true; Messages.Send(b, "Start"); }
            foreach (Behaviour b in live) if (IsLive(b)) Messages.Send(b, "Update");
            Physics.RunTriggerContacts();
            foreach (Behaviour b in Live()) if (IsLive(b)) Messages.Send(b, "LateUpdate");
            FlushDestroyed();
            FrameEnded?.Invoke();
        }

        public static void FlushDestroyed()
        {
            while (PendingDestroy.Count > 0)
            {
                Object[] batch = PendingDestroy.ToArray();
                PendingDestroy.Clear();
                foreach (Object o in batch) Object.DestroyNow(o);
            }
        }

        static bool IsLive(Behaviour b) => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy;
        static Behaviour[] Live() => GameObject.All.ToArray().SelectMany(g => g.components).OfType<MonoBehaviour>().Where(IsLive).ToArray<Behaviour>();
    }
}
