// Stand-in for UnityEngine.SystemInfo (device facts). deviceUniqueIdentifier is a stable id kept
// in persistentDataPath/device_unique_id.txt unless the host sets one; graphicsDeviceType and
// the other facts are the host's settings (public setters).
using System;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class SystemInfo
    {
        private static readonly object idLock = new object();
        private static string hostId;
        private static string storedId;
        private static string storedIdFile;

        /// <summary>
        /// The device's id: the host's setting if it set one, else a random id kept in
        /// persistentDataPath/device_unique_id.txt (so each data folder is one device).
        /// </summary>
        public static string deviceUniqueIdentifier
        {
            get
            {
                lock (idLock)
                {
                    if (hostId != null)
                    {
                        return hostId;
                    }
                    string file = Path.Combine(Application.persistentDataPath, "device_unique_id.txt");
                    if (storedId == null || storedIdFile != file)
                    {
                        storedId = File.Exists(file) ? File.ReadAllText(file).Trim() : null;
                        if (string.IsNullOrEmpty(storedId))
                        {
                            storedId = Guid.NewGuid().ToString("N");
                            File.WriteAllText(file, storedId);
                        }
                        storedIdFile = file;
                    }
                    return storedId;
                }
            }
            set
            {
                lock (idLock)
                {
                    hostId = value;
                }
            }
        }

        public static string deviceModel { get; set; } = "UnityHost Device";
        public static string deviceName { get; set; } = "UnityHost";

        public static DeviceType deviceType
        {
            get { return Application.isMobilePlatform ? DeviceType.Handheld : DeviceType.Desktop; }
        }

        public static string operatingSystem
        {
            get
            {
                switch (Application.platform)
                {
                    case RuntimePlatform.Android: return "Android OS 7.0 / API-24";
                    case RuntimePlatform.IPhonePlayer: return "iOS 10.3";
                    default: return Environment.OSVersion.ToString();
                }
            }
        }

        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.OpenGLES3;
        public static string graphicsDeviceName { get; set; } = "UnityHost Null Renderer";
        public static string graphicsDeviceVersion { get; set; } = "OpenGL ES 3.0";
        public static int graphicsMemorySize { get; set; } = 512;
        public static int systemMemorySize { get; set; } = 2048;
        public static int processorCount { get { return Environment.ProcessorCount; } }
        public static string processorType { get; set; } = "UnityHost CPU";
        public static int maxTextureSize { get; set; } = 4096;
        public static bool supportsRenderTextures { get { return true; } }
        public static bool supportsImageEffects { get { return true; } }
    }
}
