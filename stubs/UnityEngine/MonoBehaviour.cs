// Stand-in for UnityEngine.MonoBehaviour (a script component). The host loop
// (Internal.HostLoop.Tick) calls its Awake/OnEnable/Start/Update/LateUpdate/OnGUI/OnDisable/
// OnDestroy and OnApplicationPause/Focus/Quit methods, found by name as Unity does, and steps its
// coroutines. Invoke/InvokeRepeating run on the same loop.
using System.Collections;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        /// <summary>Set by the host loop once Awake has run.</summary>
        internal bool awakened;

        /// <summary>Set by the host loop once Start has run.</summary>
        internal bool started;

        public bool useGUILayout { get; set; } = true;

        public static void print(object message)
        {
            Debug.Log(message);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Internal.HostLoop.StartCoroutine(this, routine, null);
        }

        public Coroutine StartCoroutine(string methodName)
        {
            return StartCoroutine(methodName, null);
        }

        public Coroutine StartCoroutine(string methodName, object value)
        {
            IEnumerator routine = Internal.HostLoop.InvokeForEnumerator(this, methodName, value);
            if (routine == null)
            {
                Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
                return null;
            }
            return Internal.HostLoop.StartCoroutine(this, routine, methodName);
        }

        public void StopCoroutine(Coroutine routine)
        {
            Internal.HostLoop.StopCoroutines(this, c => c == routine);
        }

        public void StopCoroutine(IEnumerator routine)
        {
            Internal.HostLoop.StopCoroutines(this, c => c.Root == routine);
        }

        public void StopCoroutine(string methodName)
        {
            Internal.HostLoop.StopCoroutines(this, c => c.MethodName == methodName);
        }

        public void StopAllCoroutines()
        {
            Internal.HostLoop.StopCoroutines(this, c => true);
        }

        public void Invoke(string methodName, float time)
        {
            Internal.HostLoop.StartCoroutine(this, InvokeAfter(methodName, time, -1f), "Invoke:" + methodName);
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            Internal.HostLoop.StartCoroutine(this, InvokeAfter(methodName, time, repeatRate), "Invoke:" + methodName);
        }

        public void CancelInvoke()
        {
            Internal.HostLoop.StopCoroutines(this, c => c.MethodName != null && c.MethodName.StartsWith("Invoke:"));
        }

        public void CancelInvoke(string methodName)
        {
            Internal.HostLoop.StopCoroutines(this, c => c.MethodName == "Invoke:" + methodName);
        }

        public bool IsInvoking()
        {
            return Internal.HostLoop.HasCoroutine(this, c => c.MethodName != null && c.MethodName.StartsWith("Invoke:"));
        }

        public bool IsInvoking(string methodName)
        {
            return Internal.HostLoop.HasCoroutine(this, c => c.MethodName == "Invoke:" + methodName);
        }

        private IEnumerator InvokeAfter(string methodName, float time, float repeatRate)
        {
            if (time > 0f)
            {
                yield return new WaitForSeconds(time);
            }
            else
            {
                yield return null;
            }
            while (true)
            {
                Internal.HostLoop.InvokeByName(this, methodName, null);
                if (repeatRate < 0f)
                {
                    yield break;
                }
                if (repeatRate > 0f)
                {
                    yield return new WaitForSeconds(repeatRate);
                }
                else
                {
                    yield return null;
                }
            }
        }
    }
}
