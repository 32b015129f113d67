namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Media
{
    /// <summary>
    /// The insert and eject events of the removable media service ("RemovableMediaService"), registered per
    /// repository id: the service calls the handler with a RemovableMediaEventArgs.
    /// </summary>
    public interface IMediaManagementServiceEvents
    {
        void RegisterInsertEvent(RemovableMediaEventHandler handler, string repositoryId);
        void UnregisterInsertEvent(RemovableMediaEventHandler handler, string repositoryId);
        void RegisterEjectEvent(RemovableMediaEventHandler handler, string repositoryId);
        void UnregisterEjectEvent(RemovableMediaEventHandler handler, string repositoryId);
    }
}
