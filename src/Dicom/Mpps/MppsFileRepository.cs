/*
 * File-backed repository for MPPS objects. The constructor fixes its data and dictionary index
 * file names and the "MPPS_FILE" broker context, then reads properties. SetupCacheRepository
 * builds a separate repository through the same broker and initializes it with a config object
 * holding the dir argument and the file name.
 */
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

using Zentevik.EvvaVex.Private.Base.FileRepository;

using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Mpps
{
    public class MppsFileRepository : FileDataRepository
    {
        public MppsFileRepository() : base()
        {
            if (LogEvent.mppsRepository.isOn)
            {
                Private.Base.Utilities.Logging.Log.LogInfo(LogEvent.mppsRepository, "MppsFileRepository()");
            }

            fileName = "Mpps.apf";
            dataDictionaryIndexFile = "MppsDataDictionaryIndex.apf";
            brokerContext = "MPPS_FILE";
            // Both the field and the property are set before GetProperties runs, so property
            // loading sees this context.
            this.BrokerContext = brokerContext;

            GetProperties();
        }

        public static IDataRepository SetupCacheRepository(string dir)
        {
            IDataObject configData = (IDataObject)Broker.GetBroker("MPPS_FILE").CreateInstance("IDataObject");
            configData.Init(null);

            // The dir argument and the file name are stored under two config attribute tags that
            // the repository's Init reads.
            DataItemsFactoryUtil.SetIString((IDataObjectWriteAccess)configData, 805376036u, dir);
            DataItemsFactoryUtil.SetIString((IDataObjectWriteAccess)configData, 805392390u, "Mpps.apf");

            IDataRepository cache =
                (IDataRepository)Broker.GetBroker("MPPS_FILE").CreateInstance("IDataRepository");
            cache.Init(configData);
            return cache;
        }

        protected override void SetupVerifier()
        {
            base.SetupVerifier();
            // Runs after base setup so the repair flag applies to the verifier the base class has
            // just created.
            verifier.RepairInvalidDataObjects = true;
        }
    }
}
