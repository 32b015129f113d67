// Stand-in for the platform's step execution statuses, as handed to a performer's ReleaseResources (the values of the performer's end status).
using Zentevik.EvvaVex.Public.Interfaces.Job.Performer;

namespace Zentevik.EvvaVex.Public.Interfaces.Job.StepExecutor
{
    public static class StepStatus
    {
        public const int EXECUTION_SUCCESS = (int)PerformerStatus.Success;
        public const int EXECUTION_ERROR = (int)PerformerStatus.Failure;
        public const int EXECUTION_CANCELED = (int)PerformerStatus.Cancelled;
    }
}
