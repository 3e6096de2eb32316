// Host-side feed for the UnityEngine.Input stand-in (no Unity counterpart): the player and tests
// set the mouse, buttons, keys and typed text here before calling HostLoop.Tick.
using System.Collections.Generic;

namespace UnityEngine.Internal
{
    public static class HostInput
    {
        private static readonly bool[] releaseMouseAfterFrame = new bool[3];
        private static readonly HashSet<KeyCode> releaseKeysAfterFrame = new HashSet<KeyCode>();

        /// <summary>Mouse position in Unity screen pixels, origin at the bottom-left corner.</summary>
        public static void SetMousePosition(float x, float y)
        {
            Input.mousePos = new Vector3(x, y, 0f);
        }

        /// <summary>Holds or releases a mouse button until changed again.</summary>
        public static void SetMouseButton(int button, bool held)
        {
            Input.mouseHeld[button] = held;
            releaseMouseAfterFrame[button] = false;
        }

        /// <summary>Moves the mouse and holds button 0 for the next frame; it is released after that Tick.</summary>
        public static void Click(float x, float y)
        {
            SetMousePosition(x, y);
            Input.mouseHeld[0] = true;
            releaseMouseAfterFrame[0] = true;
        }

        /// <summary>Holds or releases a key until changed again.</summary>
        public static void SetKey(KeyCode key, bool held)
        {
            if (held)
            {
                Input.keysHeld.Add(key);
            }
            else
            {
                Input.keysHeld.Remove(key);
            }
            releaseKeysAfterFrame.Remove(key);
        }

        /// <summary>Holds a key for the next frame; it is released after that Tick.</summary>
        public static void PressKey(KeyCode key)
        {
            Input.keysHeld.Add(key);
            releaseKeysAfterFrame.Add(key);
        }

        /// <summary>Text typed during the next frame (Input.inputString; '\b' deletes).</summary>
        public static void TypeText(string text)
        {
            Input.typed += text ?? string.Empty;
        }

        /// <summary>Releases everything and forgets the previous frame.</summary>
        public static void Reset()
        {
            for (int i = 0; i < Input.mouseHeld.Length; i++)
            {
                Input.mouseHeld[i] = false;
                releaseMouseAfterFrame[i] = false;
            }
            Input.keysHeld.Clear();
            Input.keysHeldLastFrame.Clear();
            releaseKeysAfterFrame.Clear();
            Input.typed = string.Empty;
            Input.mousePos = Vector3.zero;
        }

        /// <summary>Called by HostLoop at the end of each frame.</summary>
        internal static void EndFrame()
        {
            for (int i = 0; i < Input.mouseHeld.Length; i++)
            {
                if (releaseMouseAfterFrame[i])
                {
                    Input.mouseHeld[i] = false;
                    releaseMouseAfterFrame[i] = false;
                }
            }
            Input.keysHeldLastFrame.Clear();
            Input.keysHeldLastFrame.UnionWith(Input.keysHeld);
            foreach (KeyCode key in releaseKeysAfterFrame)
            {
                Input.keysHeld.Remove(key);
            }
            releaseKeysAfterFrame.Clear();
            Input.typed = string.Empty;
        }
    }
}
