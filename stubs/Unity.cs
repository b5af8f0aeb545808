// Stand-in for the Unity engine (UnityEngine): a plain object tree of GameObjects and Components,
// MonoBehaviour messages and coroutines driven by Loop.Step (the host's frame), 2D rectangle
// geometry for RectTransforms on a screen-space overlay canvas, axis-aligned box colliders for
// Physics.RaycastAll, and Input state that the host sets. Only members the mod calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum KeyCode { None, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Delete = 127, Mouse0 = 323, Mouse1, Mouse2, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308 }

    public class Object
    {
        static int _nextId = 1;
        internal bool m_destroyed;
        int _id = _nextId++;
        public string name { get; set; } = "";
        public int GetInstanceID() => _id;
        public override string ToString() => name;

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && Dead(this);
        public override int GetHashCode() => _id;

        /// <summary>
        /// Destruction happens at once here, children and components included; Unity defers it to
        /// the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj) { if (!Dead(obj)) obj.OnDestroyed(); }
        /// <summary>
        /// The delay is ignored and the object goes at once; Unity waits the given number of
        /// seconds.
        /// </summary>
        public static void Destroy(Object obj, float delay) => Destroy(obj);
        internal virtual void OnDestroyed() { m_destroyed = true; }

        /// <summary>
        /// The sort mode is ignored here, whereas Unity sorts by instance ID when InstanceID is
        /// passed.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.m_components).OfType<T>().Where(c => c).ToArray();

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        /// <summary>
        /// The rotation is ignored and only the position is applied; Unity applies both.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var clone = Instantiate(original, null, false);
            ((clone as Component)?.gameObject ?? clone as GameObject).transform.position = position;
            return clone;
        }
        // Clones the whole GameObject tree; references inside the tree point at the clones, as in Unity.
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var rootGo = original as GameObject ?? (original as Component).gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copy = Clone(rootGo, map);
            foreach (var obj in map.Values.ToList()) Remap(obj, map);
            copy.m_name = rootGo.name + "(Clone)";
            copy.transform.m_parent = null;
            copy.transform.SetParent(parent, worldPositionStays);
            foreach (var go in copy.transform.SelfAndDescendants().Select(t => t.gameObject).ToList())
                foreach (var c in go.m_components.ToList()) if (c is MonoBehaviour mb && go.activeInHierarchy) mb.RunAwake();
            return (T)map[original];
        }
        static GameObject Clone(GameObject source, Dictionary<object, object> map)
        {
            var go = (GameObject)source.MemberwiseClone();
            go.Fresh(); map[source] = go; GameObject.All.Add(go);
            go.m_components = new List<Component>();
            foreach (var c in source.m_components)
            {
                var cc = (Component)c.MemberwiseClone(); cc.Fresh(); map[c] = cc; go.m_components.Add(cc);
                if (cc is MonoBehaviour mb) { mb.m_awoken = false; mb.m_started = false; mb.m_routines = new List<Routine>(); }
            }
            go.m_transform = (Transform)map[source.m_transform];
            go.m_transform.m_children = new List<Transform>();
            foreach (var child in source.m_transform.m_children)
            {
                var cg = Clone(child.gameObject, map);
                cg.m_transform.m_parent = go.m_transform; go.m_transform.m_children.Add(cg.m_transform);
            }
            return go;
        }
        static void Remap(object obj, Dictionary<object, object> map)
        {
            for (var t = obj.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.FieldType.IsValueType || f.FieldType == typeof(string)) continue;
                    var v = f.GetValue(obj);
                    if (v != null && map.TryGetValue(v, out var n)) f.SetValue(obj, n);
                    else if (v is Events.UnityEventBase ev) f.SetValue(obj, ev.CloneEvent());
                }
        }
        internal void Fresh() { _id = _nextId++; m_destroyed = false; }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal List<Component> m_components = new();
        internal Transform m_transform;
        internal string m_name;
        bool _active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            m_name = name; All.Add(this);
            m_transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            m_transform.m_gameObject = this; m_components.Add(m_transform);
            foreach (var t in components) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }
        public new string name { get => m_name; set => m_name = value; }
        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public bool activeSelf => _active;
        public bool activeInHierarchy => !m_destroyed && _active && (m_transform.m_parent == null || m_transform.m_parent.gameObject.activeInHierarchy);
        public int layer { get; set; }
        /// <summary>
        /// In this stub, activating runs Awake only for components not yet awoken, and deactivating
        /// only stops coroutines. Unlike Unity, neither sends OnEnable or OnDisable to components
        /// that were already awake.
        /// </summary>
        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            if (value && activeInHierarchy)
                foreach (var t in m_transform.SelfAndDescendants().ToList())
                    if (t.gameObject.activeInHierarchy) foreach (var c in t.gameObject.m_components.ToList()) if (c is MonoBehaviour mb) mb.RunAwake();
            if (!value)
                foreach (var t in m_transform.SelfAndDescendants().ToList())
                    foreach (var c in t.gameObject.m_components) if (c is MonoBehaviour mb) mb.m_routines.Clear();
        }

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform))
            {
                if (m_transform is RectTransform) return m_transform;
                var rt = new RectTransform(); rt.m_gameObject = this; rt.m_parent = m_transform.m_parent; rt.m_children = m_transform.m_children;
                rt.m_localPosition = m_transform.m_localPosition; rt.m_localScale = m_transform.m_localScale;
                foreach (var ch in rt.m_children) ch.m_parent = rt;
                if (rt.m_parent != null) rt.m_parent.m_children[rt.m_parent.m_children.IndexOf(m_transform)] = rt;
                m_components[m_components.IndexOf(m_transform)] = rt; m_transform.m_destroyed = true; m_transform = rt;
                return rt;
            }
            foreach (var req in type.GetCustomAttributes<RequireComponent>(true))
                foreach (var r in req.Types) if (r != null && GetComponent(r) == null) AddComponent(r);
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this; c.name = m_name; m_components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.RunAwake();
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.m_destroyed);
        public T GetComponent<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().FirstOrDefault();
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            m_transform.SelfAndDescendants().Where(t => includeInactive || t.gameObject.activeInHierarchy).SelectMany(t => t.gameObject.GetComponents<T>()).ToArray();
        /// <summary>
        /// includeInactive is ignored and inactive parents are searched too; by default Unity skips
        /// components on inactive objects.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = m_transform; t != null; t = t.m_parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        internal override void OnDestroyed()
        {
            if (m_destroyed) return;
            foreach (var child in m_transform.m_children.ToList()) child.gameObject.OnDestroyed();
            foreach (var c in m_components.ToList()) if (!c.m_destroyed && c != m_transform) c.OnDestroyed();
            m_destroyed = true; m_transform.m_destroyed = true; All.Remove(this);
            if (m_transform.m_parent != null) m_transform.m_parent.m_children.Remove(m_transform);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type[] Types;
        public RequireComponent(Type a, Type b = null, Type c = null) { Types = new[] { a, b, c }; }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public new string name { get => m_gameObject?.name ?? base.name; set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; } }
        public string tag { get; set; } = "Untagged";
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentInParent<T>(includeInactive);
        internal override void OnDestroyed() { base.OnDestroyed(); m_gameObject?.m_components.Remove(this); }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled { get => _enabled; set { if (_enabled == value) return; _enabled = value; OnEnabledChanged(value); } }
        internal virtual void OnEnabledChanged(bool value) { }
        public bool isActiveAndEnabled => _enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public class YieldInstruction { }
    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSecondsRealtime(float time) { Seconds = time; }
    }
    public sealed class Coroutine : YieldInstruction { internal Routine Routine; }
    internal sealed class Routine
    {
        internal Stack<IEnumerator> Stack = new();
        internal float WaitUntil;
        internal Coroutine Handle = new();
        internal bool Done;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_started;
        internal List<Routine> m_routines = new();
        internal static readonly List<MonoBehaviour> Live = new();

        void Message(string method)
        {
            var m = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m == null) return;
            try { var r = m.Invoke(this, null); if (r is IEnumerator e) StartCoroutine(e); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
        internal void RunAwake()
        {
            if (m_awoken || m_destroyed) return;
            m_awoken = true; Live.Add(this); Message("Awake"); if (enabled && !m_destroyed) Message("OnEnable");
        }
        internal void Tick()
        {
            if (m_destroyed || !isActiveAndEnabled) return;
            if (!m_started) { m_started = true; Message("Start"); }
            if (!m_destroyed) Message("Update");
        }
        internal void TickRoutines()
        {
            if (m_destroyed || !m_gameObject.activeInHierarchy) return;
            foreach (var r in m_routines.ToList()) Advance(r);
            m_routines.RemoveAll(r => r.Done);
        }
        static void Advance(Routine r)
        {
            if (r.Done || Time.realtimeSinceStartup < r.WaitUntil) return;
            while (r.Stack.Count > 0)
            {
                var top = r.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); r.Done = true; return; }
                if (!more) { r.Stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSecondsRealtime w: r.WaitUntil = Time.realtimeSinceStartup + w.Seconds; return;
                    case IEnumerator nested: r.Stack.Push(nested); continue;
                    case Coroutine c: if (!c.Routine.Done) { r.Stack.Push(WaitFor(c.Routine)); } return;
                    default: return;
                }
            }
            r.Done = true;
        }
        static IEnumerator WaitFor(Routine other) { while (!other.Done) yield return null; }

        /// <summary>
        /// Starts the coroutine even on an inactive object; Unity logs an error and does not start
        /// it.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var r = new Routine(); r.Handle.Routine = r; r.Stack.Push(routine);
            m_routines.Add(r); Advance(r);
            return r.Handle;
        }
        public void StopAllCoroutines() { foreach (var r in m_routines) r.Done = true; m_routines.Clear(); }
        /// <summary>
        /// OnEnable and OnDisable are sent even while the GameObject is inactive; Unity sends them
        /// only when it is active.
        /// </summary>
        internal override void OnEnabledChanged(bool value) { if (m_awoken) Message(value ? "OnEnable" : "OnDisable"); }
        /// <summary>
        /// OnDestroy comes without a preceding OnDisable; Unity first calls OnDisable on a
        /// behaviour that is enabled and active.
        /// </summary>
        internal override void OnDestroyed()
        {
            if (m_destroyed) return;
            bool awoken = m_awoken;
            StopAllCoroutines(); base.OnDestroyed(); Live.Remove(this);
            if (awoken) Message("OnDestroy");
        }
    }

    // The host's frame: advances Time, then runs Start/Update on every live MonoBehaviour and their coroutines.
    public static class Loop
    {
        public static void Step(float deltaTime = 1f / 30f)
        {
            Time.deltaTime = deltaTime; Time.realtimeSinceStartup += deltaTime; Time.time += deltaTime; Time.frameCount++;
            foreach (var mb in MonoBehaviour.Live.ToList()) mb.Tick();
            foreach (var mb in MonoBehaviour.Live.ToList()) mb.TickRoutines();
            Canvas.RaiseWillRender();
            Input.EndFrame();
        }
    }

    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }
        public static double unscaledTimeAsDouble => realtimeSinceStartup;
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 30f;
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine(message);
        public static void LogException(Exception e) => Console.WriteLine("[Exception] " + e);
    }

    // Input state set by the host; the wheel turns for one frame.
    public static class Input
    {
        static readonly HashSet<KeyCode> Held = new();
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetMouseButton(int button) => Held.Contains(KeyCode.Mouse0 + button);
        public static void SetKey(KeyCode key, bool held) { if (held) Held.Add(key); else Held.Remove(key); }
        internal static void EndFrame() { mouseScrollDelta = Vector2.zero; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    namespace SceneManagement
    {
        public struct Scene
        {
            public GameObject[] GetRootGameObjects() => GameObject.All.Where(g => g.transform.parent == null).ToArray();
        }
        public static class SceneManager
        {
            public static Scene GetActiveScene() => default;
        }
    }

    public sealed class Camera : Behaviour { }

    public sealed class Animator : Behaviour
    {
        readonly Dictionary<string, bool> _bools = new();
        public bool GetBool(string name) => _bools.TryGetValue(name, out var v) && v;
        public void SetBool(string name, bool value) => _bools[name] = value;
    }

    public sealed class Sprite : Object { }
    public class Material : Object { }
}
