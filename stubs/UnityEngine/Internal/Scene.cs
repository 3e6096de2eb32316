// The in-memory scene behind the UnityEngine stand-in (no Unity counterpart): every live
// GameObject in creation order, for Find and FindObjectOfType.
using System;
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

        /// <summary>Every live GameObject, active or not, in creation order (a copy).</summary>
        public static IEnumerable<GameObject> GameObjects
        {
            get
            {
                foreach (GameObject go in gameObjects.ToArray())
                {
                    if (!go.destroyed)
                    {
                        yield return go;
                    }
                }
            }
        }

        /// <summary>Number of live GameObjects.</summary>
        public static int Count
        {
            get
            {
                int n = 0;
                foreach (GameObject go in gameObjects)
                {
                    if (!go.destroyed)
                    {
                        n++;
                    }
                }
                return n;
            }
        }

        internal static IEnumerable<Object> FindObjects(Type type, bool includeInactive)
        {
            foreach (GameObject go in gameObjects.ToArray())
            {
                if (go.destroyed || (!includeInactive && !go.activeInHierarchy))
                {
                    continue;
                }
                if (type.IsInstanceOfType(go))
                {
                    yield return go;
                    continue;
                }
                foreach (Component c in go.components.ToArray())
                {
                    if (!c.destroyed && type.IsInstanceOfType(c))
                    {
                        yield return c;
                    }
                }
            }
        }

        internal static GameObject FindGameObject(string name)
        {
            if (name == null)
            {
                return null;
            }
            string path = name.TrimStart('/');
            bool rootOnly = name.StartsWith("/");
            string[] parts = path.Split('/');
            foreach (GameObject go in gameObjects.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy || go.name != parts[parts.Length - 1])
                {
                    continue;
                }
                Transform t = go.transform;
                bool match = true;
                for (int i = parts.Length - 2; i >= 0; i--)
                {
                    t = t.parent;
                    if (t == null || t.name != parts[i])
                    {
                        match = false;
                        break;
                    }
                }
                if (match && (!rootOnly || t.parent == null))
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
                if (!go.destroyed && go.transform.parent == null)
                {
                    Object.DestroyImmediate(go);
                }
            }
            foreach (GameObject go in gameObjects.ToArray())
            {
                if (!go.destroyed)
                {
                    Object.DestroyImmediate(go);
                }
            }
            gameObjects.Clear();
            destroyedSinceCompact = 0;
        }
    }
}
