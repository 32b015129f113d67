// Stand-in for the platform's log service writers: Statistical writes statistics lines (originator, event, type, text) to the console.
using System;
using Zentevik.EvvaVex.Private.Interfaces.Logging;

namespace Zentevik.EvvaVex.Public.Interfaces.Log.Service
{
    public class LogWriterInt
    {
        private readonly string kind;

        private LogWriterInt(string kind)
        {
            this.kind = kind;
        }

        public static readonly LogWriterInt Statistical = new LogWriterInt("STATISTICS");

        public void Info(int originatorId, int eventId, EventType eventType, string text)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + kind + " [" + originatorId + "/" + eventId + "] " + eventType + ": " + text);
        }
    }
}
