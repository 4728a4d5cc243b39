// Stand-in for the engine (UnityEngine), written for this project: the frame loop, time, resources and the log.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// The engine's player loop, stepped by the host: each frame runs Start (once), Update and LateUpdate on every
    /// enabled behaviour of an active object, then the destroys that are due. Awake runs when an object first
    /// becomes active; prefabs registered as resources never wake.
    /// </summary>
    public static class Engine
    {
        public const float FrameTime = 1f / 60f;
        internal static readonly List<GameObject> objects = new();
        private static readonly List<(Object target, float due)> pending = new();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new();

        /// <summary>Destroys every object (OnDestroy runs) and starts over at time zero in a fresh scene.</summary>
        public static void Reset()
        {
            foreach (GameObject go in objects.ToArray()) if (go && go.transform.parent == null) DestroyNow(go);
            objects.Clear();
            pending.Clear();
            Resources.registry.Clear();
            Time.Reset();
            Random.Reset();
            SceneManager.LoadScene("Main");
        }

        public static void Step(int frames = 1)
        {
            for (int frame = 0; frame < frames; frame++)
            {
                Time.Advance();
                MonoBehaviour[] live = Find(typeof(MonoBehaviour)).Cast<MonoBehaviour>().ToArray();
                foreach (MonoBehaviour b in live)
                    if (Running(b) && !b.started) { b.started = true; Send(b, "Start"); }
                foreach (MonoBehaviour b in live) if (Running(b)) Send(b, "Update");
                foreach (MonoBehaviour b in live) if (Running(b)) Send(b, "LateUpdate");
                foreach ((Object target, float due) in pending.ToArray())
                    if (due <= Time.time)
                    {
                        pending.Remove((target, due));
                        DestroyNow(target);
                    }
            }
        }

        private static bool Running(MonoBehaviour b) => b && b.awoken && b.isActiveAndEnabled;

        // Awake on every not yet woken behaviour of an object that is now active in a scene.
        internal static void Activate(GameObject go)
        {
            if (!go || go.IsAsset || !go.activeInHierarchy) return;
            foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>())
                if (!b.awoken && b.gameObject.activeInHierarchy) { b.awoken = true; Send(b, "Awake"); }
        }

        internal static void Schedule(Object target, float delay) => pending.Add((target, Time.time + Math.Max(0f, delay)));

        internal static void DestroyNow(Object target)
        {
            if (!target) return;
            if (target is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.components.ToArray()) Release(c);
                if (go.transform.parent) go.transform.parent.children.Remove(go.transform);
                objects.Remove(go);
                go.destroyed = true;
            }
            else if (target is Transform t) DestroyNow(t.gameObject);
            else if (target is Component c) { Release(c); c.gameObject.components.Remove(c); }
            else target.destroyed = true;
        }

        private static void Release(Component c)
        {
            if (c is MonoBehaviour b && b.awoken) Send(b, "OnDestroy");
            c.destroyed = true;
        }

        // Calls the named message method if the behaviour's class declares one; an exception is logged, as the engine does.
        private static void Send(MonoBehaviour b, string message)
        {
            Type type = b.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException?.ToString()); }
        }

        internal static IEnumerable<Object> Find(Type type) =>
            objects.Where(go => go && !go.IsAsset && go.activeInHierarchy)
                .SelectMany(go => type == typeof(GameObject) ? new Object[] { go } : go.components.Where(type.IsInstanceOfType).Cast<Object>());
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Reset() { time = unscaledTime = deltaTime = 0f; timeScale = 1f; frameCount = 0; }
        internal static void Advance()
        {
            frameCount++;
            deltaTime = Engine.FrameTime * timeScale;
            time += deltaTime;
            unscaledTime += Engine.FrameTime;
        }
    }

    /// <summary>The game's resources: the stand-in game registers its prefabs here; registered objects are assets.</summary>
    public static class Resources
    {
        internal static readonly Dictionary<string, Object> registry = new();

        public static void Register(string path, Object asset)
        {
            if (asset is GameObject go) go.asset = true;
            registry[path] = asset;
        }

        public static T Load<T>(string path) where T : Object =>
            registry.TryGetValue(path, out Object asset) && asset ? asset as T : null;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }
}
