// Stand-in for the Unity player itself: the frame loop that sends the MonoBehaviour messages (Awake, OnEnable,
// Start, FixedUpdate, Update, coroutines, LateUpdate, OnGUI, OnDisable, OnDestroy), runs async continuations on
// the main thread, and destroys objects at the end of the frame. The player's commands are in PlayerCommands.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class Player
    {
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Object> toDestroy = new List<Object>();
        private static readonly List<KeyValuePair<float, Object>> timed = new List<KeyValuePair<float, Object>>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly MainThreadContext context = new MainThreadContext();
        private static float fixedTime;
        internal static bool quitRequested;

        public static bool Quitting => quitRequested;

        /// <summary>Creates an inactive template GameObject that Instantiate clones as an active object (a prefab).</summary>
        public static GameObject Prefab(string name)
        {
            var go = new GameObject(name) { isPrefab = true };
            go.SetActive(false);
            return go;
        }

        internal static void Register(MonoBehaviour mb) => behaviours.Add(mb);

        internal static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, name)] = m;
        }

        internal static void DestroyAtEndOfFrame(Object obj)
        {
            if (!toDestroy.Contains(obj)) toDestroy.Add(obj);
        }

        internal static void DestroyLater(Object obj, float at) => timed.Add(new KeyValuePair<float, Object>(at, obj));

        /// <summary>Runs the [RuntimeInitializeOnLoadMethod] methods of the given assembly for one load type.</summary>
        public static void RunInitializers(Assembly assembly, RuntimeInitializeLoadType loadType)
        {
            foreach (var type in assembly.GetTypes())
                foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is { } a && a.loadType == loadType)
                        m.Invoke(null, null);
        }

        private static IEnumerable<MonoBehaviour> Live()
        {
            behaviours.RemoveAll(b => b.destroyed);
            return behaviours.Where(b => b.isActiveAndEnabled)
                .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0).ToList();
        }

        private static void SendAll(IEnumerable<MonoBehaviour> list, string message)
        {
            foreach (var b in list)
                if (b.isActiveAndEnabled) b.Send(message);
        }

        /// <summary>Runs one frame of 1/60 s.</summary>
        public static void Frame()
        {
            SynchronizationContext.SetSynchronizationContext(context);
            Time.frameCount++;
            Time.unscaledTime += Time.unscaledDeltaTime;
            Time.time += Time.deltaTime;
            Input.BeginFrame();

            var live = Live();
            foreach (var b in live)
                if (!b.started && b.isActiveAndEnabled)
                {
                    b.started = true;
                    b.Send("Start");
                }
            // FixedUpdate runs once for each whole fixedDeltaTime held in fixedTime, and the
            // remainder carries over to the next frame; unlike Unity, there is no
            // Time.maximumDeltaTime cap. If fixedDeltaTime is 0.02 and deltaTime is 1/60, one
            // frame holds 0.0167 and sends no FixedUpdate, and the next holds 0.0333, sends one
            // and keeps 0.0133.
            for (fixedTime += Time.deltaTime; fixedTime >= Time.fixedDeltaTime; fixedTime -= Time.fixedDeltaTime)
                SendAll(live, "FixedUpdate");
            SendAll(live, "Update");
            foreach (var b in live)
                foreach (var co in b.coroutines.ToArray())
                {
                    if (b.isActiveAndEnabled) co.Step(b);
                    if (co.done) b.coroutines.Remove(co);
                }
            context.Run();
            SendAll(live, "LateUpdate");
            ParticleSystem.TickAll(Time.deltaTime);
            Unity.Netcode.NetworkManager.TickAll(Time.deltaTime);
            var onGui = live.Where(b => Message(b.GetType(), "OnGUI") != null).ToList();
            foreach (var e in GUI.FrameEvents())
            {
                GUI.BeginEvent(e);
                foreach (var b in onGui)
                {
                    if (!b.isActiveAndEnabled) continue;
                    GUI.BeginOnGUI();
                    b.Send("OnGUI");
                }
            }

            foreach (var t in timed.Where(p => p.Key <= Time.time).ToList())
            {
                timed.Remove(t);
                DestroyAtEndOfFrame(t.Value);
            }
            var doomed = toDestroy.ToArray();
            toDestroy.Clear();
            foreach (var o in doomed) Object.DestroyImmediate(o);
            SceneManagement.SceneManager.EndFrame();
        }

        /// <summary>Destroys every root object (scene unload).</summary>
        public static void UnloadScene()
        {
            foreach (var go in GameObject.live.Where(g => g.transform.parent == null).ToList())
                go.DestroyNow();
        }

        /// <summary>Posts continuations of async code to the frame loop, as Unity's main-thread context does.</summary>
        private sealed class MainThreadContext : SynchronizationContext
        {
            private readonly Queue<(SendOrPostCallback, object)> queue = new Queue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state)
            {
                lock (queue) queue.Enqueue((d, state));
            }

            public void Run()
            {
                // Unity's context runs only the callbacks queued before its pass starts. Here, a
                // callback posted while this loop runs is taken in the same frame, up to 1000
                // callbacks in all, and the rest wait for the next frame.
                for (int n = 0; n < 1000; n++)
                {
                    (SendOrPostCallback d, object s) item;
                    lock (queue)
                    {
                        if (queue.Count == 0) return;
                        item = queue.Dequeue();
                    }
                    try { item.d(item.s); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }
    }
}
