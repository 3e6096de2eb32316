// Stand-in for UnityEngine.TextAsset (a file shipped in the app's resources): the file's bytes,
// as Resources.Load read them.
namespace UnityEngine
{
    public class TextAsset : Object
    {
        private readonly byte[] content = new byte[0];

        internal TextAsset(byte[] content)
        {
            this.content = content;
        }

        public byte[] bytes { get { return (byte[])content.Clone(); } }
    }
}
