/*
 * Repository that keeps one configuration data object and passes it to each
 * DAIStarRepositoryConnection it creates. Init accepts a given object only once: repeating the
 * same instance is allowed, while a different one or null throws FailException. Init also derives
 * BrokerContext from that configuration. ConnectToRepository builds a new connection on every call
 * and remembers only the latest one. Setting ConfigurationData forwards the new value to that
 * connection if it implements IConfiguration.
 */
using Zentevik.EvvaVex.Public.Exceptions;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel;

using Zentevik.EvvaVex.Private.Base.Utilities.Config;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Generic
{
    public class DAIStarRepository : Private.Interfaces.Utilities.IConfiguration, Private.Connectivity.Interfaces.Utilities.ISessionID, Private.Interfaces.Utilities.IBrokerContext, IDataRepository
    {
        private IDataObject configurationData;

        private IDataRepositoryConnection repositoryConnection;

        #region IDataRepository Members

        public virtual void Init(IDataObject initData)
        {
            // Runs before the null check. Example: after Init(A), Init(A) succeeds again, Init(B)
            // throws, and Init(null) also throws the "different identity" error.
            if ((configurationData != null) && (configurationData != initData))
            {
                const string msg = "DICOMNativeDataRepository has already been initialized with a different identity.";
                var exception = new FailException(msg, null, ErrorClass.Correspondence,
                                                  ErrorCode.InvalidDataInputInvalidReference);
                Base.Utilities.Logging.Log.LogNonRecoverableError(LogEvent.daiStarRepository, msg, exception);

                throw exception;
            }

            if (initData == null)
            {
                const string msg = "DICOMNativeDataRepository initialization with incomplete data.";
                var exception = new FailException(msg, null, ErrorClass.Correspondence,
                                                  ErrorCode.InsufficientDataInput);
                Base.Utilities.Logging.Log.LogNonRecoverableError(LogEvent.daiStarRepository, msg, exception);

                throw exception;
            }

            // The broker context is computed before the configuration is stored, so if this call
            // throws, configurationData stays unset and Init can be retried.
            BrokerContext = ConfigUtil.DetermineNativeBrokerContext(initData);
            configurationData = initData;
        }

        public virtual IDataRepositoryConnection ConnectToRepository()
        {
            // Called before Init, the connection receives a null configuration; each call replaces
            // the remembered connection.
            repositoryConnection = new DAIStarRepositoryConnection(configurationData);
            return repositoryConnection;
        }

        #endregion

        #region IBrokerContext Members

        public virtual string BrokerContext { get; set; }

        #endregion

        #region IConfiguration Members

        public virtual IDataObject ConfigurationData
        {
            get { return configurationData; }
            // Skips Init's identity and null checks and leaves BrokerContext as it was.
            set {
                configurationData = value;
                var cfg = repositoryConnection as Private.Interfaces.Utilities.IConfiguration;
                if (cfg != null)
                    cfg.ConfigurationData = value;
            }
        }

        #endregion

        #region ISessionID Members

        public virtual string SessionID { get; set; }

        #endregion
    }
}
