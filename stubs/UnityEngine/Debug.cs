// Part of the stand-in for the Unity engine: the log, written to standard output.
using System;

namespace UnityEngine
{
    public interface ILogger
    {
        /// <summary>When false, every message is dropped.</summary>
        bool logEnabled { get; set; }

        void Log(string type, object message);
    }

    public class Logger : ILogger
    {
        public bool logEnabled { get; set; } = true;

        public void Log(string type, object message)
        {
            if (!logEnabled) return;
            Console.WriteLine(type == null ? Convert.ToString(message) : type + ": " + message);
        }
    }

    public static class Debug
    {
        public static ILogger unityLogger { get; } = new Logger();

        public static void Log(object message) => unityLogger.Log(null, message);
        public static void LogWarning(object message) => unityLogger.Log("Warning", message);
        public static void LogError(object message) => unityLogger.Log("Error", message);
    }
}
