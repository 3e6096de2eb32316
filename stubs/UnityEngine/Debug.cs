// Stand-in for UnityEngine.Debug (Unity's log console): Log/LogWarning/LogError/LogException
// write to the process console (warnings and errors to stderr) and raise
// Application.logMessageReceived. Debug.unityLogger.logEnabled = false silences them.
using System;
using System.Globalization;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public interface ILogger
    {
        bool logEnabled { get; set; }
        LogType filterLogType { get; set; }
        void Log(LogType logType, object message);
    }

    public class Logger : ILogger
    {
        public Logger()
        {
            logEnabled = true;
            filterLogType = LogType.Log;
        }

        public bool logEnabled { get; set; }

        /// <summary>Messages less severe than this are dropped (Log lets everything through).</summary>
        public LogType filterLogType { get; set; }

        public void Log(LogType logType, object message)
        {
            Debug.Write(logType, message == null ? "Null" : message.ToString(), string.Empty);
        }
    }

    public static class Debug
    {
        private static readonly object consoleLock = new object();

        public static ILogger unityLogger { get; } = new Logger();

        public static bool isDebugBuild { get; set; } = true;

        public static void Log(object message) { Write(LogType.Log, Format(message), string.Empty); }
        public static void Log(object message, Object context) { Log(message); }
        public static void LogWarning(object message) { Write(LogType.Warning, Format(message), string.Empty); }
        public static void LogWarning(object message, Object context) { LogWarning(message); }
        public static void LogError(object message) { Write(LogType.Error, Format(message), Environment.StackTrace); }
        public static void LogError(object message, Object context) { LogError(message); }

        public static void LogException(Exception exception)
        {
            Write(LogType.Exception, exception == null ? "Null" : exception.GetType().Name + ": " + exception.Message, exception == null ? string.Empty : exception.ToString());
        }

        public static void LogException(Exception exception, Object context) { LogException(exception); }

        public static void LogFormat(string format, params object[] args) { Log(string.Format(CultureInfo.InvariantCulture, format, args)); }
        public static void LogWarningFormat(string format, params object[] args) { LogWarning(string.Format(CultureInfo.InvariantCulture, format, args)); }
        public static void LogErrorFormat(string format, params object[] args) { LogError(string.Format(CultureInfo.InvariantCulture, format, args)); }

        public static void Assert(bool condition)
        {
            if (!condition)
            {
                Write(LogType.Assert, "Assertion failed", Environment.StackTrace);
            }
        }

        public static void Assert(bool condition, object message)
        {
            if (!condition)
            {
                Write(LogType.Assert, Format(message), Environment.StackTrace);
            }
        }

        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void Break() { }

        private static string Format(object message)
        {
            return message == null ? "Null" : message.ToString();
        }

        private static int Severity(LogType type)
        {
            switch (type)
            {
                case LogType.Log: return 0;
                case LogType.Warning: return 1;
                default: return 2;
            }
        }

        internal static void Write(LogType type, string message, string stackTrace)
        {
            if (!unityLogger.logEnabled || Severity(type) < Severity(unityLogger.filterLogType))
            {
                return;
            }

            lock (consoleLock)
            {
                switch (type)
                {
                    case LogType.Log:
                        Console.Out.WriteLine(message);
                        break;
                    case LogType.Warning:
                        Console.Error.WriteLine("Warning: " + message);
                        break;
                    case LogType.Exception:
                        Console.Error.WriteLine("Exception: " + stackTrace);
                        break;
                    default:
                        Console.Error.WriteLine("Error: " + message);
                        break;
                }
            }

            Application.RaiseLogMessage(message, stackTrace, type);
        }
    }
}
