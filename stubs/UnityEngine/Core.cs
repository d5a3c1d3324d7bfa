// Stand-in for the Unity engine's object model: Object (fake null, deferred Destroy, Instantiate with reference remapping),
// GameObject, Component, Behaviour, MonoBehaviour, Transform hierarchy, ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Mimics Unity's object model on plain C# objects. Each GameObject and added component is
    /// registered with EngineHost, Destroy only queues an object there, and activation and enable
    /// changes are passed to EngineHost. Instantiate copies a GameObject tree, then points every
    /// field of the copied components that refers into the original tree at the matching copy.
    /// </summary>
    public class Object
    {
        static int nextId;
        int id = ++nextId;
        string objectName = "";
        internal bool destroyed;
        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => id;
        static bool Alive(Object o) => o is not null && !o.destroyed;
        /// <summary>
        /// Two different destroyed objects compare equal here, since both count as null; Unity
        /// compares them by instance ID, so they stay unequal.
        /// </summary>
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        public static void Destroy(Object obj) { if (obj) EngineHost.doomed.Add(obj); }
        /// <summary>
        /// Does nothing here, unlike Unity, which keeps the object through scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var go in EngineHost.objects.ToArray())
                if (go && go.activeInHierarchy) foreach (var c in go.components) if (c is T t && c) found.Add(t);
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, position, rotation);

        static Object Clone(Object original, Transform parent, bool place, Vector3 position, Quaternion rotation)
        {
            // A component passed here is copied alone: the copy still points at the original's
            // GameObject but is not among its components, unlike Unity, which copies the whole
            // GameObject and returns the copy's matching component.
            if (original is not GameObject source)
            {
                // Callers copy game objects and meshes; a mesh's setters store fresh arrays, so the copy may share the old ones.
                var copy = (Object)original.MemberwiseClone();
                copy.id = ++nextId;
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject root = CopyTree(source, map);
            root.name = source.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Value is Component comp and not Transform)
                    foreach (var f in Fields(comp.GetType())) f.SetValue(comp, Remap(f.GetValue(comp), map));
            Transform rt = root.transform;
            if (place) { rt.localPosition = position; rt.localRotation = rotation; }
            if (parent) rt.SetParent(parent, false);
            if (root.activeInHierarchy) EngineHost.Activate(root);
            return root;
        }

        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { layer = source.layer, activeSelf_ = source.activeSelf_ };
            map[source] = go;
            Transform st = source.transform, t = go.transform;
            map[st] = t;
            t.localPosition_ = st.localPosition_; t.localRotation_ = st.localRotation_; t.localScale_ = st.localScale_;
            foreach (var c in source.components)
            {
                if (c is Transform || !c) continue;
                var copy = (Component)c.MemberwiseClone();
                copy.id = ++nextId; copy.go = go;
                if (copy is MonoBehaviour mb) mb.ResetLifecycle();
                go.components.Add(copy);
                map[c] = copy;
                EngineHost.Register(copy);
            }
            foreach (var child in st.children)
            {
                if (!child) continue;
                var cg = CopyTree(child.gameObject, map);
                cg.transform.parent = t;
                t.children.Add(cg.transform);
            }
            return go;
        }

        // The fields a copy remaps: those of a struct, or those a component's classes declare below Object.
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new();
        static FieldInfo[] Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out var cached)) return cached;
            var list = new List<FieldInfo>();
            for (var t = type; t != typeof(Object) && t != typeof(ValueType); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            return fieldCache[type] = list.ToArray();
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case Array a:
                    var arr = (Array)a.Clone();
                    if (NeedsRemap(a.GetType().GetElementType())) for (int i = 0; i < arr.Length; i++) arr.SetValue(Remap(arr.GetValue(i), map), i);
                    return arr;
                case IList l when l.GetType().IsGenericType && l.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var list = (IList)Activator.CreateInstance(l.GetType(), l.Count);
                    bool deep = NeedsRemap(l.GetType().GetGenericArguments()[0]);
                    foreach (var item in l) list.Add(deep ? Remap(item, map) : item);
                    return list;
                case IEnumerable when value.GetType().Namespace == "System.Collections.Generic":
                    try { return Activator.CreateInstance(value.GetType(), value); } catch (MissingMethodException) { return value; }
                default:
                    var type = value.GetType();
                    if (!type.IsValueType || !NeedsRemap(type)) return value;
                    foreach (var f in Fields(type)) f.SetValue(value, Remap(f.GetValue(value), map));
                    return value;
            }
        }

        static readonly Dictionary<Type, bool> remapCache = new();
        static bool NeedsRemap(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return false;
            if (!t.IsValueType) return true;
            if (remapCache.TryGetValue(t, out var r)) return r;
            remapCache[t] = false;
            foreach (var f in Fields(t)) if (NeedsRemap(f.FieldType)) { r = true; break; }
            return remapCache[t] = r;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelf_ = true;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { go = this };
            components.Add(transform);
            EngineHost.objects.Add(this);
        }

        public bool activeSelf => activeSelf_;
        public bool activeInHierarchy => activeSelf_ && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // A destroyed object ignores the call here, where Unity throws.
            if (activeSelf_ == value || destroyed) return;
            bool was = activeInHierarchy;
            activeSelf_ = value;
            if (was != activeInHierarchy) { if (value) EngineHost.Activate(this); else EngineHost.Deactivate(this); }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        internal Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            EngineHost.Register(c);
            if (c is MonoBehaviour mb && activeInHierarchy) EngineHost.Enable(mb);
            return c;
        }

        public T GetComponent<T>() { foreach (var c in components) if (c is T t && c) return t; return default; }
        public T[] GetComponents<T>() { var l = new List<T>(); foreach (var c in components) if (c is T t && c) l.Add(t); return l.ToArray(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { var a = GetComponentsInChildren<T>(includeInactive); return a.Length > 0 ? a[0] : default; }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var l = new List<T>(); Collect(this, l, includeInactive); return l.ToArray(); }
        static void Collect<T>(GameObject g, List<T> into, bool includeInactive)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            foreach (var c in g.components) if (c is T t && c) into.Add(t);
            foreach (var child in g.transform.children.ToArray()) if (child) Collect(child.gameObject, into, includeInactive);
        }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent) if (t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }

        // The sphere's collider is a capsule as tall as it is wide.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            go.AddComponent<CapsuleCollider>().height = 1f;
            return go;
        }
    }

    public enum PrimitiveType { Sphere }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); result.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        bool enabled_ = true;
        public bool enabled
        {
            get => enabled_;
            set
            {
                if (enabled_ == value) return;
                enabled_ = value;
                if (this is MonoBehaviour mb && go.activeInHierarchy && !destroyed) { if (value) EngineHost.Enable(mb); else EngineHost.Disable(mb); }
            }
        }
        public bool isActiveAndEnabled => enabled_ && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, onEnabled;
        internal int order;
        internal void ResetLifecycle() { awoken = started = onEnabled = false; }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only constructs the object here; Unity also calls Awake and OnEnable on it and does not
        /// demand a public parameterless constructor.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Transform : Component
    {
        internal Vector3 localPosition_, localScale_ = Vector3.one;
        internal Quaternion localRotation_ = Quaternion.identity;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; internal set; }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        // Every caller keeps the local pose (worldPositionStays false).
        public void SetParent(Transform p, bool worldPositionStays)
        {
            // worldPositionStays is ignored, so the local pose is kept even when it is true; Unity
            // would then change the local values to keep the world pose.
            if (p == parent) return;
            bool was = gameObject.activeInHierarchy;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            bool now = gameObject.activeInHierarchy;
            if (was != now) { if (now) EngineHost.Activate(gameObject); else EngineHost.Deactivate(gameObject); }
        }
        static float Div(float a, float b) => b == 0f ? a : a / b;

        public Vector3 localPosition { get => localPosition_; set => localPosition_ = value; }
        public Quaternion localRotation { get => localRotation_; set => localRotation_ = Quaternion.Normalize(value); }
        public Vector3 localScale { get => localScale_; set => localScale_ = value; }
        public Vector3 position
        {
            get => parent != null ? parent.TransformPoint(localPosition_) : localPosition_;
            set => localPosition_ = parent != null ? parent.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parent != null ? parent.rotation * localRotation_ : localRotation_;
            set => localRotation = parent != null ? Quaternion.Inverse(parent.rotation) * value : value;
        }
        public Vector3 lossyScale => parent != null ? Vector3.Scale(parent.lossyScale, localScale_) : localScale_;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Vector3 TransformPoint(Vector3 p)
        {
            p = localRotation_ * Vector3.Scale(localScale_, p) + localPosition_;
            return parent != null ? parent.TransformPoint(p) : p;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parent != null) p = parent.InverseTransformPoint(p);
            p = Quaternion.Inverse(localRotation_) * (p - localPosition_);
            return new Vector3(Div(p.x, localScale_.x), Div(p.y, localScale_.y), Div(p.z, localScale_.z));
        }
    }
}
