using System;
using System.Collections.Generic;
using System.Globalization;

using Zentevik.EvvaVex.Public.Types;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.Job;
using Zentevik.EvvaVex.Public.Interfaces.Services.ComponentControl;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;

using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Job.Performer;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;


namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Performer
{
    /// <summary>
    /// Provides functionality for performing storage commit requests.
    /// </summary>
    public class StorageCommitDelegate
    {
        private IDataRepository responseRepository;
        private IDataObject responseRepositoryConfiguration;
        private IDataRepositoryConnection repositoryConnection;
        private IDataRepository commitRepository;
        private IDataObject commitConfig;
        private string annotationObjectType;
        private UInt32 commitStatusTag;
        private List<IDataObject> responseDataList;

        /// <summary>
        /// Initializes the storage commit repository.
        /// </summary>
        /// <param name="targetConfig">It is the target repository configuration.</param>
        /// <param name="responseRepositoryId">It is the response repository ID.</param>
        public virtual void Init(IDataObject targetConfig, string responseRepositoryId)
        {
            // Validate the target configuration
            try
            {
                this.ValidateTargetConfig(targetConfig);
            }
            catch (Exception e)
            {
                Log.LogNonRecoverableError(LogEvent.storageCommit, "Initialization Error occured while validating the target config : " + e.GetType().FullName, e);
                throw new InitializationException("Initialization Error occured while validating the target config: " + e.GetType().FullName, e);
            }

            string target = DAIUtil.GetStringValue(targetConfig, 805376089u);
            string storageCommitOverrideDest = DAIUtil.GetStringValue(targetConfig, 805376011u);

            ConfigurationAccessLayer cal = Factory.ConfigurationAccessLayer;
            try
            {
                // A separate commit repository is created only when the override names a different
                // repository than the target; an override equal to the target behaves as if there
                // were none.
                if (storageCommitOverrideDest != null && !storageCommitOverrideDest.Equals(target))
                {
                    IDataRepositoryFactory factory = Factory.DataRepositoryFactory;
                    // Create the overriden destination to recieve all the future obsolescence messages
                    this.commitRepository = factory.CreateDataRepository(storageCommitOverrideDest);
                    // Load the repository configuration.
                    this.commitConfig = cal.GetRepositoryDefinition(storageCommitOverrideDest);

                    // we should find out if the DestinationRepository supports storageCommit, if not throw exception
                    if (!this.DestinationSupportsStorageCommit())
                    {
                        string strmsg = "Storage Commit Repository: '" + storageCommitOverrideDest + "' does not support Storage Commit SOP Class as SCP";
                        Log.LogNonRecoverableError(LogEvent.storageCommit, strmsg);
                        throw new InitializationException(strmsg);
                    }
                }
                else
                {
                    // A null commitRepository tells callers to commit to the target repository,
                    // and commitConfig then points at the target's own configuration for the SOP
                    // support check.
                    this.commitRepository = null;
                    this.commitConfig = targetConfig;
                }
            }
            catch (InitializationException)
            {
                throw;
            }
            catch (Exception e)
            {
                Log.LogNonRecoverableError(LogEvent.imageTransfer, "Unable to create the Storage Commit DICOM repository for " + storageCommitOverrideDest, e);
                throw new InitializationException("Error in creating the Storage Commit DICOM repository : " + e.GetType().FullName, e);
            }

            IDataRepositoryFactory df = Factory.DataRepositoryFactory;
            // Create the destination repository interface
            this.responseRepository = df.CreateDataRepository(responseRepositoryId);
            // Load the repository configuration.
            this.responseRepositoryConfiguration = cal.GetRepositoryDefinition(responseRepositoryId);
            // The response repository connection is opened once here and reused. Both ROID lookups
            // and annotation go through it until ReleaseDelegateResources.
            this.repositoryConnection = this.responseRepository.ConnectToRepository();

            // Preparation for annotating objects-tree with Commit Status after invoking Storage Commit service

            // Get tag from configuration. if failed, resort to Repository's configuration
            this.commitStatusTag = ConfigUtil.GetConfiguredStorageCommitStatusTag(responseRepositoryId);

            //Find the level in PIM hierarchy where to annotate
            this.annotationObjectType = StatusTagAnnotater.GetAnnotationLevel(this.commitStatusTag, repositoryConnection,
                responseRepositoryConfiguration);

            // Check at this point if annotationObjectType is not null
            if (this.annotationObjectType == null)
            {
                Log.LogNonRecoverableError(LogEvent.storageCommit, "annotationObjectType is null.");
                throw new InitializationException("annotationObjectType is null");
            }
            // Responses build up across CommitStoredImages calls and are read back by the
            // performer when it writes its out parameters.
            this.responseDataList = new List<IDataObject>(1);
        }

        /// <summary>
        /// Gets the commit repository object.
        /// </summary>
        /// <value>It is the commit repository object.</value>
        public virtual IDataRepository CommitRepository
        {
            get { return this.commitRepository; }
        }

        /// <summary>
        /// Gets the data object from ROID.
        /// </summary>
        /// <param name="aROID">A Roid.</param>
        /// <returns>The dataobject.</returns>
        public virtual IDataObject GetDataObjectFromROID(string aROID)
        {
            try
            {
                // A missing object gives null with a warning. Every other access error becomes a
                // FailException.
                IDataObject dobj = ((IDataAccess)this.repositoryConnection).AccessObject(aROID);
                return dobj;
            }
            catch (NotPresentException e)
            {
                if (LogEvent.storageCommit.isOn)
                {
                    Log.LogWarning(LogEvent.storageCommit,
                        "Repository does not contain dataObject, AccessObject Failed  "
                        + e.Message, e);
                }
                return null;
            }
            catch (Exception e)
            {
                Log.LogNonRecoverableError(LogEvent.storageCommit,
                    "Unable to get DataObject from Repository for a ROID. "
                    + e.GetType().FullName, e);
                throw new FailException("Unable to get DataObject " + e.GetType().FullName, e);
            }
        }

        /// <summary>
        /// Gets the Repository Connection.
        /// </summary>
        /// <value>The repository connection.</value>
        public virtual IDataRepositoryConnection ResponseRepositoryConnection
        {
            get { return this.repositoryConnection; }
        }

        /// <summary>
        /// Gets the Storage Commit Response repository configuration.
        /// </summary>
        /// <value>It is the storage commit response repository configuration.</value>
        public virtual IDataObject ResponseRepositoryConfiguration
        {
            get { return this.responseRepositoryConfiguration; }
        }

        /// <summary>
		/// Gets Annotation Type.
		/// </summary>
		/// <value>Annotation type of the dataobject.</value>
        public virtual string AnnotationObjectType
        {
            get { return this.annotationObjectType; }
        }

        /// <summary>
        /// Gets ResponseDataList.
        /// </summary>
        /// <value>The response datalist.</value>
        public virtual List<IDataObject> ResponseDataList
        {
            get { return this.responseDataList; }
        }

        /// <summary>
        /// Releases the delegate resources.
        /// </summary>
        public virtual void ReleaseDelegateResources()
        {
            //Release the repository connection.
            if (this.repositoryConnection != null)
            {
                // The response connection is closed and its reference dropped.
                this.repositoryConnection.CloseRepositoryConnection();
                this.repositoryConnection = null;
            }
            if (this.responseDataList != null)
            {
                this.responseDataList = null;
            }
        }

        /// <summary>
        /// Commits set of Stored SOPs.
        /// </summary>
        /// <param name="commitRepository">The commit repository.</param>
        /// <param name="requestArray">Array of requests.</param>
        /// <param name="transactionUID">Transaction Uid value.</param>
        /// <returns>The commit status reported by the commit service.</returns>
        public virtual int CommitStoredImages(IDataRepository commitRepository, IDataObject[] requestArray, String transactionUID)
        {
            int status = 1;
            IDataObject piniomRequest = null;
            IDataRepositoryConnection commitRepositoryConnection = null;

            if (commitRepository is IDICOMAssociationContext)
            {
                // Indicate to service the usage of the reuested association
                ((IDICOMAssociationContext)commitRepository).AssociationUsage = AssociationContextConstants.StorageCommit;
            }

            // The association usage is set before this check, so it is applied even when the
            // method returns early with status 1.
            if (transactionUID == null || commitRepository == null)
            {
                status = 1;
                return status;
            }

            try
            {
                commitRepositoryConnection = commitRepository.ConnectToRepository();
                if (commitRepositoryConnection == null)
                {
                    status = 1;
                    return status;
                }

                // An empty request array skips the commit call but still opens and closes a
                // connection, and returns status 1.
                if (requestArray.Length > 0)
                {
                    // Calls IStorageCommit.Commit() on the repository connection
                    piniomRequest = ((IStorageCommit)commitRepositoryConnection).Commit(requestArray, transactionUID, out status);
                    // Keep the response for the out parameters
                    if (piniomRequest != null)
                    {
                        this.responseDataList.Add(piniomRequest);
                    }
                }
                commitRepositoryConnection.CloseRepositoryConnection();
                commitRepositoryConnection = null;
            }
            catch (FailException fe)
            {
                Log.LogNonRecoverableError(LogEvent.storageCommit,
                    "Storage Commit failed " + fe.GetType().FullName, fe);
                throw new FailException(fe.GetType().FullName, fe);
            }
            catch (Exception e)
            {
                Log.LogNonRecoverableError(LogEvent.storageCommit,
                    "Storage Commit failed " + e.GetType().FullName, e);
                if (commitRepositoryConnection != null)
                {
                    commitRepositoryConnection.CloseRepositoryConnection();
                    commitRepositoryConnection = null;
                }
                throw;
            }

            return status;
        }

        /// <summary>
        /// Annotates Storage Commit Status Tag with the input commitStatus value.
        /// </summary>
        /// <param name="status">Comit Status.</param>
        /// <param name="transactionUID">Transaction Uid value.</param>
        /// <param name="commitAnnotationDataObject">The DataObject to be annotated with Storage commit Status.</param>
        public virtual void SetCommitStatus(int status, string transactionUID,
             IDataObject commitAnnotationDataObject)
        {
            string commitStatus = null;
            // Only 2 and 1 map to a status text; any other value leaves commitStatus null, and the
            // annotation below is skipped without error.
            if (status == 2)
                commitStatus = "COMPLETED";
            else if (status == 1)
                commitStatus = "FAILED";

            // An explicit data object takes priority; the transaction UID is used only to find one
            // when none is given.
            if (commitAnnotationDataObject == null && transactionUID != null)
            {
                string roid = this.GetROIDFromTransactionUid(transactionUID);
                if (roid != null)
                {
                    commitAnnotationDataObject = this.GetDataObjectFromROID(roid);
                }
            }

            Set setOfStatusTagAObjects = new Set();
            if (commitAnnotationDataObject != null)
            {
                // An object already at the annotation level is tagged directly. Otherwise the
                // matching objects above or below it in the hierarchy are collected, starting from
                // the original object when it is a storable wrapper.
                if (commitAnnotationDataObject.IsKindOfType(this.annotationObjectType))
                {
                    setOfStatusTagAObjects.Add(commitAnnotationDataObject);
                }
                else
                {
                    if (commitAnnotationDataObject is IStorableObject)
                    {
                        commitAnnotationDataObject = ((IStorableObject)commitAnnotationDataObject).OriginalDataObject;
                    }
                    PIIMUtils.CollectObjectsInHierarchy(commitAnnotationDataObject, annotationObjectType, setOfStatusTagAObjects);
                }
            }

            // A set that cannot be annotated throws, which fails the step even when the commit
            // itself succeeded.
            if (commitStatus != null && !StatusTagAnnotater.AnnotateSet(setOfStatusTagAObjects, this.commitStatusTag, commitStatus))
            {
                Log.LogNonRecoverableError(LogEvent.storageCommit, "Could not annotate data object");
                throw new FailException("Could not annotate data object ");
            }
        }

        /// <summary>
        /// Gets the ROID from transaction uid.
        /// </summary>
        /// <param name="transactionUID">Transaction Uid value.</param>
        /// <returns>The ROID.</returns>
        public virtual string GetROIDFromTransactionUid(String transactionUID)
        {
            string roid = null;
            try
            {
                // Get ROID from transactionUID.
                if (this.repositoryConnection is IDataTransactionUIDToROID)
                {
                    roid = ((IDataTransactionUIDToROID)this.repositoryConnection).ComputeROIDFromTransactionUid(transactionUID);
                    return roid;
                }
                Log.LogNonRecoverableError(LogEvent.storageCommit,
                    "RepositoryConnection must implement the 'IDataTransactionUIDToROID' interface to be able to use storage commit.");
                throw new FailException("RepositoryConnection must implement the 'IDataTransactionUIDToROID' interface to be able to use storage commit.");
            }
            catch (NotPresentException nf)
            {
                if (LogEvent.storageCommit.isOn)
                {
                    Log.LogWarning(LogEvent.storageCommit, "Unable to get ROID from TransactionUID ("
                        + transactionUID + "), " + nf.Message);
                }
                return roid;
            }
            catch (Exception e)
            {
                Log.LogNonRecoverableError(LogEvent.storageCommit,
                    "Unable to compute roid from storage commit transaction uid."
                    + " Caught Exception: " + e.GetType().FullName, e);
                throw new FailException("Unable to compute roid from storage commit transaction uid."
                    + " Caught Exception: " + e.GetType().FullName, e);
            }
        }

        /// <summary>
        /// Checks if the destination supports storage commit.
        /// </summary>
        /// <returns>True if the destination supports the StorageCommit; false otherwise.</returns>
        public virtual bool DestinationSupportsStorageCommit()
        {
            string[] supportedSOPPairs = null;
            // A missing configuration counts as unsupported, and an error is logged.
            if (this.commitConfig != null)
            {
                supportedSOPPairs = ConfigUtil.AllSopsInPairs(this.commitConfig,
                    805376185u, 805376034u);
            }
            else
            {
                Log.LogNonRecoverableError(LogEvent.storageCommit, "Destination do not support Storage Commit");
                return false;
            }

            // No SOP pairs at all means the destination is not treated as DICOM, and commit is
            // allowed.
            if (supportedSOPPairs == null)
            {
                //this is not a dicom destination
                return true;
            }

            for (int i = 0; i < supportedSOPPairs.Length; i++)
            {
                // This is the SOP class UID that the check treats as Storage Commit; any other
                // entry does not count.
                if (supportedSOPPairs[i].Equals("1.2.840.10008.1.20.1"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Validates the target configuration.
        /// </summary>
        /// <param name="targetConfig">Contains the repository configuration information.</param>
        private void ValidateTargetConfig(IDataObject targetConfig)
        {
            // Check if the destination is an Archive.
            string isArchive = DAIUtil.GetStringValue(targetConfig, 805376050u);
            // The archive flag is compared without regard to case, so "true" and "TRUE" both pass,
            // while a missing value fails.
            if (isArchive == null || !isArchive.ToUpper(CultureInfo.InvariantCulture).Equals("TRUE"))
            {
                throw new InitializationException("The destination repository must be an archive repository.");
            }
        }
    }
}
