// Stand-in for the platform's execution statuses as handed to a performer's ReleaseResources (the values of the performer's end status).
using Zentevik.EvvaVex.Public.Interfaces.Job.Performer;

namespace Zentevik.EvvaVex.Private.Base.Job.Performer
{
    public static class ExecutionStatus
    {
        public const int Failed = (int)PerformerStatus.Failure;
    }
}
