// Stand-in for UnityEngine.Input (mouse and keyboard state). Fed by the host through
// Internal.HostInput (mouse position in Unity's screen coordinates, origin bottom-left; buttons;
// keys; typed text). "Down"/"Up" mean changed since the previous frame (Internal.HostLoop.Tick).
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        internal static Vector3 mousePos;
        internal static readonly bool[] mouseHeld = new bool[7];
        internal static readonly bool[] mouseHeldLastFrame = new bool[7];
        internal static readonly HashSet<KeyCode> keysHeld = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> keysHeldLastFrame = new HashSet<KeyCode>();
        internal static string typed = string.Empty;
        internal static Vector2 scroll;

        public static Vector3 mousePosition { get { return mousePos; } }

        public static Vector2 mouseScrollDelta { get { return scroll; } }

        public static bool mousePresent { get { return !Application.isMobilePlatform; } }

        public static bool multiTouchEnabled { get; set; } = true;

        public static bool simulateMouseWithTouches { get; set; } = true;

        public static bool touchSupported { get { return Application.isMobilePlatform; } }

        /// <summary>Touches are reported through the mouse (simulateMouseWithTouches), so none here.</summary>
        public static int touchCount { get { return 0; } }

        /// <summary>Characters typed this frame ('\b' is backspace, '\n' return).</summary>
        public static string inputString { get { return typed; } }

        public static bool GetMouseButton(int button)
        {
            return button >= 0 && button < mouseHeld.Length && mouseHeld[button];
        }

        public static bool GetMouseButtonDown(int button)
        {
            return button >= 0 && button < mouseHeld.Length && mouseHeld[button] && !mouseHeldLastFrame[button];
        }

        public static bool GetMouseButtonUp(int button)
        {
            return button >= 0 && button < mouseHeld.Length && !mouseHeld[button] && mouseHeldLastFrame[button];
        }

        public static bool GetKey(KeyCode key)
        {
            if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6)
            {
                return GetMouseButton(key - KeyCode.Mouse0);
            }
            return keysHeld.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6)
            {
                return GetMouseButtonDown(key - KeyCode.Mouse0);
            }
            return keysHeld.Contains(key) && !keysHeldLastFrame.Contains(key);
        }

        public static bool GetKeyUp(KeyCode key)
        {
            if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6)
            {
                return GetMouseButtonUp(key - KeyCode.Mouse0);
            }
            return !keysHeld.Contains(key) && keysHeldLastFrame.Contains(key);
        }

        public static bool anyKey
        {
            get
            {
                if (keysHeld.Count > 0)
                {
                    return true;
                }
                foreach (bool held in mouseHeld)
                {
                    if (held)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public static bool anyKeyDown
        {
            get
            {
                foreach (KeyCode key in keysHeld)
                {
                    if (!keysHeldLastFrame.Contains(key))
                    {
                        return true;
                    }
                }
                for (int i = 0; i < mouseHeld.Length; i++)
                {
                    if (mouseHeld[i] && !mouseHeldLastFrame[i])
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public static void ResetInputAxes()
        {
            keysHeld.Clear();
            for (int i = 0; i < mouseHeld.Length; i++)
            {
                mouseHeld[i] = false;
            }
        }
    }
}
