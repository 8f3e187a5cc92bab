// Stand-in for the card game's rules engine (MatchLogic): its service logger, critical error logger and metrics hook.
using System;
using System.Collections.Generic;

namespace MatchLogic
{
    public interface IServiceLogger
    {
        void Log(string message, RainierServiceLogger.LogLevel level);
        void Flush();
    }

    // Buffers the lines at or above the client's level until Flush hands them to the client's callback.
    public static class RainierServiceLogger
    {
        // Same-meaning spellings share a value; the order is the severity.
        public enum LogLevel
        {
            Trace,
            debug, Debug = debug, DEBUG = debug,
            General, INFO = General,
            Warning, WARNING = Warning,
            Error, ERROR = Error,
        }

        private class Adapter : IServiceLogger
        {
            public void Log(string message, LogLevel level) => RainierServiceLogger.Log(message, level);

            public void Flush() => RainierServiceLogger.Flush();
        }

        private static readonly List<string> pending = new List<string>();
        private static LogLevel clientLevel = LogLevel.General;
        private static Action<string> clientCallback;

        public static IServiceLogger Logger { get; } = new Adapter();

        public static void InitClientLogging(LogLevel level, Action<string> callback)
        {
            lock (pending)
            {
                clientLevel = level;
                clientCallback = callback;
            }
        }

        public static void Log(string message, LogLevel level = LogLevel.General)
        {
            lock (pending)
            {
                if (level >= clientLevel)
                {
                    pending.Add($"[{level}] {message}");
                }
            }
        }

        public static void Flush()
        {
            List<string> lines;
            Action<string> callback;
            lock (pending)
            {
                lines = new List<string>(pending);
                pending.Clear();
                callback = clientCallback;
            }
            foreach (var line in lines)
            {
                callback?.Invoke(line);
            }
        }

        public static void Clear()
        {
            lock (pending)
            {
                pending.Clear();
            }
        }
    }

    public static class CriticalErrorLogger
    {
        public static void LogCriticalError(string message)
        {
            RainierServiceLogger.Log("CRITICAL: " + message, RainierServiceLogger.LogLevel.Error);
            RainierServiceLogger.Flush();
        }
    }

    // RequeuingMessageHandler counts requeues through Services.Metrics; the counts go to the shared metrics hook.
    public static class Services
    {
        public static class Metrics
        {
            public static void Increment(string name, string tags)
            {
                SharedLogicUtils.source.Services.Metrics.Increment(name, tags);
            }
        }
    }
}
