// Stand-in for the platform's performer progress events.
namespace Zentevik.EvvaVex.Public.Interfaces.Job.Performer
{
    public interface IPerformerProgressEvents
    {
        event PerformerProgressChangedEventHandler PerformerProgressChanged;

        event UserProgressChangedEventHandler UserProgressChanged;
    }
}
