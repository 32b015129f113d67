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

        /// <summary>As Log, with references (files, links) that belong to the message.</summary>
        public static void Log(int originatorId, int eventId, string[] descriptionParams, string[] resolutionParams, string[] references)
        {
            Log(originatorId, eventId, descriptionParams, resolutionParams);
            if (references != null)
                lock (sync) Console.WriteLine("    references: " + Join(references));
        }

        private static string Join(string[] values)
        {
            return values == null ? "-" : "{" + string.Join(", ", values) + "}";
        }
    }
}
