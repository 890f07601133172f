// Stand-in for the Unity engine's objects, hierarchy, components and messages (UnityEngine), written for this
// project's tests and example: only what the mod and its host call, plus Engine.RunFrame, by which the host
// runs one frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61,
    }

    public class Object
    {
        /// <summary>Every object not yet destroyed, in the order made.</summary>
        internal static readonly List<Object> Live = new List<Object>();
        static int _lastId;

        int _id;
        bool _destroyed;
        string _name = "";

        public Object() => Register();

        void Register()
        {
            _id = ++_lastId;
            _destroyed = false;
            Live.Add(this);
        }

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        /// <summary>A copy of this object as a new live object of its own.</summary>
        internal Object Copy()
        {
            var copy = (Object)MemberwiseClone();
            copy.Register();
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
        {
            var copy = GameObject.Copy(original, null);
            copy.name = original.name + "(Clone)";
            var t = copy.transform;
            t.SetParent(parent, false);
            if (instantiateInWorldSpace)
            {
                t.position = original.transform.position;
                t.rotation = original.transform.rotation;
            }
            GameObject.Wake(copy);
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = Instantiate(original, null, false);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return copy;
        }

        /// <summary>
        /// Destroy acts at once here, like DestroyImmediate, so the object tests false straight
        /// after the call; Unity instead puts off the destruction until the end of the current
        /// frame's update loop.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.Children.ToList()) DestroyImmediate(child.gameObject);
                foreach (var c in go.Components.ToList()) Gone(c);
                go.transform.SetParent(null, false);
            }
            else if (obj is Component c)
            {
                if (c is Transform) return;
                c.gameObject.Components.Remove(c);
            }
            Gone(obj);
        }

        static void Gone(Object obj)
        {
            if (obj._destroyed) return;
            if (obj is MonoBehaviour b && b.Awoken) b.Send("OnDestroy");
            obj._destroyed = true;
            Live.Remove(obj);
        }

        /// <summary>There are no scenes to load here, so every object stays.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        // As in Unity, a destroyed object equals null and tests false.
        public static implicit operator bool(Object o) => !(o is null) && !o._destroyed;
        public static bool operator ==(Object a, Object b) => a ? b && ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => _id;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            Components.Add(new Transform { gameObject = this });
        }

        public Transform transform => (Transform)Components[0];
        public int layer { get; set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Activating sends only Awake to behaviours that have not had it; Unity also sends
        /// OnEnable on activation and OnDisable on deactivation, and this stub sends neither.
        /// </summary>
        public void SetActive(bool value)
        {
            _active = value;
            if (value) Wake(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            Components.Add(c);
            if (c is MonoBehaviour b && activeInHierarchy) b.Wake();
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        /// <summary>Its own first, then its children's, depth first; inactive ones only when asked.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.Components.OfType<T>());
            foreach (var child in go.transform.Children) Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject.Components)
                        if (c is T found) return found;
            return default;
        }

        /// <summary>A copy of the hierarchy, with copies of its components, under a parent keeping its local pose.</summary>
        internal static GameObject Copy(GameObject original, Transform parent)
        {
            var copy = new GameObject(original.name) { layer = original.layer, _active = original._active, hideFlags = original.hideFlags };
            var from = original.transform;
            var t = copy.transform;
            t.SetParent(parent, false);
            t.localPosition = from.localPosition;
            t.localRotation = from.localRotation;
            t.localScale = from.localScale;
            foreach (var c in original.Components.Skip(1))
            {
                var cc = (Component)c.Copy();
                cc.gameObject = copy;
                if (cc is MonoBehaviour b) b.Awoken = false;
                copy.Components.Add(cc);
            }
            foreach (var child in from.Children) Copy(child.gameObject, t);
            return copy;
        }

        /// <summary>Sends Awake to the behaviours that are now active and have not had it.</summary>
        internal static void Wake(GameObject go)
        {
            foreach (var b in go.GetComponentsInChildren<MonoBehaviour>()) b.Wake();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Here enabled is a plain flag: changing it sends no OnEnable or OnDisable, as Unity
        /// would.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal bool Awoken;

        internal void Wake()
        {
            if (Awoken) return;
            Awoken = true;
            Send("Awake");
        }

        /// <summary>Calls the message's method, if the behaviour's class or one it derives from has one.</summary>
        internal void Send(string message)
        {
            var type = GetType();
            if (!Messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; method == null && t != null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            method?.Invoke(this, null);
        }
    }

    /// <summary>The host's side of the engine: what runs the frames.</summary>
    public static class Engine
    {
        /// <summary>Runs one frame: the frame count moves on and every enabled, active behaviour gets Update.</summary>
        public static void RunFrame()
        {
            Time.frameCount++;
            // Each frame sends only Update; Unity also sends Start before a behaviour's first
            // Update and LateUpdate after every Update, and behaviours here never get either.
            foreach (var b in Object.Live.OfType<MonoBehaviour>().ToList())
                if (b && b.Awoken && b.enabled && b.gameObject.activeInHierarchy) b.Send("Update");
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => _parent;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            var (at, turn, scale) = (position, rotation, lossyScale);
            _parent?.Children.Remove(this);
            _parent = parent;
            parent?.Children.Add(this);
            if (!worldPositionStays) return;
            position = at;
            rotation = turn;
            var above = parent == null ? Vector3.one : parent.lossyScale;
            localScale = new Vector3(scale.x / above.x, scale.y / above.y, scale.z / above.z);
        }

        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        /// <summary>
        /// Only a direct child with exactly that name matches; Unity's Find also takes a
        /// slash-separated path to reach deeper descendants.
        /// </summary>
        public Transform Find(string n) => Children.FirstOrDefault(c => c.name == n);

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t._parent)
                if (t == parent) return true;
            return false;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            var inParent = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent == null ? inParent : _parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var inParent = _parent == null ? p : _parent.InverseTransformPoint(p);
            var unturned = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(unturned.x / localScale.x, unturned.y / localScale.y, unturned.z / localScale.z);
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;
    }
}
