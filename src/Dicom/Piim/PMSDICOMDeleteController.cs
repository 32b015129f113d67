/*
 * Deletes DICOM objects from a native repository connection, choosing the path by which delete
 * interface that connection implements. Init must run first, because every delete reads the native
 * connection it stores. Single deletes either translate the ROID to a native ROID or hand the
 * unwrapped object to the connection. Batch methods call the single deletes in order and add each
 * item to the output list only after its delete returns, so an exception stops the rest of the
 * batch.
 */
using System;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim
{
    public class PMSDICOMDeleteController : IDICOMPMSController, IDataDelete, Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository.IPkgDataDelete
    {
        #region Member Variables
        #region Data Members

        private IBroker contextBroker;
        private IDataRepositoryConnection dorlelioReposConnection;
        internal IPersistentDataObject dorlelioRoot;
        private IDataRepositoryConnection nativeReposConnection;
        private IDataObject configurationData;
        #endregion
        #endregion

        #region Public Methods

        /// <summary>
        /// Keeps the dorlelio connection, native connection and configuration for later use, then
        /// looks up a broker by name.
        /// </summary>
        public virtual void Init(IDataRepository dorlelioLevel, IDataRepositoryConnection dorlelioConnection, IDataDictionary dataDictionary, IDataRepository nativeLevel, IDataRepositoryConnection nativeConnection, IDataObject config)
        {
            this.dorlelioReposConnection = dorlelioConnection;
            this.configurationData = config;
            this.nativeReposConnection = nativeConnection;

            this.contextBroker = Broker.GetBroker("DORLELIO_DICOM");
        }

        public virtual IDataObject ConfigurationData
        {
            get { return this.configurationData; }
            set { this.configurationData = value; }
        }

        public virtual void DeleteObject(IPersistentDataObject dataObject)
        {
            // The package-delete check comes first, so a connection that implements both
            // interfaces always takes the ROID path.
            if (nativeReposConnection is Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository.IPkgDataDelete)
            {
                DeleteObjectByRoid(dataObject.ROID);
            }
            else if (nativeReposConnection is IDataDelete)
            {
                // The decorator is replaced by its delegator, so the native connection receives
                // the wrapped object.
                if (dataObject is PMSDICOMPersistentDataObjectDecorator)
                    dataObject = ((PMSDICOMPersistentDataObjectDecorator)dataObject).Delegator;
                ((IDataDelete)nativeReposConnection).DeleteObject(dataObject);
            }
        }

        public virtual void DeleteObjects(System.Collections.IList dataObjectCltn, out System.Collections.IList deletedObjectCltn)
        {
            // A null input list leaves the output null. DeleteObjectsByRoid returns an empty list
            // in that case.
            deletedObjectCltn = null;
            if (dataObjectCltn != null)
            {
                int dataObjectCltnCount = dataObjectCltn.Count;
                deletedObjectCltn = new System.Collections.ArrayList(dataObjectCltnCount);
                for (int i = 0; i < dataObjectCltnCount; i++)
                {
                    this.DeleteObject((IPersistentDataObject)dataObjectCltn[i]);
                    deletedObjectCltn.Add(dataObjectCltn[i]);
                }
            }
        }

        public virtual void DeleteObjectByRoid(string roid)
        {
            // ROIDs starting with FRAME are logged as a nonrecoverable error and rejected before
            // any lookup. A null roid throws here at StartsWith.
            if (roid.StartsWith("FRAME"))
            {
                string errMsg = "Delete of Frame is not supported";
                FailException ex = new FailException(errMsg);
                Log.LogNonRecoverableError(LogEvent.dorlelioDelete, errMsg, ex);
                throw ex;
            }

            // A null result means the ROID could not be mapped. The message passes the ROID
            // through anonymization before including it.
            string nativeRoid = PMSDICOMReadImportController.GetNativeRoid(roid);
            if (nativeRoid == null)
            {
                throw new NotPresentException("'" + PatientAnonymization.AnonymizePatientInfoForDeployment(roid) + "' is not a valid roid.");
            }

            ((Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository.IPkgDataDelete)nativeReposConnection).DeleteObjectByRoid(nativeRoid);

            // The flag is checked first, so the log message is only built when the event is
            // enabled.
            if (LogEvent.dorlelioDelete.isOn)
                Log.LogInfo(LogEvent.dorlelioDelete, "Object '" + PatientAnonymization.AnonymizePatientInfoForDeployment(roid) + "' has been deleted.");
        }

        public virtual void DeleteObjectsByRoid(System.Collections.IList roidCltn, out System.Collections.IList deletedRoidCltn)
        {
            deletedRoidCltn = new System.Collections.ArrayList();
            if (roidCltn != null)
            {
                int roidCltnCount = roidCltn.Count;
                for (int i = 0; i < roidCltnCount; i++)
                {
                    // Each entry must be a string, or the cast throws. Entries already deleted
                    // stay deleted when a later one fails.
                    this.DeleteObjectByRoid((string)roidCltn[i]);
                    deletedRoidCltn.Add(roidCltn[i]);
                }
            }
        }

        #endregion Public Methods
    }
}
