// Stand-in for the Unity engine's object model: Object (fake null, deferred Destroy, Instantiate with reference remapping),
// GameObject, Component, Behaviour, MonoBehaviour, Transform hierarchy, ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        int id = ++nextId;
        string objectName = "";
        internal bool destroyed;
        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => other is Object o ? ReferenceEquals(this, o) : other == null && destroyed;
        public override int GetHashCode() => id;
        static bool Alive(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        public static void Destroy(Object obj, float t = 0f) { if (obj) EngineHost.QueueDestroy(obj, Time.time + t); }
        public static void DestroyImmediate(Object obj) { if (obj) EngineHost.DestroyNow(obj); }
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
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, true, position, rotation);

        static Object Clone(Object original, Transform parent, bool place, Vector3 position, Quaternion rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original is GameObject g ? g : original is Component c ? c.gameObject : null;
            if (source == null)
            {
                var copy = (Object)original.MemberwiseClone();
                copy.id = ++nextId;
                foreach (var f in Fields(copy.GetType(), typeof(object)))
                    if (f.GetValue(copy) is Array a) f.SetValue(copy, a.Clone());
                    else if (f.GetValue(copy) is IList l && l.GetType().IsGenericType) f.SetValue(copy, Activator.CreateInstance(l.GetType(), l));
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = CopyTree(source, map);
            root.name = source.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Value is Component comp)
                    foreach (var f in Fields(comp.GetType(), comp is Transform ? typeof(Transform) : typeof(Component))) f.SetValue(comp, Remap(f.GetValue(comp), map));
            Transform rt = root.transform;
            if (place) { rt.localPosition = position; rt.localRotation = rotation; }
            else if (!parent && source.transform.parentT != null) { rt.localPosition = source.transform.position; rt.localRotation = source.transform.rotation; }
            if (parent) rt.SetParent(parent, false);
            if (place && parent) rt.SetPositionAndRotation(position, rotation);
            if (root.activeInHierarchy) EngineHost.Activate(root);
            return map[original];
        }

        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { layer = source.layer, activeSelf = source.activeSelf };
            map[source] = go;
            Transform st = source.transform, t = st.GetType() == typeof(Transform) ? go.transform : (Transform)go.AddComponent(st.GetType());
            map[st] = t;
            t.lp = st.lp; t.lr = st.lr; t.ls = st.ls;
            foreach (var f in Fields(st.GetType(), typeof(Transform))) f.SetValue(t, f.GetValue(st));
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
                cg.transform.parentT = t;
                t.children.Add(cg.transform);
            }
            return go;
        }

        static readonly Dictionary<(Type, Type), FieldInfo[]> fieldCache = new();
        internal static FieldInfo[] Fields(Type type, Type stop)
        {
            if (fieldCache.TryGetValue((type, stop), out var cached)) return cached;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != stop && t != typeof(Object) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    list.Add(f);
            return fieldCache[(type, stop)] = list.ToArray();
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
                    if (!type.IsValueType || type.IsPrimitive || type.IsEnum || !NeedsRemap(type)) return value;
                    foreach (var f in Fields(type, typeof(object))) f.SetValue(value, Remap(f.GetValue(value), map));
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
            foreach (var f in Fields(t, typeof(object))) if (NeedsRemap(f.FieldType)) { r = true; break; }
            return remapCache[t] = r;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelf_ = true;
        public int layer;
        public Transform transform { get; private set; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { go = this };
            components.Add(transform);
            EngineHost.objects.Add(this);
        }

        public bool activeSelf { get => activeSelf_; internal set => activeSelf_ = value; }
        public bool activeInHierarchy => activeSelf_ && (transform.parentT == null || transform.parentT.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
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
            if (c is Transform t) { Replace(t); return t; }
            components.Add(c);
            EngineHost.Register(c);
            if (c is MonoBehaviour mb && activeInHierarchy) EngineHost.Enable(mb);
            return c;
        }

        // A Transform subtype (RectTransform) takes the place of the plain Transform, keeping its place in the hierarchy.
        void Replace(Transform t)
        {
            var old = transform;
            t.lp = old.lp; t.lr = old.lr; t.ls = old.ls; t.parentT = old.parentT;
            if (old.parentT != null) old.parentT.children[old.parentT.children.IndexOf(old)] = t;
            t.children.AddRange(old.children);
            foreach (var child in t.children) child.parentT = t;
            components[0] = transform = t;
            old.destroyed = true;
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
            for (var t = transform; t != null; t = t.parentT) if (t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>().radius = 0.5f;
            else if (type == PrimitiveType.Capsule) { var c = go.AddComponent<CapsuleCollider>(); c.radius = 0.5f; c.height = 2f; }
            else go.AddComponent<BoxCollider>().size = type == PrimitiveType.Plane ? new Vector3(10f, 0f, 10f) : Vector3.one;
            return go;
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go.name; set => go.name = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); result.AddRange(go.GetComponentsInChildren<T>(includeInactive)); }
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
                if (this is MonoBehaviour mb && go != null && go.activeInHierarchy && !destroyed) { if (value) EngineHost.Enable(mb); else EngineHost.Disable(mb); }
            }
        }
        public bool isActiveAndEnabled => enabled_ && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, onEnabled;
        internal int order;
        internal void ResetLifecycle() { awoken = started = onEnabled = false; }
        public Coroutine StartCoroutine(IEnumerator routine) => EngineHost.StartRoutine(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            EngineHost.Send(so, "Awake");
            EngineHost.Send(so, "OnEnable");
            return so;
        }
    }

    public class Transform : Component
    {
        internal Vector3 lp, ls = Vector3.one;
        internal Quaternion lr = Quaternion.identity;
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent => parentT;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            if (p == parentT) return;
            for (var a = p; a != null; a = a.parentT) if (a == this) throw new InvalidOperationException("Cannot parent a transform to its own child.");
            bool was = gameObject.activeInHierarchy;
            Vector3 wp = position, s = lossyScale; Quaternion wr = rotation;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                Vector3 ps = p ? p.lossyScale : Vector3.one;
                SetPositionAndRotation(wp, wr);
                ls = new Vector3(Div(s.x, ps.x), Div(s.y, ps.y), Div(s.z, ps.z));
            }
            bool now = gameObject.activeInHierarchy;
            if (was != now) { if (now) EngineHost.Activate(gameObject); else EngineHost.Deactivate(gameObject); }
        }
        static float Div(float a, float b) => b == 0f ? a : a / b;

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.children) if (c && c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = Quaternion.Normalize(value); }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 position
        {
            get => parentT != null ? parentT.TransformPoint(lp) : lp;
            set => lp = parentT != null ? parentT.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentT != null ? parentT.rotation * lr : lr;
            set => localRotation = parentT != null ? Quaternion.Inverse(parentT.rotation) * value : value;
        }
        public Vector3 lossyScale => parentT != null ? Vector3.Scale(parentT.lossyScale, ls) : ls;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Vector3 TransformPoint(Vector3 p)
        {
            p = lr * Vector3.Scale(ls, p) + lp;
            return parentT != null ? parentT.TransformPoint(p) : p;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentT != null) p = parentT.InverseTransformPoint(p);
            p = Quaternion.Inverse(lr) * (p - lp);
            return new Vector3(Div(p.x, ls.x), Div(p.y, ls.y), Div(p.z, ls.z));
        }
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    }
}
