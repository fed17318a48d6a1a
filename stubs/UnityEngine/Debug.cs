// Stand-in for UnityEngine.Debug: messages go to the player's output.
using System;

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

    public static class Debug
    {
        /// <summary>True in a development build (the player's --development).</summary>
        public static bool isDebugBuild { get; set; }

        public static void Log(object message) => Write(LogType.Log, message);
        /// <summary>
        /// The context object is ignored in this stub, unlike Unity, where the editor uses it to
        /// highlight the object the message refers to.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);

        private static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            string prefix = type switch
            {
                LogType.Log => "[Log] ",
                LogType.Warning => "[Warning] ",
                _ => "[Error] ",
            };
            StandIn.Runtime.Output.WriteLine(prefix + text);
        }
    }
}
