// Stand-ins for Unity's coroutine types (YieldInstruction, Coroutine, WaitForSeconds,
// WaitForSecondsRealtime, WaitForEndOfFrame, WaitForFixedUpdate, WaitUntil, WaitWhile,
// CustomYieldInstruction) and AsyncOperation. Internal.HostLoop steps coroutines once a frame.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current { get { return null; } }

        public bool MoveNext()
        {
            return keepWaiting;
        }

        public virtual void Reset()
        {
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float waitUntil;

        public WaitForSecondsRealtime(float time)
        {
            waitUntil = Time.realtimeSinceStartup + time;
        }

        public override bool keepWaiting { get { return Time.realtimeSinceStartup < waitUntil; } }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting { get { return !predicate(); } }
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;

        public WaitWhile(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting { get { return predicate(); } }
    }

    /// <summary>A running coroutine (returned by MonoBehaviour.StartCoroutine).</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Root;
        internal readonly string MethodName;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal object Waiting;
        internal float ResumeAt;
        internal int YieldFrame;
        internal bool Finished;

        internal Coroutine(MonoBehaviour owner, IEnumerator root, string methodName)
        {
            Owner = owner;
            Root = root;
            MethodName = methodName;
            Stack.Push(root);
        }

        /// <summary>True when the thing it waits on is over (end-of-frame waits only at the end of the frame).</summary>
        internal bool Ready(bool endOfFrame)
        {
            object w = Waiting;
            if (w is WaitForEndOfFrame)
            {
                return endOfFrame;
            }
            if (endOfFrame || Time.frameCount == YieldFrame)
            {
                return false;
            }
            if (w == null)
            {
                return true;
            }
            if (w is WaitForSeconds)
            {
                return Time.time >= ResumeAt;
            }
            if (w is Coroutine)
            {
                return ((Coroutine)w).Finished;
            }
            if (w is AsyncOperation)
            {
                return ((AsyncOperation)w).isDone;
            }
            if (w is CustomYieldInstruction)
            {
                return !((CustomYieldInstruction)w).keepWaiting;
            }
            return true;
        }

        /// <summary>Runs the coroutine until its next yield (or its end).</summary>
        internal void Step()
        {
            while (!Finished)
            {
                if (Stack.Count == 0)
                {
                    Finished = true;
                    return;
                }
                IEnumerator top = Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Finished = true;
                    Internal.HostLoop.ReportException(e);
                    return;
                }
                if (!moved)
                {
                    Stack.Pop();
                    continue;
                }
                object yielded = top.Current;
                if (yielded is IEnumerator && !(yielded is CustomYieldInstruction))
                {
                    Stack.Push((IEnumerator)yielded);
                    continue;
                }
                Waiting = yielded;
                YieldFrame = Time.frameCount;
                if (yielded is WaitForSeconds)
                {
                    ResumeAt = Time.time + ((WaitForSeconds)yielded).seconds;
                }
                return;
            }
        }
    }

    /// <summary>An operation that finishes later (loads, web requests).</summary>
    public class AsyncOperation : YieldInstruction
    {
        private readonly object completeLock = new object();
        private volatile bool done;
        private Action<AsyncOperation> completeCallback;

        public bool isDone { get { return done; } }

        public virtual float progress { get { return done ? 1f : 0f; } }

        public int priority { get; set; }

        public bool allowSceneActivation { get; set; } = true;

        /// <summary>Raised on the main thread when done; added after that, it is called at once.</summary>
        public event Action<AsyncOperation> completed
        {
            add
            {
                bool callNow;
                lock (completeLock)
                {
                    callNow = done;
                    if (!callNow)
                    {
                        completeCallback += value;
                    }
                }
                if (callNow)
                {
                    value(this);
                }
            }
            remove
            {
                lock (completeLock)
                {
                    completeCallback -= value;
                }
            }
        }

        /// <summary>Marks the operation done (any thread); completed runs on the next frame.</summary>
        internal void Complete()
        {
            Action<AsyncOperation> callback;
            lock (completeLock)
            {
                if (done)
                {
                    return;
                }
                done = true;
                callback = completeCallback;
                completeCallback = null;
            }
            if (callback != null)
            {
                Internal.HostLoop.Post(() => callback(this));
            }
        }
    }
}
