// Stand-in for UnityEngine.Resources (assets built into the app). No art ships, so Load finds
// nothing (null).
namespace UnityEngine
{
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            return null;
        }

        public static void UnloadAsset(Object assetToUnload)
        {
        }
    }
}
