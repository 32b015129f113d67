// Stand-in for the platform's job: a performer run submitted to a job queue.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.Job.Queue
{
    public interface IJob
    {
        int Progress { get; }

        int Completion { get; }

        IDataObject OutParameters { get; }

        void Cancel();
    }
}
