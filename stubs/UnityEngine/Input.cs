// Stand-in for UnityEngine.Input (mouse and keyboard state). Fed by the host through
// Internal.HostInput (mouse position in Unity's screen pixels, origin bottom-left; buttons; keys;
// typed text). "Down"/"Up" mean changed since the previous frame (Internal.HostLoop.Tick).
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        internal static Vector3 mousePos;
        internal static readonly bool[] mouseHeld = new bool[3];
        internal static readonly HashSet<KeyCode> keysHeld = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> keysHeldLastFrame = new HashSet<KeyCode>();
        internal static string typed = string.Empty;

        public static Vector3 mousePosition { get { return mousePos; } }

        /// <summary>Characters typed this frame ('\b' is backspace).</summary>
        public static string inputString { get { return typed; } }

        public static bool GetMouseButton(int button)
        {
            return button >= 0 && button < mouseHeld.Length && mouseHeld[button];
        }

        public static bool GetKey(KeyCode key)
        {
            return keysHeld.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return keysHeld.Contains(key) && !keysHeldLastFrame.Contains(key);
        }

        public static bool GetKeyUp(KeyCode key)
        {
            return !keysHeld.Contains(key) && keysHeldLastFrame.Contains(key);
        }
    }
}
