// Stand-in for the platform's performer status; the several spellings the code uses for one state share one value.
namespace Zentevik.EvvaVex.Public.Interfaces.Job.Performer
{
    public enum PerformerStatus
    {
        /// <summary>Created, start values may be set, not started yet.</summary>
        JobIdle = 0,
        /// <summary>Started, steps are being executed.</summary>
        Running = 1,
        /// <summary>Stopped before its end; resources may be kept for a later run.</summary>
        Stopped = 2,
        STOPPED = Stopped,
        /// <summary>All steps done without a failure.</summary>
        Success = 3,
        Successful = Success,
        successful = Success,
        Completed = Success,
        COMPLETED = Success,
        completed = Success,
        Done = Success,
        /// <summary>Ended by FailExecution or an exception.</summary>
        Failure = 4,
        Failed = Failure,
        failed = Failure,
        StatusFailed = Failure,
        executionFailed = Failure,
        PERFORMER_FAILED = Failure,
        Error = Failure,
        /// <summary>Ended by a cancel request.</summary>
        Cancelled = 5,
        /// <summary>Not run because there was nothing to do.</summary>
        Skipped = 6,
    }
}
