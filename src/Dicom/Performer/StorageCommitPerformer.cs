/*
 * Turns a job's input into DICOM storage commitment requests and runs one request per performer
 * step, with StorageCommitDelegate doing the network commit and the status annotation.
 * InitializeSteps resolves the source, target and response repositories and opens the source
 * connection. It then takes the requests from the input parameters or builds them by walking the
 * objects behind a list of ROIDs. It initialises the delegate and sets completion to the request
 * count, so each ExecuteStep call handles the request at the current Progress index.
 * ReleaseResources copies the delegate's collected commit responses into the out parameters before
 * the connections and the delegate are released.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Zentevik.EvvaVex.Public.Services.ServiceToolkit.Logging;
using Zentevik.EvvaVex.Public.Types;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Utilities;
using Zentevik.EvvaVex.Public.Interfaces.Job;
using Zentevik.EvvaVex.Public.Interfaces.Services.ComponentControl;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;

using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Job.Performer;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;


namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Performer
{
    /// <summary>
    /// Defines a StorageCommit performer.
    /// </summary>
    public sealed class StorageCommitPerformer : Zentevik.EvvaVex.Private.Base.Job.Performer.Performer
    {
        /// <summary>
        /// It is the source repository client object.
        /// </summary>
        internal IRepositoryClient sourceRepositoryClient;
        /// <summary>
        /// Comes from the repository client, not from the factory, and is the repository the source
        /// connection was opened on.
        /// </summary>
        private IDataRepository sourceRepository;
        private IDataRepositoryConnection sourceConnection;
        private IDataObject sourceConfig;
        /// <summary>
        /// Used as the commit destination unless the delegate was set up with an override
        /// destination different from the target.
        /// </summary>
        private IDataRepository targetRepository;
        private IDataObject targetConfig;
        private StorageCommitDelegate storageCommitDelegate;
        private string sourceRepositoryId;
        /// <summary>
        /// Taken from the source configuration, or set to the source repository ID when none is
        /// configured and the source connection can map transaction UIDs to ROIDs.
        /// </summary>
        private string storageCommitResponseRepositoryId;
        /// <summary>
        /// Scratch list, recreated for each ROID in GetCommitRequests, that gathers the SOP class
        /// and instance pairs for one request.
        /// </summary>
        private ArrayList collectionOfSOPs;
        /// <summary>
        /// Indexed by step number; a slot may be null when its ROID was missing or yielded no SOP
        /// pairs, and ExecuteStep skips such slots.
        /// </summary>
        private IDataObject[] storageCommitRequests;
        /// <summary>
        /// Equals either the number of ROIDs or the number of supplied requests, and sets both the
        /// request array length and the completion count.
        /// </summary>
        private int nrOfElements;

        /// <summary>
        /// Constructor.
        /// </summary>
        public StorageCommitPerformer()
        {
            this.name = "StorageCommitPerformer";
        }

        /// <summary>
        /// Initializes the steps.
        /// </summary>
        protected override void InitializeSteps()
        {
            try
            {
                if (!this.VerifyInParametersOk())
                {
                    // No FailExecution call here, unlike the other early exits below.
                    return;
                }

                IDataObject inParamDataObj = this.InParameters;

                string targetRepositoryId = null;

                try
                {
                    //Get the source repository ID
                    this.sourceRepositoryId = DAIUtil.GetStringValue(inParamDataObj, 805380101u);

                    //Get the destination repository ID
                    targetRepositoryId = DAIUtil.GetStringValue(inParamDataObj, 805380097u);
                }
                catch (Exception e)
                {
                    Log.LogNonRecoverableError(LogEvent.storageCommit, "inParameters not ok", e);
                    this.FailExecution(2);
                    return;
                }

                // Test the in parameters
                if (targetRepositoryId == null || sourceRepositoryId == null)
                {
                    // Both IDs are required; a missing one fails the performer before any
                    // repository is created.
                    Log.LogUserRecoverableError(LogEvent.storageCommit, "In parameters contain insufficient information");
                    this.FailExecution(2);
                    return;
                }

                ConfigurationAccessLayer cal;
                // Get the repository configuration in order to instantiate the delegate
                try
                {
                    cal = Factory.ConfigurationAccessLayer;

                    // Load target repository configuration.
                    this.targetConfig = cal.GetRepositoryDefinition(targetRepositoryId);
                    // Load source repository configuration.
                    this.sourceConfig = cal.GetRepositoryDefinition(sourceRepositoryId);
                }
                catch (InitializationException e)
                {
                    Log.LogNonRecoverableError(LogEvent.storageCommit, "Can not get source and target configuration entries", e);
                    this.FailExecution(2);
                    return;
                }

                IDataRepositoryFactory df = Factory.DataRepositoryFactory;
                IRepositoryClientFactory iRepositoryClientFactory =
                    (IRepositoryClientFactory)Broker.GetBroker("DEFAULT").CreateInstance("IRepositoryClientFactory");

                // Create the source repository client interface
                this.sourceRepositoryClient = iRepositoryClientFactory.GetRepositoryClient(this.sourceRepositoryId);
                // The source repository comes from the client so that the connection opened on the
                // client below belongs to the same repository.
                this.sourceRepository = this.sourceRepositoryClient.DataRepository;

                // Create the target repository interface
                this.targetRepository = df.CreateDataRepository(targetRepositoryId);

                // Establish the source connection
                this.sourceRepositoryClient.Open();
                this.sourceConnection = this.sourceRepositoryClient.RepositoryConnection;

                this.storageCommitResponseRepositoryId =
                    DAIUtil.GetStringValue(this.sourceConfig, 805376106u);

                // The delegate later resolves transaction UIDs to ROIDs on the response
                // repository's connection, so the source can only stand in for it when its
                // connection implements IDataTransactionUIDToROID.
                if (this.storageCommitResponseRepositoryId == null)
                {
                    // If the source repository implements the IDataTransactionUIDToROID
                    // interface, then we configure this repo to send SCU responses.
                    if (this.sourceConnection is IDataTransactionUIDToROID)
                    {
                        this.storageCommitResponseRepositoryId = sourceRepositoryId;
                    }
                    else
                    {
                        Log.LogNonRecoverableError(LogEvent.storageCommit, "StorageCommit response repository ID is not configured");
                        this.FailExecution(2);
                        return;
                    }
                }

                bool presenceAttribute = false;
                this.storageCommitRequests =
                    DAIUtil.GetDataObjectArrayValue(inParamDataObj, 805376107u,
                             ref presenceAttribute);

                // When the attribute is absent the array is forced to null, so the ROID-based path
                // below builds the requests whatever the accessor returned.
                if (!presenceAttribute)
                {
                    if (LogEvent.storageCommit.isOn)
                    {
                        Log.LogInfo(LogEvent.storageCommit, "No Storage Commit Requests are passed Extracting" +
                            " from Selected ROID's ");
                    }
                    //Assigning null to storage commit request arrary,
                    // so as to Extract Transaction UID and SOPList from Selected ROID'S.
                    this.storageCommitRequests = null;
                }

                //Create StorageCommit Request
                if (this.storageCommitRequests == null)
                {
                    try
                    {
                        uint tag;

                        //Get the data UIDs
                        if (inParamDataObj.HasAttribute(805380103u))
                        {
                            tag = 805380103u;
                        }
                        else
                        {
                            tag = 805380100u;
                        }

                        string[] roidArray = DAIUtil.GetDataROIDArrayValue(inParamDataObj, tag);
                        if (roidArray == null)
                        {
                            Log.LogUserRecoverableError(LogEvent.storageCommit, "In parameters contain insufficient information");
                            this.FailExecution(2);
                            return;
                        }

                        // Must be set before GetCommitRequests, which sizes the request array from
                        // it.
                        this.nrOfElements = roidArray.Length;
                        this.GetCommitRequests(roidArray);
                    }
                    catch (Exception e)
                    {
                        // Any exception from building the requests, including a source connection
                        // without IDataTransactionUIDToROID, fails the performer here.
                        Log.LogNonRecoverableError(LogEvent.storageCommit, "StorageCommit request array could not be formed", e);
                        this.FailExecution(2);
                        return;
                    }
                }
                else
                {
                    this.nrOfElements = this.storageCommitRequests.Length;
                }

                //Create and Initialize StorageCommit delegate
                if (this.storageCommitDelegate == null)
                {
                    this.storageCommitDelegate = new StorageCommitDelegate();
                }

                // Init throws InitializationException when the target is not flagged as an
                // archive, when an override destination lacks the Storage Commitment SOP class or
                // when no annotation level is found; the outer catch turns these into
                // FailExecution(2).
                this.storageCommitDelegate.Init(this.targetConfig, this.storageCommitResponseRepositoryId);
                
                // Set completion: one performer step per requested storage commit
                this.SetCompletion(this.nrOfElements);
            }
            catch (Exception e)
            {
                Log.LogNonRecoverableError(LogEvent.storageCommit, "InitializeSteps of StorageCommit performer is failed", e);
                // Fail the performer 
                this.FailExecution(2);
            }
        }

        /// <summary>
        /// Executes one storage commit.
        /// </summary>
        protected override void ExecuteStep()
        {
            // Because completion was set to nrOfElements, Progress runs from 0 to nrOfElements - 1
            // and maps one-to-one onto the request array; with three ROIDs, steps 0, 1 and 2 use
            // slots 0, 1 and 2.
            int index = this.Progress;
            IDataObject commitRequest = this.storageCommitRequests[index];
            IDataObject[] sopArray = null;
            if (commitRequest == null)
            {
                Log.LogInfo(LogEvent.storageCommit, "StorageCommitRequest is not available for this step");
                return;
            }

            // Each skipped case below only logs and returns, so the step counts as done without a
            // commit or an annotation.
            string transactionUID = DAIUtil.GetStringValue(commitRequest, 528789u);
            if (transactionUID == null)
            {
                Log.LogInfo(LogEvent.storageCommit, "StorageCommitRequests does not contain TRANSACTION UID");
                return;
            }

            // Get the SOP instance UID sequence
            sopArray = DAIUtil.GetDataObjectArrayValue(commitRequest, 805376111u);
            if (sopArray == null)
            {
                Log.LogInfo(LogEvent.storageCommit, "StorageCommitRequest does not contain instances to commit");
                return;
            }

            //Identify the destination repository
            IDataRepository commitRepo = this.storageCommitDelegate.CommitRepository;

            // Check if there is an overriden destination
            if (commitRepo == null)
            {
                // The delegate leaves CommitRepository null when no override destination is
                // configured or when it equals the target.
                commitRepo = this.targetRepository;
            }

            // Check if the destination repository supports StorageComit
            bool isSupportsStorageCommit = this.storageCommitDelegate.DestinationSupportsStorageCommit();

            // Initial state
            int status = 1;
            // The check is repeated on every step against the delegate's commit configuration,
            // which is the target config unless an override destination was loaded.
            if (isSupportsStorageCommit)
            {
                // Status starts at 1, which SetCommitStatus records as "FAILED"; it stays 1 if
                // CommitStoredImages throws or returns early, for example when transactionUID is
                // null or the connection could not be made.
                try
                {
                    //Commit the stored object
                    status = this.storageCommitDelegate.CommitStoredImages(commitRepo, sopArray, transactionUID);
                }
                finally
                {
                    //Annotate commit status to the data-tree
                    this.storageCommitDelegate.SetCommitStatus(status, transactionUID, null);
                }
            }
            else
            {
                Log.LogNonRecoverableError(LogEvent.storageCommit, "The Destination Repository does not support StorageCommit");
                this.FailExecution(4);
            }
        }

        /// <summary>
        /// Releases the resources of performer.
        /// </summary>
        /// <param name="newStatus">New job and performer status.</param>
        protected override void ReleaseResources(int newStatus)
        {
            // Must run before the delegate is released, because ReleaseDelegateResources drops the
            // response list that UpdateOutParams reads.
            this.UpdateOutParams();
            base.ReleaseResources(newStatus);

            // Close the connections
            if ((this.sourceConnection != null) && (newStatus != 2))
            {
                // Release the connections
                this.sourceConnection.CloseRepositoryConnection();
                this.sourceConnection = null;

                // The delegate is released only inside this branch, so a status of 2 or a null
                // source connection leaves it and its response connection in place.
                if (this.storageCommitDelegate != null)
                {
                    this.storageCommitDelegate.ReleaseDelegateResources();
                    this.storageCommitDelegate = null;
                }

                this.collectionOfSOPs = null;
            }
        }

        private void UpdateOutParams()
        {
            // Out parameters are changed only when at least one commit returned a response object.
            if ((this.storageCommitDelegate != null) && (this.storageCommitDelegate.ResponseDataList != null) &&
                (this.storageCommitDelegate.ResponseDataList.Count > 0))
            {
                IDataObject outParamObj = this.OutParameters;

                // This is a job submission
                if (outParamObj == null)
                {
                    // Existing out parameters are reused, so attributes already in them survive
                    // and only the response array is set.
                    outParamObj = DataItemsFactoryUtil.CreateIDataObject((Broker)null);
                    outParamObj.Init(null);

                }
                int sizeResponseData = this.storageCommitDelegate.ResponseDataList.Count;
                IDataObject[] sortageCommitResponseArray = new IDataObject[sizeResponseData];
                for (int i = 0; i < sizeResponseData; i++)
                {
                    // Each entry is the object returned by a commit call; CommitStoredImages adds
                    // only non-null results, one per successful call.
                    IDataObject commitRequest = this.storageCommitDelegate.ResponseDataList[i];
                    // Lets take only Storage Commit Response.
                    sortageCommitResponseArray[i] = PIIMUtils.CreateSCResponse(commitRequest);
                }
                DAIUtil.SetDataObjectArrayValue(outParamObj, 805377283u,
                    sortageCommitResponseArray);

                this.OutParameters = outParamObj;
            }
        }

        private void GetCommitRequests(string[] roidArray)
        {
            //Testing the commit support of the repository being used as source
            if (!(this.sourceConnection is IDataTransactionUIDToROID))
            {
                // Transaction UIDs are derived from source ROIDs below, so requests cannot be
                // built without this interface.
                throw new FailException("Source connection does not support IDataTransactionUIDToROID interface");
            }

            IDataDictionary dict = DAIDictionaryUtil.PIMDictionary;

            this.storageCommitRequests = new IDataObject[this.nrOfElements];
            IDataObject dataObject = null;
            string[] sopInstArray = new string[this.nrOfElements];
            // The request array and this copy have the same length, so index i always refers to
            // the same ROID and request slot.
            roidArray.CopyTo(sopInstArray, 0);

            // Get direct image objects by their roids
            for (int i = 0; i < this.nrOfElements; ++i)
            {
                try
                {
                    dataObject = ((IDataAccess)this.sourceConnection).AccessObject(sopInstArray[i]);

                    //Create the transaction id for this request
                    //WARNING: The transaction UID is computed using the original ROID, if the StorageCommit is initiated for a Source ROID
                    string transactionUid = ((IDataTransactionUIDToROID)this.sourceConnection).ComputeTransactionUidFromROID(sopInstArray[i]);
                    
                    // A new list per ROID keeps one object's SOP pairs out of the next request.
                    collectionOfSOPs = new ArrayList();
                    this.CollectSOPs(dataObject, collectionOfSOPs);
                    
                    int nrOfSops = collectionOfSOPs.Count;
                    IDataObject[] sopArray = new IDataObject[nrOfSops];
                    
                    // An object that yields no SOP pairs leaves its request slot null, and its
                    // step is later skipped.
                    if (nrOfSops > 0)
                    {
                        for (int j = 0; j < nrOfSops; j++)
                        {
                            sopArray[j] = (IDataObject)collectionOfSOPs[j];
                        }
                        //create a request for this stored object
                        IDataObject sSRequest = (IDataObject)Broker.GetBroker("DICOM")
                            .CreateInstance("IDataObject");
                        ((IPkgDataObject)sSRequest).Init("StorageCommitRequest", dict);
                        // The request carries the SOP pair sequence under 805376111u and the
                        // transaction UID under 528789u, the same tags ExecuteStep reads back.
                        DataItemsFactoryUtil.SetIDataObjectArray((IDataObjectWriteAccess)sSRequest,
                            805376111u, sopArray);
                        DataItemsFactoryUtil.SetIString((IDataObjectWriteAccess)sSRequest,
                            528789u, transactionUid);
                        this.storageCommitRequests[i] = sSRequest;

                        collectionOfSOPs = null;
                        transactionUid = null;
                    }
                }
                catch (NotPresentException e)
                {
                    Log.LogWarning(LogEvent.storageCommit, "Repository does not contain Roid ("
                        + sopInstArray[i] + "), object NOT committed: " + e.Message, e);
                    // A ROID missing from the source leaves its slot null, and the loop goes on
                    // with the next ROID.
                    continue;
                }
            }
        }

        private void CollectSOPs(IDataObject dataObject, ArrayList collection)
        {
            string sopClassUID = null;
            string sopInstanceUID = null;

            // MPPS objects never count as a SOP themselves, so the walk goes on into their
            // children.
            if (!dataObject.IsKindOfType("MPPS"))
            {
                //this attribute is not supported by a MPPS SOP, which may be given in the input list
                if (dataObject.HasAttribute(524310u))
                {
                    sopClassUID = DAIUtil.GetStringValue(dataObject, 524310u);
                }
                if (dataObject.HasAttribute(524312u))
                {
                    sopInstanceUID = DAIUtil.GetStringValue(dataObject, 524312u);
                }
            }

            // Descent stops at the first object holding both UIDs; a study with two series of
            // three such images each yields six entries in one request.
            if (sopClassUID != null && sopInstanceUID != null)
            {
                IDataObjectWriteAccess sop = (IDataObjectWriteAccess)DataItemsFactoryUtil
                    .CreateDataObject(null, null, "DICOM");
                DataItemsFactoryUtil.SetIString(sop, 528720u, sopClassUID);
                DataItemsFactoryUtil.SetIString(sop, 528725u, sopInstanceUID);
                collection.Add(sop);

                return;
            }

            // Any object lacking either UID is cast to IHierarchicalDataObject and walked
            // depth-first, adding to the same list.
            IList children = ((IHierarchicalDataObject)dataObject).Children;
            for (int i = 0; i < children.Count; i++)
            {
                IDataObject child = (IDataObject)children[i];
                CollectSOPs(child, collectionOfSOPs);
            }
        }
    }
}
