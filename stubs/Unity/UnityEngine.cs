// Stand-in for the Unity engine (UnityEngine): a plain in-memory registry of live objects, a
// translation-only transform hierarchy, components with Awake/Update, raycasts against box
// colliders, coroutines and simulated time. Only what the plugin and the host example call;
// time moves only through EngineLoop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Objects add themselves to one shared Live list when constructed; scene queries, Destroy and
    /// EngineLoop.Reset all work on that list. Rotation, layers, scale and scene loading have no
    /// effect here, unlike Unity.
    /// </summary>
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int _nextId;
        internal static readonly List<Object> Live = new List<Object>();
        private readonly int _id = ++_nextId;
        internal bool Destroyed;

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public Object() { Live.Add(this); }

        public int GetInstanceID() => _id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed, bNull = b is null || b.Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && Destroyed;
        public override int GetHashCode() => _id;
        public override string ToString() => name;

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        /// <summary>
        /// The delay t is ignored: the object leaves Live at once, whereas Unity destroys it after
        /// t seconds and never before the current frame ends.
        /// </summary>
        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.Destroyed) return;
            obj.Destroyed = true;
            Live.Remove(obj);
            if (obj is GameObject go)
            {
                foreach (var c in go.Components.ToArray()) Destroy(c);
                foreach (var child in go.transform.Children.ToArray()) Destroy(child.gameObject);
                go.transform.SetParent(null);
            }
            else if (obj is Component comp && comp.gameObject is GameObject owner && !(obj is Transform))
            {
                owner.Components.Remove(comp);
            }
        }
        /// <summary>
        /// Does nothing here; Unity moves the target out of the scene so that a scene load keeps
        /// it.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        private static IEnumerable<T> Scene<T>() where T : Object
            => Live.OfType<T>().Where(o => !o.Destroyed && (!(o is Component c) || c.gameObject.activeInHierarchy)
                                            && (!(o is GameObject g) || g.activeInHierarchy));
        public static T FindObjectOfType<T>() where T : Object => Scene<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Scene<T>().ToArray();
        /// <summary>
        /// sortMode is ignored; results always come in creation order.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Scene<T>().ToArray();

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, Vector3.zero, Quaternion.identity, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object
            => Instantiate(original, parent != null ? parent.position : Vector3.zero, Quaternion.identity, parent);
        /// <summary>
        /// The rotation argument is ignored.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) throw new ArgumentException("Instantiate needs a GameObject or a component");
            GameObject copy = source.Clone(parent);
            copy.transform.position = position;
            if (original is GameObject) return copy as T;
            int index = source.Components.IndexOf((Component)(object)original);
            return copy.Components[index] as T;
        }
    }

    /// <summary>An asset-like object (items, terminal nodes): found by Resources, not in the scene.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;
        public Transform transform { get; }
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            Components.Add(transform);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only flips the flag: no OnEnable or OnDisable runs, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>
        /// Awake runs at once even on an inactive object, while Unity waits until the object
        /// becomes active. Start is never called, whereas Unity calls it before the first Update.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            Components.Add(c);
            (c as MonoBehaviour)?.Invoke("Awake");
            return c;
        }
        public T GetComponent<T>() => transform.GetComponent<T>();
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => transform.GetComponentsInChildren<T>();

        /// <summary>A copy of this object, its components and children; references to objects inside it point at their copies.</summary>
        internal GameObject Clone(Transform parent)
        {
            var copies = new Dictionary<Object, Object>();
            GameObject copy = Clone(parent, copies);
            foreach (var cc in copies.Values.OfType<Component>().Where(c => !(c is Transform)))
                foreach (var f in AllFields(cc.GetType()))
                    if (f.GetValue(cc) is Object o && copies.TryGetValue(o, out Object to)) f.SetValue(cc, to);
            foreach (var cc in copies.Values.OfType<MonoBehaviour>()) cc.Invoke("Awake");
            return copy;
        }

        private GameObject Clone(Transform parent, Dictionary<Object, Object> copies)
        {
            var copy = new GameObject(name);
            copies[this] = copy;
            copies[transform] = copy.transform;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            foreach (var c in Components.Where(c => !(c is Transform)))
            {
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                foreach (var f in AllFields(c.GetType())) f.SetValue(cc, f.GetValue(c));
                cc.gameObject = copy;
                copy.Components.Add(cc);
                copies[c] = cc;
            }
            foreach (var child in transform.Children.ToArray()) child.gameObject.Clone(copy.transform, copies);
            return copy;
        }

        private static IEnumerable<FieldInfo> AllFields(Type t)
        {
            for (; t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return f;
        }
    }

    public class Component : Object
    {
        private GameObject _gameObject;
        public GameObject gameObject { get => _gameObject; internal set { _gameObject = value; name = value.name; } }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.Components.Where(c => !c.Destroyed).OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => gameObject.Components.Where(c => !c.Destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        /// <summary>
        /// Inactive children are searched too, unlike Unity's default, which skips them.
        /// </summary>
        public T[] GetComponentsInChildren<T>()
        {
            var found = new List<T>(GetComponents<T>());
            foreach (var child in transform.Children) found.AddRange(child.GetComponentsInChildren<T>());
            return found.ToArray();
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value); }
        public Transform root => _parent == null ? this : _parent.root;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        /// <summary>
        /// Fixed world axes, whereas Unity returns the transform's rotated axes.
        /// </summary>
        public Vector3 forward => new Vector3(0, 0, 1);
        public Vector3 right => new Vector3(1, 0, 0);
        public Vector3 up => new Vector3(0, 1, 0);

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = position;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays) position = world;
        }
        /// <summary>
        /// Only adds the position; Unity also applies rotation and scale, and localScale is never
        /// read here.
        /// </summary>
        public Vector3 TransformPoint(Vector3 local) => position + local;
        public Vector3 InverseTransformPoint(Vector3 world) => world - position;
        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t._parent) if (t == p) return true;
            return false;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>World-space box: centre at the transform plus <see cref="center"/>, of <see cref="size"/>.</summary>
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public Bounds bounds => new Bounds(transform.position + center, size);
    }
    public class BoxCollider : Collider { }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal MonoBehaviour Owner;
        internal object Waiting;
        internal bool Done;
    }

    public class YieldInstruction { }
    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float Until;
        public WaitForSeconds(float seconds) { Until = Time.time + seconds; }
    }
    public class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float Until;
        public WaitForSecondsRealtime(float time) { Until = Time.realtimeSinceStartup + time; }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Coroutines keep running when the owner's object is deactivated; Unity stops them then.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { Owner = this };
            co.Stack.Push(routine);
            EngineLoop.Coroutines.Add(co);
            EngineLoop.Step(co);
            return co;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Done = true; }

        internal void Invoke(string method)
        {
            for (Type t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        /// <summary>
        /// Advances only with EngineLoop frames, not with the wall clock as in Unity.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>
    /// The host's driver of simulated time: each frame moves the clock, calls Update on live
    /// behaviours that have one and resumes the coroutines that are due.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();

        public static void Frame(float deltaTime = 1f / 30f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            Time.frameCount++;
            foreach (var b in Object.FindObjectsOfType<MonoBehaviour>())
                if (b.enabled && !b.Destroyed) b.Invoke("Update");
            foreach (var co in Coroutines.ToArray()) Step(co);
            Coroutines.RemoveAll(c => c.Done);
        }

        /// <summary>Runs frames until the given number of simulated seconds has passed.</summary>
        public static void Advance(float seconds, float deltaTime = 1f / 30f)
        {
            for (float t = 0; t < seconds; t += deltaTime) Frame(deltaTime);
        }

        /// <summary>Forgets every object and coroutine: a new, empty scene.</summary>
        public static void Reset()
        {
            foreach (var o in Object.Live.ToArray()) o.Destroyed = true;
            Object.Live.Clear();
            Coroutines.Clear();
        }

        internal static void Step(Coroutine co)
        {
            if (co.Done) return;
            if (co.Owner == null) { co.Done = true; return; }
            switch (co.Waiting)
            {
                case WaitForSeconds w when Time.time < w.Until: return;
                case WaitForSecondsRealtime r when Time.realtimeSinceStartup < r.Until: return;
                case Coroutine inner when !inner.Done: return;
            }
            co.Waiting = null;
            while (co.Stack.Count > 0)
            {
                IEnumerator top = co.Stack.Peek();
                if (!top.MoveNext()) { co.Stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { co.Stack.Push(nested); continue; }
                co.Waiting = y;
                return;
            }
            co.Done = true;
        }
    }

    public static class Physics
    {
        /// <summary>The nearest enabled non-trigger collider's box the ray enters within maxDistance
        /// (a ray starting inside a box does not hit it; layers are not modelled).</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            Vector3 d = direction.normalized;
            float[] o = { origin.x, origin.y, origin.z }, dir = { d.x, d.y, d.z };
            foreach (var c in Object.FindObjectsOfType<Collider>().Where(c => c.enabled && !c.isTrigger))
            {
                Bounds b = c.bounds;
                float[] lo = { b.min.x, b.min.y, b.min.z }, hi = { b.max.x, b.max.y, b.max.z };
                float enter = float.NegativeInfinity, exit = maxDistance;
                for (int i = 0; i < 3; i++)
                {
                    if (dir[i] == 0) { if (o[i] < lo[i] || o[i] > hi[i]) enter = float.PositiveInfinity; continue; }
                    enter = Math.Max(enter, ((dir[i] > 0 ? lo[i] : hi[i]) - o[i]) / dir[i]);
                    exit = Math.Min(exit, ((dir[i] > 0 ? hi[i] : lo[i]) - o[i]) / dir[i]);
                }
                if (enter < 0 || enter > exit || (hitInfo.collider != null && enter >= hitInfo.distance)) continue;
                hitInfo = new RaycastHit { point = origin + d * enter, collider = c, distance = enter };
            }
            return hitInfo.collider != null;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public Collider collider { get; set; }
        public float distance { get; set; }
    }
}

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
    }

    public class Camera : Behaviour { }
    public class Animator : Behaviour
    {
        public readonly Dictionary<string, bool> Bools = new Dictionary<string, bool>();
        /// <summary>
        /// Does nothing, unlike Unity, which sets the trigger parameter.
        /// </summary>
        public void SetTrigger(string name) { }
        public void SetBool(string name, bool value) => Bools[name] = value;
        public bool GetBool(string name) => Bools.TryGetValue(name, out var v) && v;
    }
    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
    }
}
