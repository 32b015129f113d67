using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim
{
    /// <summary>
    /// A PIIM connection of a DICOM repository, set up by the repository that made it.
    /// </summary>
    public interface IDICOMPMSConnection
    {
        /// <summary>
        /// Initializes the connection with the repository that made it, the PIIM dictionary, the native repository
        /// below, the broker context of its classes and the repository's configuration.
        /// </summary>
        void Init(IDataRepository repository, IDataDictionary dictionary, IDataRepository nativeLevel, string newBrokerContext, IDataObject config);
    }
}
