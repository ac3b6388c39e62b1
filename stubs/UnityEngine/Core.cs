// Stand-in for Unity's engine (UnityEngine): objects and components, frames, time, input and
// maths as the plug-in and the example use them. Not the real engine: nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Objects, components and transforms kept in plain lists, with reflection calling Awake, Start
    /// and Update. GameObject.all feeds Engine.Frame, which advances Time, starts and updates live
    /// behaviours, then clears the keys that Input.Press queued.
    /// </summary>
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; }

        /// <summary>Destroys at once: the object and its children stop taking part in frames.</summary>
        public static void Destroy(Object obj)
        {
            // Unity delays destruction until after the current frame's updates, but here the
            // object is marked destroyed and unlinked before Destroy returns.
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) { c.destroyed = true; c.gameObject.components.Remove(c); }
            else if (!ReferenceEquals(obj, null)) obj.destroyed = true;
        }

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            all.Add(this);
            AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Unlike Unity, switching activity here runs no OnEnable or OnDisable.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            Engine.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        internal void DestroyTree()
        {
            destroyed = true;
            all.Remove(this);
            foreach (Component c in components) c.destroyed = true;
            foreach (Transform child in transform.children.ToList()) child.gameObject.DestroyTree();
            transform.parent?.children.Remove(transform);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localScale = Vector3.one;
        public Quaternion localRotation;

        /// <summary>
        /// worldPositionStays is ignored, so localScale and localRotation never change when
        /// reparenting, unlike Unity.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }

        /// <summary>Child by name, or by a path of names separated by '/'.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, offsetMin, offsetMax, pivot, anchoredPosition, sizeDelta;
        /// <summary>
        /// Unlike Unity, anchors are ignored: the size comes from sizeDelta alone and the origin is
        /// always zero.
        /// </summary>
        public Rect rect => new Rect(0, 0, sizeDelta.x, sizeDelta.y);
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;
    }

    public class Font : Object { }

    /// <summary>Stand-in only: runs frames the way Unity's player loop does.</summary>
    public static class Engine
    {
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Call(object target, string method)
        {
            Type type = target.GetType();
            if (!methods.TryGetValue((type, method), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, method)] = m;
            }
            try { m?.Invoke(target, null); }
            catch (TargetInvocationException e) { System.Console.WriteLine("[Error  :     Unity] " + type.Name + "." + method + ": " + e.InnerException); }
        }

        /// <summary>One frame: time moves on, Start runs before a behaviour's first Update, then
        /// Update runs on the enabled behaviours of active objects; keys pressed for the frame are
        /// released after it.</summary>
        public static void Frame(float seconds)
        {
            Time.frameCount++;
            Time.deltaTime = Time.unscaledDeltaTime = seconds;
            Time.time += seconds;
            Time.unscaledTime += seconds;
            var live = new List<MonoBehaviour>();
            foreach (GameObject go in GameObject.all.ToList())
                if (!go.destroyed && go.activeInHierarchy)
                    live.AddRange(go.components.OfType<MonoBehaviour>().Where(b => b.enabled));
            foreach (MonoBehaviour b in live)
                if (!b.started && !b.destroyed) { b.started = true; Call(b, "Start"); }
            foreach (MonoBehaviour b in live)
                if (!b.destroyed && b.gameObject.activeInHierarchy) Call(b, "Update");
            Input.down.Clear();
        }
    }

    public static class Time
    {
        public static float time, deltaTime, unscaledTime, unscaledDeltaTime;
        public static int frameCount;
    }

    public enum KeyCode
    {
        None, Return, Escape, Space, Tab,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        /// <summary>Stand-in only: holds the key down for the next frame.</summary>
        public static void Press(KeyCode key) => down.Add(key);
    }

    public static class Random
    {
        static System.Random rng = new System.Random();
        public static void InitState(int seed) => rng = new System.Random(seed);
        /// <summary>
        /// NextDouble never returns 1, while Unity's Random.value can.
        /// </summary>
        public static float value => (float)rng.NextDouble();
    }
}
