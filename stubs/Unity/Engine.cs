// Stand-in for Unity's player loop: MonoBehaviour messages found by name, frames, coroutines and the end-of-frame destroy.
// Engine.RunFrame is a stand-in-only call for the host driver; Unity itself runs the frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Engine
    {
        static readonly List<GameObject> gameObjects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float at)> pendingDestroy = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(GameObject go) => gameObjects.Add(go);
        internal static IEnumerable<GameObject> AllGameObjects() => gameObjects.ToArray();

        /// <summary>Runs one frame of the given length: Start, Update, coroutines, LateUpdate, then the due destroys.</summary>
        public static void RunFrame(float seconds)
        {
            // Any frame length is taken as given, while Unity caps deltaTime at
            // Time.maximumDeltaTime.
            Time.deltaTime = seconds;
            Time.time += seconds;
            Time.frameCount++;
            var list = behaviours.ToArray();
            foreach (var b in list)
                if (Live(b) && !b.started) { b.started = true; Send(b, "Start"); }
            foreach (var b in list)
                if (Live(b) && b.started) Send(b, "Update");
            foreach (var c in coroutines.ToArray())
                if (!c.done && Ready(c)) Step(c);
            coroutines.RemoveAll(c => c.done);
            foreach (var b in list)
                if (Live(b) && b.started) Send(b, "LateUpdate");
            foreach (var d in pendingDestroy.ToArray())
                if (d.at <= Time.time) { pendingDestroy.Remove(d); DestroyNow(d.obj); }
        }

        static bool Live(MonoBehaviour b) => !b.destroyed && b.isActiveAndEnabled;

        internal static void Send(MonoBehaviour b, string message)
        {
            var type = b.GetType();
            if (!messages.TryGetValue((type, message), out var m))
            {
                for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = m;
            }
            if (m == null) return;
            try
            {
                // A message that returns an IEnumerator runs as a coroutine whatever its name,
                // while Unity does this for Start but not for Awake or Update.
                if (m.Invoke(b, null) is IEnumerator routine) StartCoroutine(b, routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Awaken(Component c)
        {
            if (!(c is MonoBehaviour b) || b.awoken) return;
            b.awoken = true;
            behaviours.Add(b);
            Send(b, "Awake");
            if (b.enabled && !b.destroyed && b.gameObject.activeInHierarchy) Send(b, "OnEnable");
        }

        /// <summary>Sends Awake/OnEnable or OnDisable down a hierarchy whose active state has changed.</summary>
        internal static void ActiveChanged(GameObject go, bool was)
        {
            bool now = go.activeInHierarchy;
            if (was != now) Propagate(go, now);
        }

        static void Propagate(GameObject go, bool activated)
        {
            if (!go.activeSelf) return;
            foreach (var c in go.components.ToArray())
            {
                if (activated) { if (c is MonoBehaviour b && b.awoken) { if (b.enabled) Send(b, "OnEnable"); } else Awaken(c); }
                else if (c is MonoBehaviour b && b.awoken && b.enabled) Send(b, "OnDisable");
            }
            foreach (var child in go.transform.children.ToArray()) Propagate(child.gameObject, activated);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, routine = routine };
            coroutines.Add(c);
            Step(c);
            return c;
        }

        static bool Ready(Coroutine c)
        {
            if (c.owner.destroyed || !c.owner.gameObject.activeInHierarchy) { c.done = true; return false; }
            if (c.waitingFor != null && !c.waitingFor.done) return false;
            return Time.frameCount >= c.readyFrame && Time.time >= c.resumeAt;
        }

        static void Step(Coroutine c)
        {
            bool more;
            try { more = c.routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); more = false; }
            if (!more) { c.done = true; return; }
            c.readyFrame = Time.frameCount + 1;
            // Only a yielded Coroutine is waited on, and a yielded IEnumerator or any other value
            // just waits one frame, where Unity would run a nested IEnumerator to its end.
            c.waitingFor = c.routine.Current as Coroutine;
            // The wait is read when the routine hands it over, so a changed m_Seconds is honoured.
            c.resumeAt = c.routine.Current is WaitForSeconds w ? Time.time + w.Seconds : 0f;
        }

        internal static void DestroyLater(Object obj, float t)
        {
            if (!pendingDestroy.Any(d => ReferenceEquals(d.obj, obj))) pendingDestroy.Add((obj, Time.time + t));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                    bool was = go.activeInHierarchy;
                    foreach (var c in go.components.ToArray())
                        if (!(c is Transform)) DestroyComponent(c, was);
                    go.transform.SetParent(null, false);
                    go.transform.destroyed = true;
                    go.destroyed = true;
                    gameObjects.Remove(go);
                    break;
                case Component c:
                    DestroyComponent(c, c.gameObject.activeInHierarchy);
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        static void DestroyComponent(Component c, bool active)
        {
            if (c is MonoBehaviour b && b.awoken)
            {
                if (active && b.enabled) Send(b, "OnDisable");
                Send(b, "OnDestroy");
                behaviours.Remove(b);
            }
            c.gameObject.components.Remove(c);
            c.destroyed = true;
        }
    }

    public static class Debug
    {
        public static void LogException(Exception e) => Console.Error.WriteLine("Exception: " + e);
    }
}
