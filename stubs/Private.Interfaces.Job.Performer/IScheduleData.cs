// Stand-in for the platform's interface of a performer that takes data scheduled while it runs.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Job.Performer
{
    public interface IScheduleData
    {
        void ScheduleData(IDataObject dataObject);
    }
}
