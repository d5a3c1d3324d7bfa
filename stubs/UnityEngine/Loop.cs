// Stand-in for the Unity engine's player loop and globals: EngineHost (the frame the host steps), Time, Input, KeyCode,
// Application, Screen, coroutines with WaitForSeconds, DefaultExecutionOrder, SerializeField.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// EngineHost.Step runs one frame: key edges, Start, fixed steps, Update, coroutines,
    /// LateUpdate, OnGUI, OnRenderImage, then deferred destroys, with messages found by reflection
    /// and ordered by DefaultExecutionOrder.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order) { this.order = order; }
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public sealed class WaitForSeconds { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }

    // A message that returns IEnumerator (IEnumerator Start) runs as a coroutine; it yields null or WaitForSeconds.
    sealed class Coroutine
    {
        readonly MonoBehaviour owner;
        readonly IEnumerator routine;
        internal bool done;
        int resumeFrame;
        float resumeTime;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; }

        internal void Advance()
        {
            if (!owner || !owner.gameObject.activeInHierarchy) { done = true; return; }
            if (done || Time.frameCount < resumeFrame || Time.time < resumeTime) return;
            try { done = !routine.MoveNext(); }
            catch (Exception e) { EngineHost.Report(e); done = true; return; }
            resumeFrame = Time.frameCount + 1;
            // Only WaitForSeconds delays past the next frame; any other yielded value, a nested
            // IEnumerator or WaitForFixedUpdate included, resumes one frame later, whereas Unity
            // waits for a nested coroutine to finish.
            if (routine.Current is WaitForSeconds w) resumeTime = Time.time + w.seconds;
        }
    }

    public static class Time
    {
        internal static double frameTime, fixedNow;
        internal static float frameDelta;
        internal static bool inFixed;
        public static float time => (float)(inFixed ? fixedNow : frameTime);
        public static float deltaTime => inFixed ? fixedDeltaTime : frameDelta;
        public static float fixedTime => (float)fixedNow;
        /// <summary>
        /// Fixed at 0.02, Unity's default, which Unity lets scripts change.
        /// </summary>
        public static float fixedDeltaTime => 0.02f;
        // Nothing scales or pauses time here.
        public static float unscaledTime => (float)frameTime;
        public static float timeScale => 1f;
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode
    {
        // Every letter and digit, so a move key set in the .cfg can be any of them.
        Space = 32, Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, LeftShift = 304, Mouse0 = 323, Mouse1
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new(), pendingDown = new(), down = new();
        public static void SetKey(KeyCode key, bool isDown)
        {
            if (!isDown) held.Remove(key);
            else if (held.Add(key)) pendingDown.Add(key);
        }
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        internal static void NextFrame()
        {
            down.Clear();
            down.UnionWith(pendingDown);
            pendingDown.Clear();
        }
    }

    public static class Application
    {
        /// <summary>
        /// Always true here; Unity reports whether the player window has focus.
        /// </summary>
        public static bool isFocused => true;
    }

    public static class Screen
    {
        /// <summary>
        /// Screen size is fixed at 1920x1080 here; Unity reports the actual window or display size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class EngineHost
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> routines = new List<Coroutine>();
        internal static readonly List<Object> doomed = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        public static void Step(float deltaTime)
        {
            Time.frameCount++;
            Time.frameDelta = deltaTime;
            Time.frameTime += deltaTime;
            Input.NextFrame();
            StartPending();
            // Catch-up has no cap: a long deltaTime runs every due fixed step, where Unity limits
            // them by its maximum allowed timestep.
            while (Time.fixedNow + Time.fixedDeltaTime <= Time.frameTime + 1e-6)
            {
                Time.fixedNow += Time.fixedDeltaTime;
                Time.inFixed = true;
                try { StartPending(); Broadcast("FixedUpdate"); }
                finally { Time.inFixed = false; }
            }
            StartPending();
            Broadcast("Update");
            foreach (var r in routines.ToArray()) r.Advance();
            routines.RemoveAll(r => r.done);
            Broadcast("LateUpdate");
            FrameRecord.BeginFrame();
            Broadcast("OnGUI");
            // OnRenderImage runs after OnGUI and gets new screen-sized textures each frame; in
            // Unity, rendering, OnRenderImage included, comes before OnGUI.
            foreach (var b in Live())
            {
                var cam = b.GetComponent<Camera>();
                if (cam && cam.enabled && b.isActiveAndEnabled && Method(b.GetType(), "OnRenderImage") != null)
                    Send(b, "OnRenderImage", new RenderTexture(Screen.width, Screen.height, 24), new RenderTexture(Screen.width, Screen.height, 24));
            }
            var now = doomed.ToArray();
            doomed.Clear();
            foreach (var d in now) if (d) DestroyNow(d);
        }

        internal static void Report(Exception e) => Console.Error.WriteLine("Exception: " + e);

        static MonoBehaviour[] Live() => behaviours.ToArray();

        static void Broadcast(string message)
        {
            foreach (var b in Live())
                if (b.started && b.onEnabled && b && Method(b.GetType(), message) != null) Send(b, message);
        }

        static void StartPending()
        {
            foreach (var b in Live())
                if (!b.started && b.onEnabled && b) { b.started = true; Send(b, "Start"); }
        }

        static MethodInfo Method(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out var m)) return m;
            int argc = name == "OnRenderImage" ? 2 : 0;
            for (var t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var candidate in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (candidate.Name == name && candidate.GetParameters().Length == argc) { m = candidate; break; }
            return messages[(type, name)] = m;
        }

        static void Send(MonoBehaviour target, string message, params object[] args)
        {
            var m = Method(target.GetType(), message);
            if (m == null) return;
            try
            {
                var result = m.Invoke(target, args.Length > 0 ? args : null);
                if (result is IEnumerator routine) StartRoutine(target, routine);
            }
            catch (Exception e) { Report(e is TargetInvocationException t ? t.InnerException : e); }
        }

        internal static void Register(Component c)
        {
            if (c is Collider col) Physics.all.Add(col);
            if (c is not MonoBehaviour b) return;
            b.order = b.GetType().GetCustomAttribute<DefaultExecutionOrderAttribute>()?.order ?? 0;
            int i = behaviours.Count;
            while (i > 0 && behaviours[i - 1].order > b.order) i--;
            behaviours.Insert(i, b);
        }

        internal static void Enable(MonoBehaviour b)
        {
            if (!b.awoken) { b.awoken = true; Send(b, "Awake"); }
            if (b && b.enabled && !b.onEnabled && b.go.activeInHierarchy) { b.onEnabled = true; Send(b, "OnEnable"); }
        }

        internal static void Disable(MonoBehaviour b)
        {
            if (!b.onEnabled) return;
            b.onEnabled = false;
            Send(b, "OnDisable");
        }

        static void Walk(GameObject go, Action<MonoBehaviour> action, bool activeOnly, bool root = true)
        {
            if (activeOnly && !root && !go.activeSelf) return;
            foreach (var c in go.components.ToArray()) if (c is MonoBehaviour b && !b.destroyed) action(b);
            foreach (var child in go.transform.children.ToArray()) Walk(child.gameObject, action, activeOnly, false);
        }

        internal static void Activate(GameObject go) => Walk(go, Enable, true);
        internal static void Deactivate(GameObject go) => Walk(go, Disable, true);

        static void StartRoutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            routines.Add(c);
            c.Advance();
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    if (go.activeInHierarchy) Deactivate(go);
                    Walk(go, b => { if (b.awoken) Send(b, "OnDestroy"); }, false);
                    go.transform.parent?.children.Remove(go.transform);
                    Kill(go);
                    break;
                case Component c:
                    if (c is MonoBehaviour b) { Disable(b); if (b.awoken) Send(b, "OnDestroy"); behaviours.Remove(b); }
                    c.gameObject.components.Remove(c);
                    c.destroyed = true;
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        static void Kill(GameObject go)
        {
            go.destroyed = true;
            objects.Remove(go);
            foreach (var c in go.components) { c.destroyed = true; if (c is MonoBehaviour b) behaviours.Remove(b); }
            foreach (var child in go.transform.children) Kill(child.gameObject);
        }
    }
}
