// Stand-in for the platform's performer status-change callback.
namespace Zentevik.EvvaVex.Public.Interfaces.Job.Performer
{
    public delegate void PerformerChangedEventHandler(IPerformer performer, PerformerStatus status, bool hanging);
}
