// Stand-in for the platform's service log toolkit: logs a predefined message (originator, event, parameters) for the user.
using System;

namespace Zentevik.EvvaVex.Public.Services.ServiceToolkit.Logging
{
    public static class PreDefinedToolkit
    {
        private static readonly object sync = new object();

        /// <summary>Writes one line to the console: time, SERVICE, originator/event and the parameters.</summary>
        public static void Log(int originatorId, int eventId, string[] descriptionParams, string[] resolutionParams)
        {
            string line = DateTime.Now.ToString("HH:mm:ss.fff") + " SERVICE [" + originatorId + "/" + eventId + "]"
                + " description: " + Join(descriptionParams) + " resolution: " + Join(resolutionParams);
            lock (sync) Console.WriteLine(line);
        }

        /// <summary>As Log, followed by the references (such as the dump file the entry is about).</summary>
        public static void Log(int originatorId, int eventId, string[] descriptionParams, string[] resolutionParams, string[] references)
        {
            string line = DateTime.Now.ToString("HH:mm:ss.fff") + " SERVICE [" + originatorId + "/" + eventId + "]"
                + " description: " + Join(descriptionParams) + " resolution: " + Join(resolutionParams) + " references: " + Join(references);
            lock (sync) Console.WriteLine(line);
        }

        private static string Join(string[] values)
        {
            return values == null ? "-" : "{" + string.Join(", ", values) + "}";
        }
    }
}
