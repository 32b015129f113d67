using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim
{
    /// <summary>
    /// A controller of a PIIM repository connection: it does one kind of work (query, read/import, write/export,
    /// move, delete, MPPS ...) for the PIIM (dorlelio) level on top of the native DICOM level below it. The
    /// connection creates it through the broker and hands it both levels.
    /// </summary>
    public interface IDICOMPMSController
    {
        /// <summary>
        /// Gives the controller the PIIM repository and connection with their dictionary, the native repository
        /// and connection, and the configuration of the repository.
        /// </summary>
        void Init(IDataRepository dorlelioLevel, IDataRepositoryConnection dorlelioConnection, IDataDictionary dataDictionary,
            IDataRepository nativeLevel, IDataRepositoryConnection nativeConnection, IDataObject config);
    }
}
