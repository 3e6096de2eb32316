// Stand-in for UnityEngine.Resources (assets built into the app). As Unity's Resources folders,
// the game's Resources folder is copied beside the program; Load finds a TextAsset there by its
// path without extension (a .bytes or .txt file), and nothing else.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(TextAsset))
            {
                return null;
            }
            foreach (string extension in new[] { ".bytes", ".txt" })
            {
                string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + extension);
                if (File.Exists(file))
                {
                    return new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileName(path) } as T;
                }
            }
            return null;
        }

        public static void UnloadAsset(Object assetToUnload)
        {
        }
    }
}
