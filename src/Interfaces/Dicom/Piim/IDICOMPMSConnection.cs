using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim
{
    /// <summary>
    /// A PIIM connection of a DICOM repository, set up by the repository that made it. Every PIIM connection
    /// stores objects and takes pushed objects (its write/export controller makes composites of them for the
    /// native level), whichever repository it connects to.
    /// </summary>
    public interface IDICOMPMSConnection : IDataStore, IDataSinkConnection
    {
        /// <summary>
        /// Initializes the connection with the repository that made it, the PIIM dictionary, the native repository
        /// below, the broker context of its classes and the repository's configuration.
        /// </summary>
        void Init(IDataRepository repository, IDataDictionary dictionary, IDataRepository nativeLevel, string newBrokerContext, IDataObject config);
    }
}
