// Stand-in for UnityEngine.GUI (Unity's immediate-mode GUI, used from OnGUI). Nothing is drawn;
// TextField applies the text the host typed this frame (Input.inputString) to the field.
namespace UnityEngine
{
    public static class GUI
    {
        public static string TextField(Rect position, string text, int maxLength)
        {
            string result = text ?? string.Empty;
            foreach (char c in Input.inputString)
            {
                if (c == '\b')
                {
                    if (result.Length > 0)
                    {
                        result = result.Substring(0, result.Length - 1);
                    }
                }
                else if (c != '\n' && c != '\r')
                {
                    result += c;
                }
            }
            if (maxLength >= 0 && result.Length > maxLength)
            {
                result = result.Substring(0, maxLength);
            }
            return result;
        }
    }
}
