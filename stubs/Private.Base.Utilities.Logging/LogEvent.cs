// Stand-in for the platform's own log events, switched by name like every other event.
namespace Zentevik.EvvaVex.Private.Base.Utilities.Logging
{
    public class LogEvent : BaseLogEvent
    {
        /// <summary>Deleting stored objects.</summary>
        public static readonly BaseLogEvent delete = new LogEvent().Init(1, 4, "delete");
    }
}
