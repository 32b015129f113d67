// Stand-in for the platform's status of a removable-media event.
namespace Zentevik.EvvaVex.Private.Interfaces.RemovableMediaEvents
{
    public enum EventStatusValue
    {
        Failed = 1,
    }
}
