// The in-memory scene behind the UnityEngine stand-in (no Unity counterpart): every live
// GameObject in creation order, for GameObject.Find and Object.FindObjectOfType.
using System.Collections.Generic;

namespace UnityEngine.Internal
{
    public static class Scene
    {
        private static readonly List<GameObject> gameObjects = new List<GameObject>();
        private static int destroyedSinceCompact;

        internal static void Register(GameObject go)
        {
            gameObjects.Add(go);
        }

        internal static void NoteDestroyed()
        {
            destroyedSinceCompact++;
        }

        /// <summary>Drops destroyed objects from the list (run by the host loop each frame).</summary>
        internal static void Compact()
        {
            if (destroyedSinceCompact > 0)
            {
                gameObjects.RemoveAll(go => go.destroyed);
                destroyedSinceCompact = 0;
            }
        }

        internal static T FindComponent<T>() where T : Object
        {
            foreach (GameObject go in gameObjects.ToArray())
            {
                if (go.activeInHierarchy)
                {
                    T found = go.GetComponent<T>();
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return null;
        }

        internal static GameObject FindGameObject(string name)
        {
            foreach (GameObject go in gameObjects.ToArray())
            {
                if (go.activeInHierarchy && go.name == name)
                {
                    return go;
                }
            }
            return null;
        }

        /// <summary>Destroys every GameObject at once (a fresh scene for tests).</summary>
        public static void Clear()
        {
            foreach (GameObject go in gameObjects.ToArray())
            {
                Object.DestroyImmediate(go);
            }
            gameObjects.Clear();
            destroyedSinceCompact = 0;
        }
    }
}
