// The host's frame loop for the UnityEngine stand-in (no Unity counterpart; Unity's player does
// this natively). The player and tests call HostLoop.Tick once per frame: it advances Time, runs
// work posted for the main thread, calls Start, Update, LateUpdate and OnGUI on active
// MonoBehaviours (methods found by name, private or public, as Unity does), carries out Destroy
// calls and ends the frame's input. Awake/OnEnable run when a behaviour is added to (or its
// object becomes) active, OnDisable/OnDestroy when it stops. Exceptions from game code are logged
// (Unity's way) and counted; RethrowExceptions makes them escape Tick instead.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine.Internal
{
    public static class HostLoop
    {
        private sealed class Callbacks
        {
            public MethodInfo Awake;
            public MethodInfo Start;
            public MethodInfo Update;
            public MethodInfo LateUpdate;
            public MethodInfo OnGUI;
            public MethodInfo OnEnable;
            public MethodInfo OnDisable;
            public MethodInfo OnDestroy;
            public MethodInfo OnApplicationPause;
            public MethodInfo OnApplicationFocus;
        }

        private sealed class Entry
        {
            public MonoBehaviour Behaviour;
            public Callbacks Calls;
            public Action Update;
            public Action LateUpdate;
            public Action OnGUI;
        }

        private static readonly Dictionary<Type, Callbacks> callbackCache = new Dictionary<Type, Callbacks>();
        private static readonly List<Entry> behaviours = new List<Entry>();
        private static readonly Dictionary<MonoBehaviour, Entry> entries = new Dictionary<MonoBehaviour, Entry>();
        private static readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
        private static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly List<string> openedUrls = new List<string>();
        private static readonly Stopwatch frameClock = new Stopwatch();
        private static bool inTick;
        private static int destroyedBehaviours;

        /// <summary>When true, an exception thrown by game code escapes Tick (default: logged, as Unity does).</summary>
        public static bool RethrowExceptions { get; set; }

        /// <summary>How many exceptions game code has thrown inside the loop.</summary>
        public static int ExceptionCount { get; private set; }

        /// <summary>The last exception game code threw inside the loop.</summary>
        public static Exception LastException { get; private set; }

        /// <summary>True once the game has called Application.Quit.</summary>
        public static bool QuitRequested { get; private set; }

        /// <summary>Every URL passed to Application.OpenURL, in order.</summary>
        public static IReadOnlyList<string> OpenedUrls { get { return openedUrls; } }

        /// <summary>Runs one frame of the given length in seconds.</summary>
        public static void Tick(float deltaTime)
        {
            if (inTick)
            {
                return;
            }
            inTick = true;
            try
            {
                frameClock.Restart();
                Time.Advance(deltaTime);
                RunPosted();
                StartPhase();
                CallPhase(e => e.Update);
                CallPhase(e => e.LateUpdate);
                // OnGUI runs once per Tick here, while Unity calls it several times a frame: once
                // for layout and once for each GUI event, such as repaint or input.
                CallPhase(e => e.OnGUI);
                RunDestroys();
                HostInput.EndFrame();
                Compact();
            }
            finally
            {
                inTick = false;
            }
        }

        /// <summary>Runs one frame timed by the real clock since the previous Tick (1/30 s for the first).</summary>
        public static void Tick()
        {
            Tick(frameClock.IsRunning ? (float)frameClock.Elapsed.TotalSeconds : 1f / 30f);
        }

        /// <summary>Queues work for the main thread; it runs at the start of the next Tick. Safe from any thread.</summary>
        public static void Post(Action action)
        {
            posted.Enqueue(action);
        }

        /// <summary>Sends OnApplicationPause(paused) to every MonoBehaviour on an active object.</summary>
        public static void SendApplicationPause(bool paused)
        {
            // Unity sends OnApplicationPause and OnApplicationFocus itself when the app is paused
            // or loses focus; here they arrive only when the host calls these two methods.
            Broadcast(c => c.OnApplicationPause, paused);
        }

        /// <summary>Sends OnApplicationFocus(focused) to every MonoBehaviour on an active object.</summary>
        public static void SendApplicationFocus(bool focused)
        {
            Broadcast(c => c.OnApplicationFocus, focused);
        }

        /// <summary>Empties the scene and the loop (objects, posted work, input, time, counters).</summary>
        public static void Reset()
        {
            Scene.Clear();
            behaviours.Clear();
            entries.Clear();
            Action ignored;
            while (posted.TryDequeue(out ignored))
            {
            }
            pendingDestroy.Clear();
            openedUrls.Clear();
            HostInput.Reset();
            Time.deltaTime = 0f;
            Time.time = 0f;
            Time.frameCount = 0;
            QuitRequested = false;
            ExceptionCount = 0;
            LastException = null;
            destroyedBehaviours = 0;
            frameClock.Reset();
        }

        internal static void RecordOpenedUrl(string url)
        {
            openedUrls.Add(url);
        }

        internal static void RequestQuit()
        {
            QuitRequested = true;
        }

        private static void Report(Exception e)
        {
            ExceptionCount++;
            LastException = e;
            Debug.LogException(e);
            // When rethrown, the exception leaves Tick and skips the rest of that frame, which
            // Unity never does. For example, a throw in Update skips LateUpdate, OnGUI, pending
            // Destroy calls and HostInput.EndFrame, so a key from PressKey stays held.
            if (RethrowExceptions)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e).Throw();
            }
        }

        private static Callbacks GetCallbacks(Type type)
        {
            Callbacks calls;
            if (!callbackCache.TryGetValue(type, out calls))
            {
                calls = new Callbacks();
                calls.Awake = Find(type, "Awake", Type.EmptyTypes);
                calls.Start = Find(type, "Start", Type.EmptyTypes);
                calls.Update = Find(type, "Update", Type.EmptyTypes);
                calls.LateUpdate = Find(type, "LateUpdate", Type.EmptyTypes);
                calls.OnGUI = Find(type, "OnGUI", Type.EmptyTypes);
                calls.OnEnable = Find(type, "OnEnable", Type.EmptyTypes);
                calls.OnDisable = Find(type, "OnDisable", Type.EmptyTypes);
                calls.OnDestroy = Find(type, "OnDestroy", Type.EmptyTypes);
                calls.OnApplicationPause = Find(type, "OnApplicationPause", new Type[] { typeof(bool) });
                calls.OnApplicationFocus = Find(type, "OnApplicationFocus", new Type[] { typeof(bool) });
                callbackCache[type] = calls;
            }
            return calls;
        }

        /// <summary>The most derived void method of that name and signature, public or not.</summary>
        private static MethodInfo Find(Type type, string name, Type[] parameters)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, parameters, null);
                // Only a void method counts, so an IEnumerator Start is never called here, unlike
                // Unity, which runs such a Start as a coroutine.
                if (m != null && m.ReturnType == typeof(void))
                {
                    return m;
                }
            }
            return null;
        }

        private static void Call(MonoBehaviour b, MethodInfo m, params object[] args)
        {
            if (m == null)
            {
                return;
            }
            try
            {
                m.Invoke(b, args.Length == 0 ? null : args);
            }
            catch (TargetInvocationException e)
            {
                Report(e.InnerException ?? e);
            }
        }

        private static void Call(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Report(e);
            }
        }

        private static Action MakeAction(MonoBehaviour b, MethodInfo m)
        {
            return m == null ? null : (Action)Delegate.CreateDelegate(typeof(Action), b, m);
        }

        internal static void ComponentAdded(Component component)
        {
            MonoBehaviour b = component as MonoBehaviour;
            if (b == null)
            {
                return;
            }
            Entry entry = new Entry();
            entry.Behaviour = b;
            entry.Calls = GetCallbacks(b.GetType());
            entry.Update = MakeAction(b, entry.Calls.Update);
            entry.LateUpdate = MakeAction(b, entry.Calls.LateUpdate);
            entry.OnGUI = MakeAction(b, entry.Calls.OnGUI);
            behaviours.Add(entry);
            entries[b] = entry;
            if (b.gameObject.activeInHierarchy)
            {
                Wake(entry);
            }
        }

        /// <summary>Awake once, then OnEnable if enabled (the object is active).</summary>
        private static void Wake(Entry entry)
        {
            MonoBehaviour b = entry.Behaviour;
            if (!b.awakened)
            {
                b.awakened = true;
                Call(b, entry.Calls.Awake);
            }
            if (b.enabled && !b.destroyed && b.gameObject.activeInHierarchy)
            {
                Call(b, entry.Calls.OnEnable);
            }
        }

        internal static void HierarchyActivationChanged(GameObject go, bool active)
        {
            foreach (Component c in go.components.ToArray())
            {
                MonoBehaviour b = c as MonoBehaviour;
                Entry entry;
                if (b == null || b.destroyed || !entries.TryGetValue(b, out entry))
                {
                    continue;
                }
                if (active)
                {
                    Wake(entry);
                }
                else if (b.awakened && b.enabled)
                {
                    Call(b, entry.Calls.OnDisable);
                }
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                if (child.gameObject.activeSelf)
                {
                    HierarchyActivationChanged(child.gameObject, active);
                }
            }
        }

        internal static void BehaviourEnabledChanged(Behaviour behaviour, bool enabled)
        {
            MonoBehaviour b = behaviour as MonoBehaviour;
            Entry entry;
            if (b == null || b.destroyed || !entries.TryGetValue(b, out entry) || !b.gameObject.activeInHierarchy)
            {
                return;
            }
            if (enabled)
            {
                Wake(entry);
            }
            else if (b.awakened)
            {
                Call(b, entry.Calls.OnDisable);
            }
        }

        internal static void ComponentDestroyed(Component component, bool wasActive)
        {
            MonoBehaviour b = component as MonoBehaviour;
            Entry entry;
            if (b == null || b.destroyed || !entries.TryGetValue(b, out entry))
            {
                return;
            }
            if (wasActive && b.awakened && b.enabled)
            {
                Call(b, entry.Calls.OnDisable);
            }
            if (b.awakened)
            {
                Call(b, entry.Calls.OnDestroy);
            }
            entries.Remove(b);
            destroyedBehaviours++;
        }

        internal static void ScheduleDestroy(Object obj)
        {
            pendingDestroy.Add(obj);
        }

        private static void RunDestroys()
        {
            Object[] due = pendingDestroy.ToArray();
            pendingDestroy.Clear();
            foreach (Object obj in due)
            {
                if (!obj.destroyed)
                {
                    try
                    {
                        obj.DestroyNow();
                    }
                    catch (Exception e)
                    {
                        Report(e);
                    }
                }
            }
        }

        private static void RunPosted()
        {
            int n = posted.Count;
            Action action;
            for (int i = 0; i < n && posted.TryDequeue(out action); i++)
            {
                Call(action);
            }
        }

        /// <summary>Start runs once, before the first Update, when the behaviour is active and enabled.</summary>
        private static void StartPhase()
        {
            int n = behaviours.Count;
            for (int i = 0; i < n; i++)
            {
                MonoBehaviour b = behaviours[i].Behaviour;
                if (!b.started && b.awakened && b.isActiveAndEnabled)
                {
                    b.started = true;
                    Call(b, behaviours[i].Calls.Start);
                }
            }
        }

        private static void CallPhase(Func<Entry, Action> pick)
        {
            int n = behaviours.Count;
            for (int i = 0; i < n; i++)
            {
                Action action = pick(behaviours[i]);
                MonoBehaviour b = behaviours[i].Behaviour;
                if (action != null && b.started && b.isActiveAndEnabled)
                {
                    Call(action);
                }
            }
        }

        private static void Broadcast(Func<Callbacks, MethodInfo> pick, bool value)
        {
            int n = behaviours.Count;
            for (int i = 0; i < n; i++)
            {
                MonoBehaviour b = behaviours[i].Behaviour;
                MethodInfo m = pick(behaviours[i].Calls);
                if (m != null && !b.destroyed && b.gameObject.activeInHierarchy)
                {
                    Call(b, m, value);
                }
            }
        }

        private static void Compact()
        {
            if (destroyedBehaviours > 0)
            {
                behaviours.RemoveAll(e => e.Behaviour.destroyed);
                destroyedBehaviours = 0;
            }
            Scene.Compact();
        }
    }
}
