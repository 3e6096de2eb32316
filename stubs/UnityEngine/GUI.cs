// Stand-in for UnityEngine.GUI (Unity's immediate-mode GUI, used from OnGUI). Nothing is drawn;
// TextField applies the text the host typed this frame (Input.inputString) to the field.
namespace UnityEngine
{
    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static bool changed { get; set; }

        public static string TextField(Rect position, string text)
        {
            return TextField(position, text, -1);
        }

        public static string TextField(Rect position, string text, int maxLength)
        {
            string result = text ?? string.Empty;
            if (!enabled)
            {
                return result;
            }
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
            if (result != (text ?? string.Empty))
            {
                changed = true;
            }
            return result;
        }

        public static void Label(Rect position, string text)
        {
        }

        public static void Box(Rect position, string text)
        {
        }

        public static void DrawTexture(Rect position, Texture image)
        {
        }
    }
}
