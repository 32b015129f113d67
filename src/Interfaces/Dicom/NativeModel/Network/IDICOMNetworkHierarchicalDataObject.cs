using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
    /// <summary>
    /// A data object of a DICOM network repository's hierarchy: it fetches its children through
    /// the repository connection it belongs to, and caches them until reset.
    /// </summary>
    public interface IDICOMNetworkHierarchicalDataObject
    {
        IDataRepositoryConnection Connection { get; set; }

        /// <summary>Forgets the cached children, so they are fetched again.</summary>
        void ResetChildren();
    }
}
