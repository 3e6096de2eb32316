// Stand-in for UnityEngine.Application (the running app's folders, platform and URL opening).
// persistentDataPath, temporaryCachePath, platform and identifier are the host's settings (public
// setters); OpenURL and Quit only log (and are recorded on Internal.HostLoop).
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        private static string persistentPath;
        private static string cachePath;

        /// <summary>The app's save folder: the host's setting; created when set or first read.</summary>
        public static string persistentDataPath
        {
            get
            {
                if (persistentPath == null)
                {
                    persistentDataPath = Path.Combine(Path.GetTempPath(), "UnityHost", "persistent");
                }
                return persistentPath;
            }
            set
            {
                persistentPath = value;
                Directory.CreateDirectory(value);
            }
        }

        /// <summary>The app's cache folder: the host's setting; created when set or first read.</summary>
        public static string temporaryCachePath
        {
            get
            {
                if (cachePath == null)
                {
                    temporaryCachePath = Path.Combine(Path.GetTempPath(), "UnityHost", "cache");
                }
                return cachePath;
            }
            set
            {
                cachePath = value;
                Directory.CreateDirectory(value);
            }
        }

        /// <summary>The platform the app runs as: the host's setting (Android unless set).</summary>
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.Android;

        /// <summary>The app's bundle identifier: the host's setting.</summary>
        public static string identifier { get; set; } = "com.unityhost.game";

        public static void OpenURL(string url)
        {
            Debug.Log("Application.OpenURL: " + url);
            Internal.HostLoop.RecordOpenedUrl(url);
        }

        public static void Quit()
        {
            Debug.Log("Application.Quit");
            Internal.HostLoop.RequestQuit();
        }
    }
}
