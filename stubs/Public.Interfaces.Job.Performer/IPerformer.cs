// Stand-in for the platform's performer interface: start values in, Start on its own thread, status and out-params back.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.Job.Performer
{
    public interface IPerformer : IPerformerEvents, IPerformerProgressEvents
    {
        void SetStartValues(IDataObject inParameters, int priority, PerformerRunMode runMode);

        void Start();

        void CancelRequest();

        /// <summary>Asks a running job to stop now (breaking off its current step).</summary>
        void AbortRequest();

        void Destroy();

        PerformerStatus Status { get; }

        IDataObject OutParameters { get; }

        /// <summary>The in-params given with the start values.</summary>
        IDataObject InParameters { get; }

        /// <summary>Steps done so far.</summary>
        int Progress { get; }

        /// <summary>Steps in all.</summary>
        int Completion { get; }

        /// <summary>True while the job waits for something outside it (a medium, the user).</summary>
        bool IsHanging { get; }

        /// <summary>True once an abort was asked for.</summary>
        bool AbortFlag { get; }

        /// <summary>True once a cancel was asked for.</summary>
        bool CancelFlag { get; }
    }
}
