// Stand-in for the platform's IO log events, switched by name like every other event.
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;

namespace Zentevik.EvvaVex.Private.Base.Utilities.IO
{
    public class LogEvent : BaseLogEvent
    {
        /// <summary>Suspending, resuming and throttling of tasks.</summary>
        public static readonly BaseLogEvent SuspendResume = new LogEvent().Init(1, 5, "SuspendResume");
    }
}
