// Stand-in for UnityEngine.Debug (Unity's log console): Log writes to the process's standard
// output; LogWarning, LogError and LogException to its standard error.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        private static readonly object consoleLock = new object();

        public static void Log(object message)
        {
            lock (consoleLock)
            {
                Console.Out.WriteLine(Format(message));
            }
        }

        /// <summary>
        /// Unity marks a warning by its log type and adds no text to it. This stub writes the
        /// message to standard error with a "Warning: " prefix instead.
        /// </summary>
        public static void LogWarning(object message)
        {
            Error("Warning: " + Format(message));
        }

        public static void LogError(object message)
        {
            Error("Error: " + Format(message));
        }

        public static void LogException(Exception exception)
        {
            Error("Exception: " + exception);
        }

        private static string Format(object message)
        {
            return message == null ? "Null" : message.ToString();
        }

        private static void Error(string line)
        {
            lock (consoleLock)
            {
                Console.Error.WriteLine(line);
            }
        }
    }
}
