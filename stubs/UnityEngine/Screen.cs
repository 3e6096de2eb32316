// Stand-in for UnityEngine.Screen (the device screen). Size and dpi are the host's settings
// (public setters; 1280x720 at 160 dpi unless set).
namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get; set; } = 1280;
        public static int height { get; set; } = 720;
        public static float dpi { get; set; } = 160f;
    }
}
