namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Media
{
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

    /// <summary>
    /// Listeners of the content of a DICOM home folder: the service calls them when the content below that
    /// folder changed (see IRepositoryService.RepositoryUpdated).
    /// </summary>
    public interface IRepositoryServiceEvents
    {
        void RegisterRepositoryUpdateEvent(RepositoryUpdatedEventHandler handler, string dicomHomeDirectory);
        void UnregisterRepositoryUpdateEvent(RepositoryUpdatedEventHandler handler, string dicomHomeDirectory);
    }
}
