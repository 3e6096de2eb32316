// Stand-in for UnityEngine.Application (the running app's paths, platform and URL opening).
// The host sets persistentDataPath, temporaryCachePath, platform, identifier and version
// (public setters); OpenURL and Quit only log (and are recorded on Internal.HostLoop).
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        private static string persistentPath;
        private static string cachePath;
        private static string dataFolder;

        /// <summary>Raised for every Debug.Log* message (main thread or not).</summary>
        public static event LogCallback logMessageReceived;

        /// <summary>Same as logMessageReceived (Unity raises it from any thread).</summary>
        public static event LogCallback logMessageReceivedThreaded;

        internal static void RaiseLogMessage(string condition, string stackTrace, LogType type)
        {
            LogCallback handler = logMessageReceived;
            if (handler != null)
            {
                handler(condition, stackTrace, type);
            }
            handler = logMessageReceivedThreaded;
            if (handler != null)
            {
                handler(condition, stackTrace, type);
            }
        }

        private static string DefaultRoot
        {
            get { return Path.Combine(Path.GetTempPath(), "UnityHost"); }
        }

        /// <summary>The app's save folder. Set by the host; created when set or first read.</summary>
        public static string persistentDataPath
        {
            get
            {
                if (persistentPath == null)
                {
                    persistentDataPath = Path.Combine(DefaultRoot, "persistent");
                }
                return persistentPath;
            }
            set
            {
                persistentPath = value;
                if (!string.IsNullOrEmpty(value))
                {
                    Directory.CreateDirectory(value);
                }
            }
        }

        /// <summary>The app's cache folder. Set by the host; created when set or first read.</summary>
        public static string temporaryCachePath
        {
            get
            {
                if (cachePath == null)
                {
                    temporaryCachePath = Path.Combine(DefaultRoot, "cache");
                }
                return cachePath;
            }
            set
            {
                cachePath = value;
                if (!string.IsNullOrEmpty(value))
                {
                    Directory.CreateDirectory(value);
                }
            }
        }

        public static string dataPath
        {
            get { return dataFolder ?? AppContext.BaseDirectory; }
            set { dataFolder = value; }
        }

        public static string streamingAssetsPath
        {
            get { return Path.Combine(dataPath, "StreamingAssets"); }
        }

        /// <summary>The platform the app runs as; the host's setting (Android unless set).</summary>
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.Android;

        public static bool isMobilePlatform
        {
            get { return platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer; }
        }

        public static bool isEditor
        {
            get { return platform == RuntimePlatform.WindowsEditor || platform == RuntimePlatform.OSXEditor || platform == RuntimePlatform.LinuxEditor; }
        }

        public static bool isPlaying { get { return true; } }

        public static bool isFocused { get; set; } = true;

        /// <summary>The app's bundle identifier; the host's setting.</summary>
        public static string identifier { get; set; } = "com.unityhost.game";

        public static string bundleIdentifier
        {
            get { return identifier; }
            set { identifier = value; }
        }

        public static string version { get; set; } = "1.0";
        public static string productName { get; set; } = "Game";
        public static string companyName { get; set; } = "Studio";
        public static string unityVersion { get { return "5.6.0f3"; } }
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }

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

    public enum SystemLanguage
    {
        Afrikaans = 0,
        Arabic = 1,
        Basque = 2,
        Belarusian = 3,
        Bulgarian = 4,
        Catalan = 5,
        Chinese = 6,
        Czech = 7,
        Danish = 8,
        Dutch = 9,
        English = 10,
        Estonian = 11,
        Faroese = 12,
        Finnish = 13,
        French = 14,
        German = 15,
        Greek = 16,
        Hebrew = 17,
        Hungarian = 18,
        Icelandic = 19,
        Indonesian = 20,
        Italian = 21,
        Japanese = 22,
        Korean = 23,
        Latvian = 24,
        Lithuanian = 25,
        Norwegian = 26,
        Polish = 27,
        Portuguese = 28,
        Romanian = 29,
        Russian = 30,
        SerboCroatian = 31,
        Slovak = 32,
        Slovenian = 33,
        Spanish = 34,
        Swedish = 35,
        Thai = 36,
        Turkish = 37,
        Ukrainian = 38,
        Vietnamese = 39,
        ChineseSimplified = 40,
        ChineseTraditional = 41,
        Unknown = 42
    }
}
