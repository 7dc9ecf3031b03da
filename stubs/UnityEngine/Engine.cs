// A plain stand-in for Unity's player loop, time, input and log, written so the mod runs here; not the real thing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Networking;

namespace UnityEngine
{
    /// <summary>The host's handle on the frame loop: Step runs one frame.</summary>
    public static class Engine
    {
        /// <summary>The awake behaviours, in [DefaultExecutionOrder] order, then the order they woke in.</summary>
        static readonly List<MonoBehaviour> behaviours = new();
        static readonly List<(Object target, float at)> pending = new();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new();
        static float fixedAccumulator;

        public static void Step(float seconds) => NetworkPeer.As(NetworkPeer.Host, () => Frame(seconds));

        static void Frame(float seconds)
        {
            Time.unscaledDeltaTime = seconds;
            Time.deltaTime = seconds * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.frameCount++;
            fixedAccumulator += Time.deltaTime;
            while (fixedAccumulator >= Time.fixedDeltaTime - 1e-6f)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                var delta = Time.deltaTime; Time.deltaTime = Time.fixedDeltaTime;
                Phase("FixedUpdate");
                Time.deltaTime = delta;
            }
            Phase("Update");
            Phase("LateUpdate");
            foreach (var drawn in GUI.drawn.Values) drawn.Clear();
            Event.current = new Event { type = EventType.Repaint };
            Phase("OnGUI");
            foreach (var item in pending.Where(p => p.at <= Time.time).ToList()) { pending.Remove(item); if (item.target) DestroyNow(item.target); }
            Input.EndFrame();
        }

        /// <summary>Destroys every scene object that was not kept with DontDestroyOnLoad.</summary>
        public static void Reset()
        {
            foreach (var go in GameObject.all.Where(g => g.transform.parent is null && !g.persistent).ToList()) DestroyNow(go);
            pending.Clear();
        }

        static void Phase(string name)
        {
            foreach (var b in behaviours.ToList()) if (!b.started && b.isActiveAndEnabled) { b.started = true; Call(b, "Start"); }
            var list = behaviours.Where(b => b.isActiveAndEnabled).ToList();
            foreach (var b in list) if (b.isActiveAndEnabled) Call(b, name);
            var remote = NetworkPeer.Remote;
            if (remote == null) return;
            var previous = NetworkPeer.Current;
            NetworkPeer.Current = remote;
            try { foreach (var b in list) if (b.isActiveAndEnabled && NetworkIdentity.OwnerOf(b.gameObject) == remote) Call(b, name); }
            finally { NetworkPeer.Current = previous; }
        }

        static readonly Dictionary<Type, int> orders = new();
        static int Order(MonoBehaviour b) =>
            orders.TryGetValue(b.GetType(), out var order) ? order : orders[b.GetType()] = b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;

        internal static void Call(MonoBehaviour b, string name)
        {
            var key = (b.GetType(), name);
            if (!methods.TryGetValue(key, out var method))
            {
                for (var t = b.GetType(); method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                methods[key] = method;
            }
            if (method == null) return;
            try { method.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Awaken(Component c)
        {
            if (c is not MonoBehaviour m || m.awoken || m.destroyed) return;
            m.awoken = true;
            var order = Order(m);
            var at = behaviours.FindLastIndex(b => Order(b) <= order);
            behaviours.Insert(at + 1, m);
            Call(m, "Awake");
            if (m.enabled && m.gameObject.activeInHierarchy && !m.destroyed) Call(m, "OnEnable");
        }

        internal static void Activate(GameObject go) { if (go.activeInHierarchy) ActivationChanged(go, true); }

        internal static void ActivationChanged(GameObject go, bool nowActive)
        {
            foreach (var c in go.components.ToList())
            {
                if (c is not MonoBehaviour m || m.destroyed) continue;
                if (nowActive) { if (!m.awoken) Awaken(m); else if (m.enabled) Call(m, "OnEnable"); }
                else if (m.awoken && m.enabled) Call(m, "OnDisable");
            }
            foreach (var child in go.transform.children.ToList())
                if (child.gameObject.active) ActivationChanged(child.gameObject, nowActive);
        }

        internal static void ScheduleDestroy(Object obj, float t) => pending.Add((obj, Time.time + Math.Max(0f, t)));

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy) ActivationChanged(go, false);
                DestroyTree(go);
                go.transform.SetParentRaw(null);
            }
            else if (obj is Component c && c is not Transform)
            {
                if (c is MonoBehaviour m && m.awoken && m.enabled && m.gameObject.activeInHierarchy) Call(m, "OnDisable");
                Finish(c);
                c.gameObject.components.Remove(c);
            }
            else obj.destroyed = true;
        }

        static void DestroyTree(GameObject go)
        {
            foreach (var c in go.components.ToList()) Finish(c);
            foreach (var child in go.transform.children.ToList()) DestroyTree(child.gameObject);
            go.destroyed = go.transform.destroyed = true;
            GameObject.all.Remove(go);
        }

        static void Finish(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour m && m.awoken) { Call(m, "OnDestroy"); behaviours.Remove(m); }
            c.destroyed = true;
        }
    }

    public static class Time
    {
        /// <summary>
        /// Here fixedDeltaTime starts at 1/60 of a second, so FixedUpdate runs sixty times per
        /// simulated second. Unity's default fixed timestep is 0.02 seconds, which gives fifty.
        /// </summary>
        public static float time, deltaTime, unscaledDeltaTime, timeScale = 1f, fixedDeltaTime = 1f / 60f;
        public static int frameCount;
    }

    public enum KeyCode
    {
        None, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public static class Input
    {
        static readonly Dictionary<NetworkPeer, HashSet<KeyCode>> down = new();
        static HashSet<KeyCode> Keys => down.TryGetValue(NetworkPeer.Current, out var set) ? set : down[NetworkPeer.Current] = new();

        /// <summary>The side this process plays presses a key for the next frame; keys pressed together are held together.</summary>
        public static void Press(KeyCode key) => Keys.Add(key);
        internal static void EndFrame() { foreach (var set in down.Values) set.Clear(); }
        /// <summary>
        /// GetKeyDown and GetKey read the same set, and EndFrame empties that set every frame, so a
        /// key counts as held only in frames where it was pressed. In Unity, GetKey stays true for
        /// as long as the key is held, while GetKeyDown is true only in the frame the key goes
        /// down.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => Keys.Contains(key);
        public static bool GetKey(KeyCode key) => Keys.Contains(key);
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.Error.WriteLine(message);
        public static void LogException(Exception e) => Console.Error.WriteLine(e);
    }
}
