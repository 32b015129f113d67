// Stand-in for the platform's statistical log event types.
namespace Zentevik.EvvaVex.Private.Interfaces.Logging
{
    public enum EventType
    {
        /// <summary>Time taken to compose the data of a virtual (removable-media) repository.</summary>
        CONNECTIVITY_VRFILECREATION_TIME = 1,
    }
}
