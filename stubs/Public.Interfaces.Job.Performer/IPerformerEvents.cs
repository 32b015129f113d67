// Stand-in for the platform's performer status event.
namespace Zentevik.EvvaVex.Public.Interfaces.Job.Performer
{
    public interface IPerformerEvents
    {
        event PerformerChangedEventHandler PerformerChanged;
    }
}
