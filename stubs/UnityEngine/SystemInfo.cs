// Stand-in for UnityEngine.SystemInfo (device facts). deviceUniqueIdentifier is the host's setting
// if it sets one, else a random id kept in persistentDataPath/device_unique_id.txt (each data
// folder is one device); graphicsDeviceType is the host's setting (OpenGLES3 unless set).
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

        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.OpenGLES3;
    }
}
