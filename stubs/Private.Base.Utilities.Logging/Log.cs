// Stand-in for the platform's logging service: writes each entry to the console (standard error) with its level and event name.
using System;
using System.Collections.Generic;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Logging
{
    public static class Log
    {
        private static readonly object sync = new object();
        private static readonly Dictionary<string, bool> switches = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<BaseLogEvent> events = new List<BaseLogEvent>();

        /// <summary>Whether events without a switch of their own are on.</summary>
        public static bool DefaultOn = false;

        /// <summary>Debug entries are written only when this is set, even for events that are on.</summary>
        public static bool DebugOn = false;

        internal static void Register(BaseLogEvent e) { lock (sync) events.Add(e); }

        /// <summary>Switches one event, by its name, on or off.</summary>
        public static void Switch(string eventName, bool on) { lock (sync) switches[eventName] = on; }

        public static bool IsSwitchedOn(string eventName)
        {
            lock (sync)
            {
                bool on;
                return eventName != null && switches.TryGetValue(eventName, out on) ? on : DefaultOn;
            }
        }

        private static void Write(string level, BaseLogEvent e, string message, Exception ex)
        {
            string text = DateTime.Now.ToString("HH:mm:ss.fff") + " " + level + " [" + (e == null ? "-" : e.Name) + "] " + message;
            if (ex != null) text += " : " + ex.GetType().Name + ": " + ex.Message;
            lock (sync) Console.Error.WriteLine(text);
        }

        private static bool Enabled(BaseLogEvent e) { return e == null || e.isOn; }

        public static void LogDebug(BaseLogEvent e, string message) { if (DebugOn && Enabled(e)) Write("DEBUG", e, message, null); }
        public static void LogDebug(BaseLogEvent e, string message, Exception ex) { if (DebugOn && Enabled(e)) Write("DEBUG", e, message, ex); }
        public static void LogInfo(BaseLogEvent e, string message) { if (Enabled(e)) Write("INFO", e, message, null); }
        public static void LogInfo(BaseLogEvent e, string message, Exception ex) { if (Enabled(e)) Write("INFO", e, message, ex); }
        public static void LogInfoAlways(BaseLogEvent e, string message) { Write("INFO", e, message, null); }
        public static void LogInfoAlways(BaseLogEvent e, string message, Exception ex) { Write("INFO", e, message, ex); }
        public static void LogWarning(BaseLogEvent e, string message) { Write("WARNING", e, message, null); }
        public static void LogWarning(BaseLogEvent e, string message, Exception ex) { Write("WARNING", e, message, ex); }
        public static void LogFailed(BaseLogEvent e, string message) { Write("FAILED", e, message, null); }
        public static void LogFailed(BaseLogEvent e, string message, Exception ex) { Write("FAILED", e, message, ex); }
        public static void LogFailed(BaseLogEvent e, Exception ex) { Write("FAILED", e, "", ex); }
        public static void LogSuccess(BaseLogEvent e, string message) { Write("SUCCESS", e, message, null); }
        public static void LogCancelled(BaseLogEvent e, string message) { Write("CANCELLED", e, message, null); }
        public static void LogUserRecoverableError(BaseLogEvent e, string message) { Write("ERROR", e, message, null); }
        public static void LogUserRecoverableError(BaseLogEvent e, string message, Exception ex) { Write("ERROR", e, message, ex); }
        public static void LogNonRecoverableError(BaseLogEvent e, string message) { Write("ERROR", e, message, null); }
        public static void LogNonRecoverableError(BaseLogEvent e, string message, Exception ex) { Write("ERROR", e, message, ex); }
        public static void LogNonRecoverableError(BaseLogEvent e, Exception ex) { Write("ERROR", e, "", ex); }
        public static void LogFatalError(BaseLogEvent e, string message) { Write("FATAL", e, message, null); }
        public static void LogFatalError(BaseLogEvent e, string message, Exception ex) { Write("FATAL", e, message, ex); }
        public static void LogStackTrace(BaseLogEvent e, Exception ex) { if (Enabled(e)) Write("TRACE", e, ex == null ? "" : ex.StackTrace, ex); }
        public static void LogStackTrace(BaseLogEvent e, string message, Exception ex) { if (Enabled(e)) Write("TRACE", e, message + (ex == null ? "" : " " + ex.StackTrace), ex); }
    }
}
