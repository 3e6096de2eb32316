// Stand-in for UnityEngine.Resources (assets built into the app). No art ships, so every Load
// finds nothing (null / empty array).
using System;

namespace UnityEngine
{
    public static class Resources
    {
        public static Object Load(string path)
        {
            return null;
        }

        public static Object Load(string path, Type systemTypeInstance)
        {
            return null;
        }

        public static T Load<T>(string path) where T : Object
        {
            return null;
        }

        public static Object[] LoadAll(string path)
        {
            return new Object[0];
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            return new T[0];
        }

        public static ResourceRequest LoadAsync(string path)
        {
            return new ResourceRequest();
        }

        public static ResourceRequest LoadAsync<T>(string path) where T : Object
        {
            return new ResourceRequest();
        }

        public static void UnloadAsset(Object assetToUnload)
        {
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            AsyncOperation op = new AsyncOperation();
            op.Complete();
            return op;
        }
    }

    public class ResourceRequest : AsyncOperation
    {
        public ResourceRequest()
        {
            Complete();
        }

        public Object asset { get { return null; } }
    }
}
