// Stand-in for the Unity engine's player loop and globals: EngineHost (the frame the host steps), Time, Input, KeyCode,
// Application, Screen, Debug, coroutines and their yield instructions, DefaultExecutionOrder, SerializeField.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order) { this.order = order; }
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done, endOfFrame;
        internal int resumeFrame;
        internal float resumeTime;
        internal Coroutine waitFor;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        internal void Advance()
        {
            while (!done)
            {
                if (!owner || !owner.gameObject.activeInHierarchy) { done = true; return; }
                if (waitFor != null && !waitFor.done || Time.frameCount < resumeFrame || Time.time < resumeTime) return;
                waitFor = null; resumeTime = 0f; endOfFrame = false;
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (!more) { stack.Pop(); if (stack.Count == 0) done = true; continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: stack.Push(nested); break;
                    case Coroutine c: waitFor = c; resumeFrame = Time.frameCount + 1; return;
                    case WaitForSeconds w: resumeTime = Time.time + w.seconds; resumeFrame = Time.frameCount + 1; return;
                    case WaitForEndOfFrame: endOfFrame = true; resumeFrame = Time.frameCount; return;
                    default: resumeFrame = Time.frameCount + 1; return;
                }
            }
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
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Pause = 19, Escape = 27, Space = 32, Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9, Semicolon = 59, Equals = 61,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        CapsLock = 301, RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5, JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new(), pendingDown = new(), pendingUp = new(), down = new(), up = new();
        public static void SetKey(KeyCode key, bool isDown)
        {
            if (isDown && held.Add(key)) pendingDown.Add(key);
            else if (!isDown && held.Remove(key)) pendingUp.Add(key);
        }
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        internal static void NextFrame()
        {
            down.Clear(); up.Clear();
            down.UnionWith(pendingDown); up.UnionWith(pendingUp);
            pendingDown.Clear(); pendingUp.Clear();
        }
        internal static void Reset() { held.Clear(); pendingDown.Clear(); pendingUp.Clear(); down.Clear(); up.Clear(); }
    }

    public static class Application
    {
        public static bool isFocused => true;
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogException(Exception e) => Console.Error.WriteLine("Exception: " + e);
    }

    public static class EngineHost
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> routines = new List<Coroutine>();
        static readonly List<(Object obj, float at)> doomed = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        public static void Step(float deltaTime)
        {
            Time.frameCount++;
            Time.unscaledTime += deltaTime;
            Time.frameDelta = deltaTime * Time.timeScale;
            Time.frameTime += Time.frameDelta;
            Input.NextFrame();
            WakePending();
            StartPending();
            while (Time.fixedNow + Time.fixedDeltaTime <= Time.frameTime + 1e-6)
            {
                Time.fixedNow += Time.fixedDeltaTime;
                Time.inFixed = true;
                try { StartPending(); Broadcast("FixedUpdate"); }
                finally { Time.inFixed = false; }
            }
            StartPending();
            Broadcast("Update");
            RunRoutines(false);
            Broadcast("LateUpdate");
            FrameRecord.BeginFrame();
            Broadcast("OnGUI");
            foreach (var b in Live())
            {
                var cam = b.GetComponent<Camera>();
                if (cam && cam.enabled && b.isActiveAndEnabled && Method(b.GetType(), "OnRenderImage") != null)
                    Send(b, "OnRenderImage", new RenderTexture(Screen.width, Screen.height, 24), new RenderTexture(Screen.width, Screen.height, 24));
            }
            RunRoutines(true);
            foreach (var d in doomed.ToArray()) if (d.at <= Time.time) { doomed.Remove(d); if (d.obj) DestroyNow(d.obj); }
        }

        public static void Reset()
        {
            foreach (var go in objects.ToArray()) if (go && go.transform.parentT == null) { try { DestroyNow(go); } catch (Exception e) { Debug.LogException(e); } }
            objects.Clear(); behaviours.Clear(); routines.Clear(); doomed.Clear(); Physics.all.Clear();
            Time.frameTime = Time.fixedNow = 0; Time.frameDelta = 0f;
            Time.unscaledTime = 0f;
            Time.frameCount = 0; Time.timeScale = 1f; Time.fixedDeltaTime = 0.02f; Time.inFixed = false;
            Input.Reset();
        }

        static MonoBehaviour[] Live() => behaviours.ToArray();

        static void Broadcast(string message)
        {
            foreach (var b in Live())
                if (b.started && b.onEnabled && b && Method(b.GetType(), message) != null) Send(b, message);
        }

        static void WakePending()
        {
            foreach (var b in Live()) if (b && b.go.activeInHierarchy && (!b.awoken || b.enabled && !b.onEnabled)) Enable(b);
        }

        static void StartPending()
        {
            foreach (var b in Live())
                if (!b.started && b.onEnabled && b) { b.started = true; Send(b, "Start"); }
        }

        static void RunRoutines(bool endOfFrame)
        {
            foreach (var r in routines.ToArray()) if (r.endOfFrame == endOfFrame) r.Advance();
            routines.RemoveAll(r => r.done);
        }

        internal static MethodInfo Method(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out var m)) return m;
            int argc = name == "OnRenderImage" ? 2 : 0;
            for (var t = type; t != null && m == null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                foreach (var candidate in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (candidate.Name == name && !candidate.IsGenericMethod && candidate.GetParameters().Length == argc) { m = candidate; break; }
            return messages[(type, name)] = m;
        }

        internal static void Send(object target, string message, params object[] args)
        {
            var m = Method(target.GetType(), message);
            if (m == null) return;
            try
            {
                var result = m.Invoke(target, args.Length > 0 ? args : null);
                if (result is IEnumerator routine && target is MonoBehaviour mb) StartRoutine(mb, routine);
            }
            catch (Exception e) { Debug.LogException(e is TargetInvocationException t ? t.InnerException : e); }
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
        internal static void Deactivate(GameObject go) => Walk(go, b => { Disable(b); StopRoutines(b); }, true);

        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            routines.Add(c);
            c.Advance();
            return c;
        }

        internal static void StopRoutines(MonoBehaviour owner) { foreach (var r in routines) if (r.owner == (object)owner) r.done = true; }

        internal static void QueueDestroy(Object obj, float at) => doomed.Add((obj, at));

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    if (go.activeInHierarchy) Deactivate(go);
                    Walk(go, b => { if (b.awoken) { StopRoutines(b); Send(b, "OnDestroy"); } }, false);
                    go.transform.parentT?.children.Remove(go.transform);
                    Kill(go);
                    break;
                case Transform: break;
                case Component c:
                    if (c is MonoBehaviour b) { Disable(b); StopRoutines(b); if (b.awoken) Send(b, "OnDestroy"); behaviours.Remove(b); }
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
