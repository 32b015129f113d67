using Zentevik.EvvaVex.Private.Base.Repository.Query;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Connectivity.Acrnema.Piim {
    /// <summary>
    /// DORLELIO ACR NEMA Query Controller class
    /// </summary>
    public sealed class PMSACRNEMAQueryController : QueryController, IDICOMPMSController {
        /// <summary>
        /// Initialize proxy.
        /// <para>dorlelioLevel and dorlelioConnection are the dorlelio pool level and connection</para>
        /// <para>dataDictionary is the dictionary for the dorlelio pool level</para>
        /// <para>nativeLevel and nativeConnection are the native level and connection</para>
        /// </summary>
        public void Init(IDataRepository dorlelioLevel, IDataRepositoryConnection dorlelioConnection, IDataDictionary dataDictionary, IDataRepository nativeLevel, IDataRepositoryConnection nativeConnection, IDataObject config) {
            // Only logs when the query log is on; the other levels and the config are not used
            // here, only the DORLELIO connection.
            if (LogEvent.query.isOn) {
                Log.LogInfo(LogEvent.query, "PMSACRNEMAQueryController.Init()");
            }
            base.Init(dorlelioConnection, true);
        }
    }
}
