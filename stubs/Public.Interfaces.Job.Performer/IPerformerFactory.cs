// Stand-in for the platform's performer factory interface: a new performer for a performer-type alias.
namespace Zentevik.EvvaVex.Public.Interfaces.Job.Performer
{
    public interface IPerformerFactory
    {
        IPerformer CreatePerformerOfType(string performerType);
    }
}
