// The host's frame loop for the UnityEngine stand-in (no Unity counterpart; Unity's player does
// this natively). The player and tests call HostLoop.Tick once per frame: it advances Time, runs
// posted main-thread work, calls Start/Update/LateUpdate/OnGUI on active MonoBehaviours (found by
// name, private or public, as Unity does), steps coroutines, carries out Destroy calls and ends
// the frame's input. Awake/OnEnable run when a behaviour is added to (or its object becomes)
// active, OnDisable/OnDestroy when it stops. Exceptions from game code are logged (Unity's way)
// and counted; set RethrowExceptions to make them escape Tick instead.
using System;
using System.Collections;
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
            public MethodInfo OnApplicationQuit;
        }

        private sealed class BehaviourEntry
        {
            public MonoBehaviour Behaviour;
            public Callbacks Calls;
            public Action Update;
            public Action LateUpdate;
            public Action OnGUI;
        }

        private static readonly Dictionary<Type, Callbacks> callbackCache = new Dictionary<Type, Callbacks>();
        private static readonly List<BehaviourEntry> behaviours = new List<BehaviourEntry>();
        private static readonly Dictionary<MonoBehaviour, BehaviourEntry> entries = new Dictionary<MonoBehaviour, BehaviourEntry>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
        private static readonly List<KeyValuePair<Object, float>> pendingDestroy = new List<KeyValuePair<Object, float>>();
        private static readonly List<string> openedUrls = new List<string>();
        private static readonly Stopwatch frameClock = new Stopwatch();
        private static bool inTick;
        private static int destroyedBehaviours;

        /// <summary>When true, an exception thrown by game code escapes Tick (default: logged, as Unity does).</summary>
        public static bool RethrowExceptions { get; set; }

        /// <summary>How many exceptions game code has thrown inside the loop so far.</summary>
        public static int ExceptionCount { get; private set; }

        /// <summary>The last exception game code threw inside the loop.</summary>
        public static Exception LastException { get; private set; }

        /// <summary>Raised for every exception game code throws inside the loop.</summary>
        public static event Action<Exception> ExceptionThrown;

        /// <summary>True once the game has called Application.Quit.</summary>
        public static bool QuitRequested { get; private set; }

        /// <summary>Every URL passed to Application.OpenURL, in order.</summary>
        public static IReadOnlyList<string> OpenedUrls { get { return openedUrls; } }

        /// <summary>Runs one frame with the given frame time in seconds.</summary>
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
                CallPhase(0);
                StepCoroutines(false);
                CallPhase(1);
                CallPhase(2);
                StepCoroutines(true);
                RunDueDestroys();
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
            float dt = frameClock.IsRunning ? (float)frameClock.Elapsed.TotalSeconds : 1f / 30f;
            Tick(dt);
        }

        /// <summary>Queues work for the main thread; it runs at the start of the next Tick. Safe from any thread.</summary>
        public static void Post(Action action)
        {
            if (action != null)
            {
                posted.Enqueue(action);
            }
        }

        /// <summary>Sends OnApplicationPause(paused) to every MonoBehaviour on an active object.</summary>
        public static void SendApplicationPause(bool paused)
        {
            Broadcast(c => c.OnApplicationPause, new object[] { paused });
        }

        /// <summary>Sends OnApplicationFocus(focused) to every MonoBehaviour on an active object.</summary>
        public static void SendApplicationFocus(bool focused)
        {
            Application.isFocused = focused;
            Broadcast(c => c.OnApplicationFocus, new object[] { focused });
        }

        /// <summary>Sends OnApplicationQuit to every MonoBehaviour on an active object.</summary>
        public static void SendApplicationQuit()
        {
            Broadcast(c => c.OnApplicationQuit, null);
        }

        /// <summary>Empties the scene and the loop (objects, coroutines, posted work, input, time).</summary>
        public static void Reset()
        {
            Scene.Clear();
            behaviours.Clear();
            entries.Clear();
            coroutines.Clear();
            Action ignored;
            while (posted.TryDequeue(out ignored))
            {
            }
            pendingDestroy.Clear();
            openedUrls.Clear();
            HostInput.Reset();
            Time.deltaTime = 0f;
            Time.unscaledDeltaTime = 0f;
            Time.smoothDeltaTime = 0f;
            Time.time = 0f;
            Time.unscaledTime = 0f;
            Time.timeSinceLevelLoad = 0f;
            Time.frameCount = 0;
            Time.timeScale = 1f;
            QuitRequested = false;
            ExceptionCount = 0;
            LastException = null;
            destroyedBehaviours = 0;
            frameClock.Reset();
        }

        internal static void RecordOpenedUrl(string url)
        {
            lock (openedUrls)
            {
                openedUrls.Add(url);
            }
        }

        internal static void RequestQuit()
        {
            QuitRequested = true;
        }

        internal static void ReportException(Exception e)
        {
            if (e is TargetInvocationException && e.InnerException != null)
            {
                e = e.InnerException;
            }
            ExceptionCount++;
            LastException = e;
            Debug.LogException(e);
            Action<Exception> handler = ExceptionThrown;
            if (handler != null)
            {
                handler(e);
            }
            if (RethrowExceptions)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e).Throw();
            }
        }

        private static Callbacks GetCallbacks(Type type)
        {
            Callbacks calls;
            lock (callbackCache)
            {
                if (!callbackCache.TryGetValue(type, out calls))
                {
                    calls = new Callbacks();
                    calls.Awake = FindMethod(type, "Awake", Type.EmptyTypes);
                    calls.Start = FindMethod(type, "Start", Type.EmptyTypes);
                    calls.Update = FindVoid(type, "Update");
                    calls.LateUpdate = FindVoid(type, "LateUpdate");
                    calls.OnGUI = FindVoid(type, "OnGUI");
                    calls.OnEnable = FindMethod(type, "OnEnable", Type.EmptyTypes);
                    calls.OnDisable = FindMethod(type, "OnDisable", Type.EmptyTypes);
                    calls.OnDestroy = FindMethod(type, "OnDestroy", Type.EmptyTypes);
                    calls.OnApplicationPause = FindMethod(type, "OnApplicationPause", new Type[] { typeof(bool) });
                    calls.OnApplicationFocus = FindMethod(type, "OnApplicationFocus", new Type[] { typeof(bool) });
                    calls.OnApplicationQuit = FindMethod(type, "OnApplicationQuit", Type.EmptyTypes);
                    callbackCache[type] = calls;
                }
            }
            return calls;
        }

        private static MethodInfo FindVoid(Type type, string name)
        {
            MethodInfo m = FindMethod(type, name, Type.EmptyTypes);
            return m != null && m.ReturnType == typeof(void) ? m : null;
        }

        private static MethodInfo FindMethod(Type type, string name, Type[] parameters)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, parameters, null);
                if (m != null && !m.IsGenericMethodDefinition)
                {
                    return m;
                }
            }
            return null;
        }

        private static Action MakeAction(MonoBehaviour b, MethodInfo m)
        {
            return m == null ? null : (Action)Delegate.CreateDelegate(typeof(Action), b, m);
        }

        private static object Call(MonoBehaviour b, MethodInfo m, object[] args)
        {
            if (m == null)
            {
                return null;
            }
            try
            {
                return m.Invoke(b, args);
            }
            catch (TargetInvocationException e)
            {
                ReportException(e.InnerException ?? e);
            }
            return null;
        }

        private static void Call(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                ReportException(e);
            }
        }

        internal static void ComponentAdded(Component component)
        {
            MonoBehaviour b = component as MonoBehaviour;
            if (b == null)
            {
                return;
            }
            BehaviourEntry entry = new BehaviourEntry();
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

        private static void Wake(BehaviourEntry entry)
        {
            MonoBehaviour b = entry.Behaviour;
            if (!b.awakened)
            {
                b.awakened = true;
                Call(b, entry.Calls.Awake, null);
            }
            if (b.enabled && !b.destroyed && b.gameObject.activeInHierarchy)
            {
                Call(b, entry.Calls.OnEnable, null);
            }
        }

        internal static void HierarchyActivationChanged(GameObject go, bool active)
        {
            foreach (Component c in go.components.ToArray())
            {
                MonoBehaviour b = c as MonoBehaviour;
                BehaviourEntry entry;
                if (b == null || b.destroyed || !entries.TryGetValue(b, out entry))
                {
                    continue;
                }
                if (active)
                {
                    if (go.activeInHierarchy)
                    {
                        Wake(entry);
                    }
                }
                else
                {
                    StopCoroutines(b, co => true);
                    if (b.awakened && b.enabled)
                    {
                        Call(b, entry.Calls.OnDisable, null);
                    }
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
            BehaviourEntry entry;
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
                Call(b, entry.Calls.OnDisable, null);
            }
        }

        internal static void ComponentDestroyed(Component component, bool wasActive)
        {
            MonoBehaviour b = component as MonoBehaviour;
            BehaviourEntry entry;
            if (b == null || b.destroyed || !entries.TryGetValue(b, out entry))
            {
                return;
            }
            StopCoroutines(b, co => true);
            if (wasActive && b.awakened && b.enabled)
            {
                Call(b, entry.Calls.OnDisable, null);
            }
            if (b.awakened)
            {
                Call(b, entry.Calls.OnDestroy, null);
            }
            entries.Remove(b);
            destroyedBehaviours++;
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (obj.destroyPending && delay > 0f)
            {
                return;
            }
            obj.destroyPending = true;
            pendingDestroy.Add(new KeyValuePair<Object, float>(obj, Time.time + Math.Max(0f, delay)));
        }

        private static void RunDueDestroys()
        {
            if (pendingDestroy.Count == 0)
            {
                return;
            }
            List<KeyValuePair<Object, float>> due = new List<KeyValuePair<Object, float>>();
            for (int i = pendingDestroy.Count - 1; i >= 0; i--)
            {
                if (pendingDestroy[i].Value <= Time.time)
                {
                    due.Add(pendingDestroy[i]);
                    pendingDestroy.RemoveAt(i);
                }
            }
            for (int i = due.Count - 1; i >= 0; i--)
            {
                Object obj = due[i].Key;
                if (!obj.destroyed)
                {
                    try
                    {
                        obj.DestroyNow();
                    }
                    catch (Exception e)
                    {
                        ReportException(e);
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

        private static void StartPhase()
        {
            int n = behaviours.Count;
            for (int i = 0; i < n; i++)
            {
                BehaviourEntry entry = behaviours[i];
                MonoBehaviour b = entry.Behaviour;
                if (b.started || b.destroyed || !b.awakened || !b.isActiveAndEnabled)
                {
                    continue;
                }
                b.started = true;
                object result = Call(b, entry.Calls.Start, null);
                IEnumerator routine = result as IEnumerator;
                if (routine != null)
                {
                    StartCoroutine(b, routine, "Start");
                }
            }
        }

        /// <summary>0: Update, 1: LateUpdate, 2: OnGUI.</summary>
        private static void CallPhase(int phase)
        {
            int n = behaviours.Count;
            for (int i = 0; i < n; i++)
            {
                BehaviourEntry entry = behaviours[i];
                Action action = phase == 0 ? entry.Update : phase == 1 ? entry.LateUpdate : entry.OnGUI;
                if (action == null)
                {
                    continue;
                }
                MonoBehaviour b = entry.Behaviour;
                if (!b.started || b.destroyed || !b.isActiveAndEnabled)
                {
                    continue;
                }
                Call(action);
            }
        }

        private static void Broadcast(Func<Callbacks, MethodInfo> pick, object[] args)
        {
            int n = behaviours.Count;
            for (int i = 0; i < n; i++)
            {
                BehaviourEntry entry = behaviours[i];
                MonoBehaviour b = entry.Behaviour;
                MethodInfo m = pick(entry.Calls);
                if (m == null || b.destroyed || !b.gameObject.activeInHierarchy)
                {
                    continue;
                }
                Call(b, m, args);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            if (routine == null)
            {
                Debug.LogError("Coroutine couldn't be started: the routine is null.");
                return null;
            }
            if (owner.destroyed || owner.gameObject == null || !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            Coroutine co = new Coroutine(owner, routine, methodName);
            coroutines.Add(co);
            co.Step();
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner, Predicate<Coroutine> match)
        {
            foreach (Coroutine co in coroutines)
            {
                if (co.Owner == (object)owner && !co.Finished && match(co))
                {
                    co.Finished = true;
                }
            }
        }

        internal static bool HasCoroutine(MonoBehaviour owner, Predicate<Coroutine> match)
        {
            foreach (Coroutine co in coroutines)
            {
                if (co.Owner == (object)owner && !co.Finished && match(co))
                {
                    return true;
                }
            }
            return false;
        }

        private static void StepCoroutines(bool endOfFrame)
        {
            int n = coroutines.Count;
            for (int i = 0; i < n; i++)
            {
                Coroutine co = coroutines[i];
                if (co.Finished || !co.Ready(endOfFrame))
                {
                    continue;
                }
                if (co.Owner.destroyed || !co.Owner.gameObject.activeInHierarchy)
                {
                    co.Finished = true;
                    continue;
                }
                co.Step();
            }
        }

        private static void Compact()
        {
            coroutines.RemoveAll(co => co.Finished);
            if (destroyedBehaviours > 0)
            {
                behaviours.RemoveAll(e => e.Behaviour.destroyed);
                destroyedBehaviours = 0;
            }
            Scene.Compact();
        }

        /// <summary>Calls a method by name (no argument, or one when value is given); false if there is none.</summary>
        internal static bool InvokeByName(MonoBehaviour b, string methodName, object value)
        {
            MethodInfo m = FindByName(b.GetType(), methodName, value);
            if (m == null)
            {
                return false;
            }
            Call(b, m, m.GetParameters().Length == 0 ? null : new object[] { value });
            return true;
        }

        internal static IEnumerator InvokeForEnumerator(MonoBehaviour b, string methodName, object value)
        {
            MethodInfo m = FindByName(b.GetType(), methodName, value);
            if (m == null)
            {
                return null;
            }
            return Call(b, m, m.GetParameters().Length == 0 ? null : new object[] { value }) as IEnumerator;
        }

        private static MethodInfo FindByName(Type type, string methodName, object value)
        {
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != methodName || m.IsGenericMethodDefinition)
                    {
                        continue;
                    }
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length == 0 || (ps.Length == 1 && (value == null ? !ps[0].ParameterType.IsValueType : ps[0].ParameterType.IsInstanceOfType(value))))
                    {
                        return m;
                    }
                }
            }
            return null;
        }
    }
}
