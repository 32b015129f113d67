// Stand-in for the platform's job event interface.
namespace Zentevik.EvvaVex.Public.Interfaces.Job.Queue
{
    public interface IJobEvents
    {
        event JobChangedEventHandler JobChanged;
    }
}
