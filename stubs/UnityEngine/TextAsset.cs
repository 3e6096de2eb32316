// Stand-in for UnityEngine.TextAsset (a text or binary file shipped in the app's resources).
// Resources.Load finds none, but one can be made from a string as in Unity.
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        private readonly byte[] content;

        public TextAsset()
            : this(string.Empty)
        {
        }

        public TextAsset(string text)
        {
            content = Encoding.UTF8.GetBytes(text ?? string.Empty);
        }

        public string text { get { return Encoding.UTF8.GetString(content); } }

        public byte[] bytes { get { return (byte[])content.Clone(); } }

        public override string ToString()
        {
            return text;
        }
    }
}
