// Stand-in for Unity's player loop (Host.Loop, stand-in only), the lifecycle messages it sends
// (Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy), Time and Debug.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Host
{
    public static partial class Loop
    {
        public const float FrameTime = 0.02f;

        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<(UnityEngine.Object obj, float due)> pendingDestroys = new List<(UnityEngine.Object, float)>();

        internal static void ScheduleDestroy(UnityEngine.Object obj, float delay)
        {
            pendingDestroys.Add((obj, Time.time + Math.Max(0f, delay)));
        }

        // Runs one frame of 0.02 s.
        public static void Step()
        {
            DestroyDue();
            Time.frameCount++;
            Time.time += FrameTime;
            Time.fixedTime = Time.time;

            MonoBehaviour[] all = behaviours.ToArray();
            foreach (MonoBehaviour b in all)
            {
                if (Runs(b) && !b.started)
                {
                    b.started = true;
                    Lifecycle.Send(b, "Start");
                }
            }
            // FixedUpdate runs exactly once per Step, unlike Unity, which runs it zero or more
            // times per frame depending on how much time has passed.
            Phase(all, "FixedUpdate");
            Phase(all, "Update");
            foreach (MonoBehaviour b in all) ResumeCoroutines(b, false);
            Phase(all, "LateUpdate");
            foreach (MonoBehaviour b in all) ResumeCoroutines(b, true);

            DestroyDue();
        }

        // Destroys asked for between frames take effect before the next frame starts anything.
        private static void DestroyDue()
        {
            foreach (var d in pendingDestroys.ToArray())
            {
                if (Time.time + 1e-5f < d.due) continue;
                pendingDestroys.Remove(d);
                if (d.obj) d.obj.DestroyNow();
            }
            behaviours.RemoveAll(b => b.destroyed);
        }

        // Runs frames until that much time has passed.
        public static void Run(float seconds)
        {
            int steps = (int)Math.Ceiling(seconds / FrameTime - 1e-3);
            for (int i = 0; i < steps; i++) Step();
        }

        private static bool Runs(MonoBehaviour b) => !b.destroyed && b.enabled && b.gameObject.live;

        private static void Phase(MonoBehaviour[] all, string message)
        {
            foreach (MonoBehaviour b in all)
            {
                if (b.started && Runs(b)) Lifecycle.Send(b, message);
            }
        }

        private static void ResumeCoroutines(MonoBehaviour b, bool endOfFrame)
        {
            if (b.coroutines.Count == 0 || b.destroyed) return;
            foreach (Coroutine co in b.coroutines.ToArray())
            {
                if (co.Ready(endOfFrame) && !b.destroyed) co.Advance();
            }
        }
    }
}

namespace UnityEngine
{
    // Creation, activation and destruction of components, and the messages sent to them.
    internal static class Lifecycle
    {
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; t != null && found == null; t = t.BaseType)
            {
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            }
            methods[(type, name)] = found;
            return found;
        }

        internal static void Send(object target, string message)
        {
            MethodInfo m = FindMethod(target.GetType(), message);
            if (m == null) return;
            try
            {
                object r = m.Invoke(target, null);
                if (r is IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        internal static Component Create(Type type, GameObject go)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.BindTo(go);
            if (c is MonoBehaviour mb) Host.Loop.behaviours.Add(mb);
            return c;
        }

        // The object became (or was added as) part of the live hierarchy: Awake, then OnEnable.
        internal static void Activate(Component c)
        {
            if (!(c is Behaviour b) || b.destroyed) return;
            if (!b.awoken)
            {
                b.awoken = true;
                Send(b, "Awake");
            }
            if (!b.destroyed && b.gameObject.live && b.enabled && !b.enabledCalled)
            {
                b.enabledCalled = true;
                Send(b, "OnEnable");
            }
        }

        internal static void Deactivate(Component c)
        {
            if (!(c is Behaviour b)) return;
            if (b.enabledCalled)
            {
                b.enabledCalled = false;
                Send(b, "OnDisable");
            }
            if (b is MonoBehaviour mb) mb.StopAllCoroutines();
        }

        internal static void SyncEnabled(Behaviour b)
        {
            if (b.enabled)
            {
                Activate(b);
            }
            else if (b.enabledCalled)
            {
                b.enabledCalled = false;
                Send(b, "OnDisable");
            }
        }

        // Recomputes activeInHierarchy below go and sends the messages for what changed.
        internal static void Refresh(GameObject go)
        {
            Transform parent = go.transform.parentRaw;
            Propagate(go, parent == null || parent.gameObject.live);
        }

        private static void Propagate(GameObject go, bool parentLive)
        {
            if (go.destroyed) return;
            bool now = parentLive && go.m_Active;
            if (now != go.live)
            {
                go.live = now;
                foreach (Component c in go.components.ToArray())
                {
                    if (c.destroyed) continue;
                    if (now) Activate(c);
                    else Deactivate(c);
                    if (go.live != now || go.destroyed) return;
                }
            }
            foreach (Transform child in go.transform.children.ToArray()) Propagate(child.gameObject, go.live);
        }

        private static void Collect(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (Transform child in go.transform.children) Collect(child.gameObject, into);
        }

        internal static void DestroyTree(GameObject go)
        {
            if (go.destroyed) return;
            var tree = new List<GameObject>();
            Collect(go, tree);
            foreach (GameObject g in tree)
            {
                if (!g.live) continue;
                foreach (Component c in g.components.ToArray()) Deactivate(c);
            }
            foreach (GameObject g in tree)
            {
                foreach (Component c in g.components.ToArray())
                {
                    if (c is Behaviour b && b.awoken && !b.destroyed) Send(b, "OnDestroy");
                }
            }
            go.transform.parentRaw?.children.Remove(go.transform);
            foreach (GameObject g in tree)
            {
                g.destroyed = true;
                g.live = false;
                foreach (Component c in g.components)
                {
                    c.destroyed = true;
                    if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                }
            }
            GameObject.all.RemoveAll(g => g.destroyed);
        }

        internal static void DestroyComponent(Component c)
        {
            if (c.gameObject.live) Deactivate(c);
            if (c is Behaviour b && b.awoken) Send(b, "OnDestroy");
            c.destroyed = true;
            c.gameObject.components.Remove(c);
            if (c is MonoBehaviour mb) mb.StopAllCoroutines();
        }
    }

    public static partial class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        public static float time { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static int frameCount { get; internal set; }
        /// <summary>
        /// deltaTime is always the fixed 0.02 s frame and fixedTime always equals time, unlike
        /// Unity, where deltaTime is the measured length of the last frame.
        /// </summary>
        public static float deltaTime => Host.Loop.FrameTime;
        public static float fixedDeltaTime => Host.Loop.FrameTime;
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
    }

    public static partial class Debug
    {
        private static void Print(object message) { Console.WriteLine("[Unity] " + message); }

        public static void Log(object message) { Print(message); }
        /// <summary>
        /// Warnings and exceptions print the same way as plain messages, with no severity marker,
        /// unlike Unity's log, which keeps the log type.
        /// </summary>
        public static void LogWarning(object message) { Print(message); }
        public static void LogException(Exception exception) { Print(exception); }
    }
}
