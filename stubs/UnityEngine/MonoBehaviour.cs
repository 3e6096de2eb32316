// Stand-in for UnityEngine.MonoBehaviour (a script component). The host loop
// (Internal.HostLoop) calls its Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable,
// OnDestroy and OnApplicationPause/OnApplicationFocus methods, found by name as Unity does.
namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        /// <summary>Set by the host loop once Awake has run.</summary>
        internal bool awakened;

        /// <summary>Set by the host loop once Start has run.</summary>
        internal bool started;
    }
}
