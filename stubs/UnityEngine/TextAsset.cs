// Stand-in for UnityEngine.TextAsset (a file shipped in the app's resources). No art ships, so
// Resources.Load never hands one out.
namespace UnityEngine
{
    public class TextAsset : Object
    {
        private readonly byte[] content = new byte[0];

        public byte[] bytes { get { return (byte[])content.Clone(); } }
    }
}
