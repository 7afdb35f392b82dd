// Stand-in for the Unity engine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour and
// Transform. Nothing is rendered. The host loop (Engine.Tick) calls each live MonoBehaviour's Awake (on
// AddComponent), Start, Update, LateUpdate and OnGUI, and OnDestroy when it is destroyed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public partial class Object
    {
        public string name { get; set; } = string.Empty;
        internal bool destroyed;

        /// <summary>
        /// Destroys at once, unlike Unity, which defers destruction until after the current frame's
        /// Update loop, so the object stays usable until then.
        /// </summary>
        public static void Destroy(Object obj) { Engine.Destroy(obj); }
        /// <summary>
        /// Ignores t and destroys immediately, unlike Unity, which waits t seconds first.
        /// </summary>
        public static void Destroy(Object obj, float t) { Engine.Destroy(obj); }
        /// <summary>
        /// Does nothing in this stub; Unity keeps the target alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object { return (T)Engine.Clone(original, null); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Engine.Clone(original, parent); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = (T)Engine.Clone(original, null, position, rotation);
            var go = copy as GameObject ?? (copy as Component)?.gameObject;
            if (go != null) { go.transform.position = position; go.transform.rotation = rotation; }
            return copy;
        }

        /// <summary>
        /// Also returns objects on inactive GameObjects, unlike Unity, which skips them by default.
        /// </summary>
        public static T FindObjectOfType<T>() where T : Object { return Engine.FindAll<T>().FirstOrDefault(); }
        public static T[] FindObjectsOfType<T>() where T : Object { return Engine.FindAll<T>().ToArray(); }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return o != null; }
        public override bool Equals(object other) { return other is Object o ? this == o : (other == null && this == null); }
        public override int GetHashCode() { return base.GetHashCode(); }
        public override string ToString() { return name; }
    }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; AddComponent<Transform>(); Engine.Register(this); }
        public GameObject(string name, params Type[] components) : this(name) { foreach (var t in components) AddComponent(t); }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        /// <summary>
        /// Only sets the flag; Unity also calls OnEnable or OnDisable, and Awake on a first
        /// activation, none of which happen here.
        /// </summary>
        public void SetActive(bool value) { _active = value; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type) && components.Count > 0) return ReplaceTransform(type);
            var c = (Component)Activator.CreateInstance(type, true);
            c.attach(this);
            components.Add(c);
            // Awake runs even when the GameObject is inactive, unlike Unity, which waits until the
            // object becomes active.
            Engine.Awaken(c);
            return c;
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        public Component GetComponent(Type type) { return components.FirstOrDefault(type.IsInstanceOfType); }
        public T[] GetComponents<T>() { return components.OfType<T>().ToArray(); }
        public T GetComponentInChildren<T>() { return GetComponentsInChildren<T>().FirstOrDefault(); }
        /// <summary>
        /// includeInactive is ignored and inactive children are always searched; Unity skips them
        /// unless it is true.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return transform.Walk().SelectMany(t => t.gameObject.GetComponents<T>()).ToArray(); }

        /// <summary>
        /// Also matches inactive objects and takes no path, unlike Unity, which finds only active
        /// ones and accepts '/'-separated paths.
        /// </summary>
        public static GameObject Find(string name) { return Engine.FindAll<GameObject>().FirstOrDefault(g => g.name == name); }
    }

    public partial class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        internal void attach(GameObject go) { gameObject = go; name = go.name; }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return gameObject.GetComponent(type); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return gameObject.GetComponentInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default(T);
        }
    }

    public partial class Behaviour : Component
    {
        /// <summary>
        /// Setting this calls no OnEnable or OnDisable, as Unity would.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    public partial class Transform : Component, IEnumerable<Transform>
    {
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        /// <summary>
        /// A plain stored value: moving a parent does not move its children here, whereas Unity's
        /// world position follows the hierarchy.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        public Transform parent { get => _parent; set => SetParent(value); }
        public int childCount => children.Count;
        public Transform root => _parent == null ? this : _parent.root;

        public void SetParent(Transform p) { SetParent(p, true); }
        /// <summary>
        /// worldPositionStays is ignored and nothing is recomputed, since positions in this stub do
        /// not depend on the parent.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (_parent != null) _parent.children.Remove(this);
            _parent = p;
            if (p != null) p.children.Add(this);
        }

        public Transform GetChild(int index) { return children[index]; }
        /// <summary>
        /// Searches only direct children by exact name; Unity also accepts '/'-separated paths.
        /// </summary>
        public Transform Find(string n) { return children.FirstOrDefault(c => c.name == n || c.gameObject.name == n); }
        public void SetAsLastSibling() { if (_parent != null) { _parent.children.Remove(this); _parent.children.Add(this); } }

        internal IEnumerable<Transform> Walk()
        {
            yield return this;
            foreach (var c in children.ToList()) foreach (var t in c.Walk()) yield return t;
        }

        public IEnumerator<Transform> GetEnumerator() { return children.ToList().GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>The host loop's side of the engine stand-in: lifecycle calls and destruction.</summary>
    public static partial class Engine
    {
        private static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly Dictionary<(Type, string), MethodInfo> MethodCache = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Runs before each frame's Update calls (the host pumps network and input here).</summary>
        public static event Action BeforeUpdate;

        internal static void Register(GameObject go) { Objects.Add(go); }

        internal static void Awaken(Component c)
        {
            if (c is MonoBehaviour mb) Call(mb, "Awake");
        }

        public static void Call(MonoBehaviour mb, string message)
        {
            var key = (mb.GetType(), message);
            if (!MethodCache.TryGetValue(key, out var m))
            {
                for (var t = mb.GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                MethodCache[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException ex)
            {
                Console.WriteLine("[Error  :Unity] " + mb.GetType().Name + "." + message + ": " + ex.InnerException);
            }
        }

        internal static IEnumerable<T> FindAll<T>() where T : Object
        {
            foreach (var go in Objects.ToList())
            {
                if (go.destroyed) continue;
                if (go is T g) yield return g;
                foreach (var c in go.components.ToList()) if (c is T t && !c.destroyed) yield return t;
            }
        }

        internal static void Destroy(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToList()) Destroy(child.gameObject);
                go.transform.SetParent(null);
                foreach (var c in go.components.ToList()) Destroy(c);
                go.destroyed = true;
                Objects.Remove(go);
            }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour mb) Call(mb, "OnDestroy");
                c.destroyed = true;
                c.gameObject.components.Remove(c);
            }
        }

        internal static Object Clone(Object original, Transform parent, Vector3? position = null, Quaternion? rotation = null)
        {
            var go = original as GameObject ?? (original as Component)?.gameObject;
            var copy = CloneObject(go, parent, position, rotation);
            if (original is GameObject) return copy;
            return copy.components[go.components.IndexOf((Component)original)];
        }

        private static GameObject CloneObject(GameObject go, Transform parent, Vector3? position = null, Quaternion? rotation = null)
        {
            var copy = new GameObject(go.name + "(Clone)");
            // Placed where Instantiate was asked to, before any component wakes (as in Unity).
            copy.transform.position = position ?? go.transform.position;
            copy.transform.rotation = rotation ?? go.transform.rotation;
            copy.SetActive(go.activeSelf);
            var clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
            // As in Unity, a copy made under an inactive parent does not wake until it is active.
            if (parent != null) copy.transform.SetParent(parent);
            bool wake = parent == null || parent.gameObject.activeInHierarchy;
            foreach (var c in go.components.Skip(1))
            {
                var cc = (Component)clone.Invoke(c, null);
                CopySerializedData(cc, clone);
                cc.attach(copy);
                copy.components.Add(cc);
                if (cc is MonoBehaviour mb) { mb.started = false; if (wake) Call(mb, "Awake"); }
            }
            foreach (var child in go.transform.children.ToList()) CloneObject(child.gameObject, copy.transform);
            return copy;
        }

        /// <summary>Unity copies a component's serialized data by value: fields holding the game's [Serializable] classes.</summary>
        private static void CopySerializedData(object obj, MethodInfo clone)
        {
            for (var t = obj.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!f.FieldType.IsClass || !f.FieldType.IsDefined(typeof(SerializableAttribute), false)
                        || f.FieldType.Assembly != typeof(Engine).Assembly || f.GetValue(obj) == null) continue;
                    var value = clone.Invoke(f.GetValue(obj), null);
                    CopySerializedData(value, clone);
                    f.SetValue(obj, value);
                }
        }

        /// <summary>One frame: Start, Update, LateUpdate and OnGUI on every live behaviour.</summary>
        public static void Tick(float deltaTime)
        {
            Time.Advance(deltaTime);
            BeforeUpdate?.Invoke();
            var behaviours = FindAll<MonoBehaviour>().Where(b => b.enabled && b.gameObject.activeInHierarchy).ToList();
            foreach (var b in behaviours) if (!b.started && !b.destroyed) { b.started = true; Call(b, "Start"); }
            foreach (var b in behaviours) if (!b.destroyed) Call(b, "Update");
            foreach (var b in behaviours) if (!b.destroyed) Call(b, "LateUpdate");
            foreach (var b in behaviours) if (!b.destroyed) Call(b, "OnGUI");
            Input.EndFrame();
        }
    }
}

namespace UnityEngine
{
    public partial class ScriptableObject : Object
    {
        /// <summary>
        /// Calls no Awake or OnEnable on the new instance, unlike Unity's CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() { return new T(); }
    }
}
