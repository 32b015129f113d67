using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Mpps
{
    /// <summary>
    /// Composes MPPS objects (N-CREATE at the start of a procedure step, N-SET at its end) from an
    /// exam in a source repository, using the dictionary of the MPPS cache.
    /// </summary>
    public interface IMppsExtract
    {
        void Init(IDataRepositoryConnection srcConnection, IDataRepositoryConnection tgtConnection);

        IPersistentDataObject ExtractInitial(string examRoid, IPersistentDataObject mppsSourceData);

        IPersistentDataObject ExtractFinal(string examRoid, IPersistentDataObject mppsSourceData);
    }
}
