namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Media
{
    /// <summary>
    /// The file repository service: told when the content below a DICOM home folder changed, so
    /// that it can inform the listeners of that folder.
    /// </summary>
    public interface IRepositoryService
    {
        void RepositoryUpdated(string dicomHomeDirectory);
    }
}
