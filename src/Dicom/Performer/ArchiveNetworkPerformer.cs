#region Namespaces
using System;
using System.Collections;
using System.Globalization;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer;
using Zentevik.EvvaVex.Private.Connectivity.Repository.Performer;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.Job.Performer;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.Process;
#endregion
namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Performer
{
    public sealed class ArchiveNetworkPerformer: DORLELIOTransferPerformer 
    {
        //
        // Constructors and destructors.
        //
        /// <summary>
        /// Constructor for the ArchiveNetworkPerformer class.
        /// </summary>
        public ArchiveNetworkPerformer()
        {
            name = "ArchiveNetworkPerformer";
        }

        #region Overrides Foundation PerformerBase

        /// <summary>
        /// This method overrides the ValidateTargetConfig method of DORLELIOTransferPerformer 
        /// </summary>
        protected override void ValidateTargetConfig()
        {
            base.ValidateTargetConfig();

            // The target must carry an archive flag whose value is "TRUE" in any case; a missing
            // value is treated as not an archive.
            string v = DAIUtil.GetStringValue(transferDelegate.TargetConfig, IsArchiveTag);

            if ((v == null) || (! v.ToUpper(CultureInfo.InvariantCulture).Equals("TRUE")))
            {

                throw new InitializationException("The destination repository must be an archive repository.");

            }
        }

        /// <summary>
        /// This method overrides the InitializeSteps method of DORLELIOTransferPerformer
        /// </summary>
        protected override void InitializeSteps()
        {
            try
            {
                //Do base class initialization
                base.InitializeSteps();

                // Base initialization may already have failed; no further setup is attempted in
                // that case.
                if (Status == PerformerStatus.StatusFailed || initFailed)
                {
                    HandleInitError(null);
                    return;
                }

                responseRepositoryId = DAIUtil.GetStringValue(InParameters, ResponseRepositoryIdTag);

                if (responseRepositoryId == null)
                {
                    Log.LogNonRecoverableError(LogEvent.imageTransfer, "No source repositoryID job parameter.");
                    FailExecution(InvalidParameterExitCode);
                    HandleInitError(null);
                    return;
                }

                //
                // Initialize the StorageCommitDelegate
                //
                if (storageCommitDelegate == null)
                {
                    storageCommitDelegate = new StorageCommitDelegate();
                }

                storageCommitDelegate.Init(transferDelegate.TargetConfig, responseRepositoryId);


                // A job parameter listing associated SOP classes takes precedence over the ones
                // accepted on the target association.
                associatedSOPs = ((IDataObjectReadAccess)InParameters).GetString(AssociatedSopsTag);

                if (associatedSOPs == null)
                {
                    associatedSOPs = ((IGetAcceptedAssociation)transferDelegate.TargetConnection).AssociatedSOPs;
                }

                //
                // Determine level at which to annotate (coming from series or from image
                //
                string annotationObjectType = storageCommitDelegate.AnnotationObjectType;

                // Annotation stays at exam level unless the type name ends in "SERIES" or "IMAGE",
                // compared case-insensitively; the field defaults to true.
                if (annotationObjectType.ToUpper(
                        CultureInfo.InvariantCulture).EndsWith("SERIES") || annotationObjectType.ToUpper(
                            CultureInfo.InvariantCulture).EndsWith("IMAGE"))
                {
                    annotationAtExamLevel = false;
                }

                //
                // Only support storage commit when the source repository is IDataTransactionUIDToROID
                // Generate an error if the source repository is not such an interface.
                //
                if (!(transferDelegate.SourceConnection is IDataTransactionUIDToROID))
                {
                    Log.LogNonRecoverableError(LogEvent.imageTransfer,
                        "The source repository connection must implement the" +
                        "'IDataTransactionUIDToROID' interface to be able to" + "use storage commit.");
                    FailExecution(ResourceInitFailedExitCode);
                    HandleInitError(null);
                    return;
                }
            }
            catch (Exception e)
            {
                HandleInitError(e);
            }
        }

        /// <summary>
        /// This method overrides the HandleInitError method of DORLELIOTransferPerformer
        /// </summary>
        /// <param name="e"></param>
        protected override void HandleInitError(Exception e)
        {
            try
            {
                // Marks initialization as failed so that ReleaseResources skips status annotation.
                initFailed = true;

                IDataObject wrapperDataObject = InParameters;

                IDataObject annotationStatusTagsDataObject = DAIUtil.GetDataObjectValue(wrapperDataObject, AnnotationStatusTagsTag);

                if (annotationStatusTagsDataObject != null)
                {
                    bool hasStatus = false;

                    int status = DAIUtil.GetInt32Value(annotationStatusTagsDataObject, AnnotationStatusTag, ref hasStatus);

                    if (hasStatus)
                    {
                        // The status is passed on as an unsigned number; a negative value wraps to
                        // a large one.
                        uint statusNumber = (uint) status;
                        transferDelegate.AnnotateStatusTag(statusNumber);
                    }
                }
            }
            finally
            {
                //Log the error, if any.
                if (e != null)
                {
                    Log.LogStackTrace(LogEvent.performer, e);

                    // System exceptions propagate unchanged; all others are wrapped in a
                    // FailException.
                    if (e is SystemException)
                    {
                        throw e;
                    }
                    throw new FailException("Error while initializing the performer : " + e.GetType().FullName,e);
                }
            }
        }

        /// <summary>
        /// This method overrides the ProcessDataObject method of DORLELIOTransferPerformer
        /// </summary>
        /// <param name="dataObject"></param>
        public override void ProcessDataObject(IDataObject dataObject)
        {
            string annotationObjectType = storageCommitDelegate.AnnotationObjectType;

            if (LogEvent.storageCommit.isOn)
            {
                Log.LogInfo(LogEvent.storageCommit, "StorageCommit handling: object of type " + dataObject.Type);
            }

            bool isAnnotationObject = dataObject.IsKindOfType(annotationObjectType);

            if (isAnnotationObject)
            {
                if (commitObjectsHash == null)
                {
                    commitObjectsHash = new Hashtable();
                }

                // Annotation objects are keyed by pull sequence number, so each key must be
                // unique; a duplicate fails the execution rather than overwriting the collected
                // children.
                int seriesSequenceNr = ((IStorableObject)dataObject).PullSequenceNumber;

                if (!commitObjectsHash.ContainsKey(seriesSequenceNr))
                {
                    // Slot 0 holds the annotation object and slot 1 the list of storage-commit
                    // children; CommitTransferredImages reads them back by these positions.
                    object[] objects = new object[2];

                    ArrayList children = new ArrayList();

                    objects[0] = dataObject;

                    objects[1] = children;

                    commitObjectsHash[seriesSequenceNr] = objects;
                }
                else
                {
                    Log.LogNonRecoverableError(LogEvent.imageTransfer,
                        "Storage commit error.The Hashing for seriesSequenceNr" + seriesSequenceNr +
                        " Already exists in commitObjectsHash");
                    FailExecution(ResourceInitFailedExitCode);
                    return;
                }
            }
            else
            {
                // Create the exams dictionnary of exam to series relation
                if (annotationAtExamLevel && dataObject.IsKindOfType("Series"))
                {
                    // Instanciate the hashtable for Exams
                    if (seriesToExamHash == null)
                    {
                        seriesToExamHash = new UIntKeyDictionary<int>();
                    }

                    // Each series maps to its parent exam so that leaves below it can be filed
                    // under the exam's annotation entry.
                    int seriesSequenceNr = ((IStorableObject)dataObject).PullSequenceNumber;

                    if (!seriesToExamHash.ContainsKey(seriesSequenceNr))
                    {
                        int examSeqNr = ((IStorableObject)dataObject).ParentPullSequenceNumber;

                        seriesToExamHash[seriesSequenceNr] = examSeqNr;
                    }
                    else
                    {
                        Log.LogNonRecoverableError(LogEvent.imageTransfer,
                            "Storage commit error. The Hashing for seriesSequenceNr" + seriesSequenceNr +
                            " Already exists in seriesToExamHash");
                        FailExecution(ResourceInitFailedExitCode);
                        return;
                    }
                }
            }

            // When the annotation type is exactly "Image", only image objects count as leaves;
            // otherwise any object the transfer delegate reports as a leaf is collected.
            bool isLeaf = transferDelegate.IsLeaf(dataObject) &&
                          (dataObject.IsKindOfType("Image") || !(annotationObjectType == "Image"));

            if (isLeaf)
            {
                int collectorSequenceNr;

	            // An annotation-level leaf collects itself, so image-level annotation files each
	            // image under its own pull sequence number.
	            if (isAnnotationObject)
                {
                    //If this is the annotation object, use this
                    //seriessequencenumber to find the children
                    collectorSequenceNr = ((IStorableObject)dataObject).PullSequenceNumber;
	            } 
                else if (!annotationAtExamLevel)
                {
                    // Annotation level is at Series level so this leaf's
                    // parent sequence number should be the series level
                    // annotation object sequence number
                    collectorSequenceNr = ((IStorableObject) dataObject).ParentPullSequenceNumber;
	            }
                else
                {
                    // Annotation is not at image level but dataObject
                    // is an image and not within the annotation level
                    // so remap the SeqNr using the seriesToExamHash
                    int seriesSequenceNr = ((IStorableObject) dataObject).ParentPullSequenceNumber;
                    // Throws if the leaf's series was not seen first; exam-level grouping depends
                    // on every series being processed before its images.
                    int examSequenceNr = seriesToExamHash[seriesSequenceNr];
                    collectorSequenceNr = examSequenceNr;
                }

                // A leaf whose collector was never registered (for example an image arriving
                // before its annotation object) yields null here and fails the whole execution.
                object[] annotationObject = (object[])commitObjectsHash[collectorSequenceNr];

                if (annotationObject == null || annotationObject.Length != 2)
                {
                    Log.LogNonRecoverableError(LogEvent.imageTransfer, "Storage commit error. The Annotation Object can not be found");
                    FailExecution(ResourceInitFailedExitCode);
                    return;
                }

                IDataObject storageCommitChildObject = CreateStorageCommitObject(dataObject);

                if (storageCommitChildObject != null)
                {
                    ArrayList childArrayList = (ArrayList)annotationObject[1];

                    childArrayList.Add(storageCommitChildObject);
                }
            }

            if (LogEvent.storageCommit.isOn)
            {
                Log.LogInfo(LogEvent.storageCommit, "handling objectType " + dataObject.Type + (isLeaf ? " is leaf and is" : " is NON-leaf and is")
                            + (isAnnotationObject ? " indeed starting new" : " NOT of")
                            + " collector level " + annotationObjectType);
            }

            //This is really required, so explicitly call the base class onces
            base.ProcessDataObject(dataObject);
        }

        /// <summary>
        /// This method overrides the ReleaseResources
        /// </summary>
        /// <param name="newStatus"></param>
        protected override void ReleaseResources(int newStatus)
        {
            if (!initFailed)
            {
                //
                // Annotate the status tags
                //
                IDataObject wrapperDataObject = InParameters;

                IDataObject annotationStatusTagsDataObject = DAIUtil.GetDataObjectValue(
                    wrapperDataObject, AnnotationStatusTagsTag);

                if (annotationStatusTagsDataObject != null)
                {
                    bool hasStatus = false;

                    int status = DAIUtil.GetInt32Value(
                        annotationStatusTagsDataObject, AnnotationStatusTag, ref hasStatus);
                    // Without a status value no status tags are annotated.
                    if (hasStatus)
                    {
                        bool annotationStatus = transferDelegate.AnnotateStatusTags(status, newStatus);

                        if (!annotationStatus)
                        {
                            FailExecution(AnnotationFailedExitCode);
                        }
                    }
                }
            }
            base.ReleaseResources(newStatus);
            //
            // release the resources of the delegates.
            //
            if (storageCommitDelegate != null)
            {
                storageCommitDelegate.ReleaseDelegateResources();

                // FailExecution while resume as the connection with the source and target repository is lost during suspend
                if (newStatus != ResumeFailedStatus)
                {
                    storageCommitDelegate = null;
                }
            }
        }

        /// <summary>
        /// This method overrides the CommitTransferredImages
        /// </summary>
        /// <param name="imagesTransferred"></param>
        public override void CommitTransferredImages(bool imagesTransferred)
        {
            // Nothing to commit counts as complete, so progress is set to full.
            if ((commitObjectsHash == null) || (commitObjectsHash.Count == 0))
            {
                UserProgress = 1.0f;
                return;
            }

            int numberOfRows = commitObjectsHash.Count;

            if (LogEvent.storageCommit.isOn)
            {
                Log.LogInfo(LogEvent.storageCommit, "prepare sending " + numberOfRows + " StorageCommit requests");
            }

            IEnumerator enumerator = commitObjectsHash.Values.GetEnumerator();

            int i = 0;

            // The enumerator still walks the values captured above; clearing the field here means
            // a repeated call finds no pending requests and only reports full progress.
            commitObjectsHash = null;

            bool createCommitObjectsForOriginalRenamedSopInstances = false;

            //
            // Check Copy or Move mode from InParameters and set createCommitObjectsForOriginalRenamedSopInstances to true if the Original SOPInstanceUID
            // to set
            //
            if (InParameters.HasAttribute(IndexSetDataObjectArrayTag))
            {      
                var apsArrayDataObject = DAIUtil.GetDataObjectArrayValue(InParameters, IndexSetDataObjectArrayTag);
                // Only the first index set is inspected; its having the original SOP instance UID
                // decides the mode for every annotation object.
                createCommitObjectsForOriginalRenamedSopInstances = apsArrayDataObject[0].HasAttribute(OriginalSopInstanceUidTag);
            }
            else
            {
                createCommitObjectsForOriginalRenamedSopInstances = InParameters.HasAttribute(OriginalSopInstanceUidTag);
            }
            
            IDataRepositoryConnection sourceConnectionMapRef = transferDelegate.SourceConnection;

            Exception exceptionInEntireProgressLoop = null;
            
            // We need to catch any exception
            try
            {
                bool originalObjectNotFound = false;

                while (enumerator.MoveNext())
                {
                    ++i;

                    string transactionUID = null;

                    bool isObjectChanged = false;

                    string statusMessage;
                    
                    // Abort or cancel ends the loop without failing the execution or rethrowing.
                    if (AbortFlag || CancelFlag)
                    {
                        statusMessage = "Abnormal Termination (" + (AbortFlag ? "Abort" : "Cancel")
                            + ") Requested";

                        Log.LogNonRecoverableError(
                            LogEvent.unknown, statusMessage);
                        
                        return;
                    }

                    // Annotate
                    object[] objectAndChildrenArray = (object[])enumerator.Current;

                    IDataObject dataObject = (IDataObject)objectAndChildrenArray[0];

                    ArrayList children = (ArrayList)objectAndChildrenArray[1];

                    if (dataObject == null)
                    {
                        Log.LogNonRecoverableError(LogEvent.imageTransfer, "No object found to be annotated");

                        FailExecution(ArchiveFailedExitCode);

                        return;
                    }

                    if (LogEvent.imageTransfer.isOn)
                    {
                        Log.LogInfo(LogEvent.imageTransfer, "Setting StorageCommit status tags");
                    }

                    // A dedicated commit repository is preferred; the transfer target is the
                    // fallback.
                    IDataRepository destRepository = storageCommitDelegate.CommitRepository;

                    if (destRepository == null)
                    {
                        destRepository = transferDelegate.TargetRepository;
                    }
                    int archiveStatus = CommitStatusFailure;

                    bool destinationSupportsStorageCommit = storageCommitDelegate.DestinationSupportsStorageCommit();                    
                    
                    // For Copy mode, annotate the original object instead of the renamed one
                    if (createCommitObjectsForOriginalRenamedSopInstances &&
                        (sourceConnectionMapRef is IDataDICOMUIDToROID))
                    {
                        // In copy mode the commit status is written to the original source object,
                        // not to the renamed one that was sent.
                        dataObject = GetOriginalDataObject(dataObject, sourceConnectionMapRef, out originalObjectNotFound);
                    }

                    try
                    {
                        if (destinationSupportsStorageCommit && (imagesTransferred))
                        {
                            if (LogEvent.storageCommit.isOn)
                            {
                                Log.LogInfo(LogEvent.storageCommit, "send StorageCommit req nr " + i + " with " + children.Count + " entries");
                            }
    
                            IReferenceConversion referenceLookup = (IReferenceConversion)Broker.GetBroker("DICOM").CreateInstance("IReferenceConversion");
                            // Set up arrays with transfer syntax UIDs and their corresponding commit objects.
                            ArrayList tempSops = new ArrayList(1);
                            ArrayList storageCommitObjectsList = new ArrayList(1);
                            
                            for (int j = 0; j < children.Count; j++)
                            {
                                // Each child is resolved in order: a source-file mapping first,
                                // then a list of new SOP instances, otherwise the child is sent
                                // unchanged.
                                string oldSopInstanceUid = DAIUtil.GetStringValue((IDataObject)children[j], ReferencedSopInstanceUidTag);

                                IList newSopInstanceUids = referenceLookup.GetNewSopInstanceUIDForOldSopInstance(oldSopInstanceUid);

                                string newSopInstance = referenceLookup.GetSOPInstanceUIDMappingForSFReference(oldSopInstanceUid);

                                if (newSopInstance != null)
                                {
                                    // This object contains a source file/transfer syntax.

                                    // Add a commit object with mfSOPInstance as AnnotationSOPInstance

                                    // Make sure it doesn't contain the new sopInstance associated with a source file already.
                                    if (!tempSops.Contains(newSopInstance))
                                    {
                                        // This object does not contain this transfer syntax yet.     

                                        tempSops.Add(newSopInstance);

                                        string mfSopClass = referenceLookup.GetmfSOPInstance2mfSOPClassMapping(newSopInstance);

                                        storageCommitObjectsList.Add(CreateStorageCommitObject(mfSopClass, newSopInstance));
                                    }
                                }
                                else if (newSopInstanceUids != null)
                                {
                                    // It can occure that we have more than one SOP instance for the node
                                    foreach (string tmpNewSopInstanceUid in newSopInstanceUids)
                                    {
                                        string newSopClassUid =
                                            referenceLookup.GetNewSOPInstance2NewSOPClassMapping(
                                                tmpNewSopInstanceUid);

	                                    storageCommitObjectsList.Add(CreateStorageCommitObject(
                                            newSopClassUid, tmpNewSopInstanceUid));
                                    }
                                }
                                else
                                {
                                    //
                                    // no transformation was performed
                                    //

                                    string sopClassUID = DAIUtil.GetStringValue(
                                        (IDataObject) children[j],
                                        ReferencedSopClassUidTag);

                                    // Instances whose SOP class was not accepted on the
                                    // association were not transferred, so they are left out of
                                    // the commit request.
                                    if (associatedSOPs != null && !associatedSOPs.Contains(sopClassUID) )
                                    {
                                        Log.LogWarning(LogEvent.imageTransfer,"Ignored: SOP class UID ["+
                                            sopClassUID + "], as it is not Associated");

                                        // Ignore the sop instance class as this instance is ignored during transfer

                                        // Hence do to request adding this sop instance to storage commit (will be 
                                        // only confusing and will not be stored anywhere)

                                        continue;
                                    }

									storageCommitObjectsList.Add(children[j]);
								}
                            }
                            IDataObject[] storageCommitObjects = new IDataObject[storageCommitObjectsList.Count];
                            for (int j = 0; j < storageCommitObjectsList.Count; j++)
                            {
                                storageCommitObjects[j] = (IDataObject)storageCommitObjectsList[j];
                            }
                            // The transaction UID is derived from the annotation object after any
                            // swap to the original, so it refers to the source repository.
                            transactionUID = GetTransactionUID(dataObject, out isObjectChanged);
                           
                            archiveStatus = storageCommitDelegate.CommitStoredImages(destRepository, storageCommitObjects, transactionUID);
                        }
                        // Update stored object's status tags.
                        else if (imagesTransferred)
                        {
                            archiveStatus = CommitStatusSuccess;
                        }
                        else
                        {
                            archiveStatus = CommitStatusFailure;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.LogNonRecoverableError(LogEvent.imageTransfer, 
                            "Storage Commit Failed, Caught exception: " + e.GetType().FullName, e);

                        // A commit failure is recorded but the loop goes on, so the remaining
                        // objects are still annotated and progress still advances; the exception
                        // is rethrown after the loop.
                        exceptionInEntireProgressLoop = e;
                    }

                    // When the mapped UID differs from the stored one, the object to annotate is
                    // reloaded from the ROID behind the transaction UID.
                    if (isObjectChanged)
                    {
                        string changedObjectRoid = storageCommitDelegate.GetROIDFromTransactionUid(transactionUID);
                        dataObject = storageCommitDelegate.GetDataObjectFromROID(changedObjectRoid);
                    }

                    //
                    // Annotate the source with the fact it has been fully archived
                    //
                    if (!originalObjectNotFound && children.Count > 0)
                    {
                        storageCommitDelegate.SetCommitStatus(archiveStatus, null, dataObject);
                    }
                    else if (LogEvent.storageCommit.isOn)
                    {
                        Log.LogWarning(LogEvent.storageCommit, "Repository does not contain dataObject,Hence Skipping Annotation");
                    }
                                        
                    // Progress is the fraction of annotation entries handled; with 4 entries the
                    // second reports 0.5.
                    storageCommitProgressTracker.ReportProgress((float) i / (float) numberOfRows);
                }
            }
            catch (Exception e)
            {
                Log.LogNonRecoverableError(LogEvent.imageTransfer, "Unable to commit trasferred images: ", e);

                FailExecution(ArchiveFailedExitCode);

                exceptionInEntireProgressLoop = e;
            }

            // THe thrown exception must be re-thrown to be catched by the supervising performer object.
            if (exceptionInEntireProgressLoop != null)
            {
                throw exceptionInEntireProgressLoop;
            }
        }

        /// <summary>
        /// Returns the original object from the Source Repository
        /// Based on the exam (series) and image level tags from the 
        /// anonymized object
        /// </summary>
        /// <param name="annotationDataObject"> </param>
        /// <param name="srcConnection"></param>
        /// <param name="originalObjectNotFound"> is set when the original object is not available in the source</param>
        private IDataObject GetOriginalDataObject(IDataObject annotationDataObject,
                                                  IDataRepositoryConnection srcConnection,
                                                  out bool originalObjectNotFound)
        {
            originalObjectNotFound = false;

            #region Logging

            if (LogEvent.storageCommit.isOn)
            {
                Log.LogInfo(LogEvent.storageCommit,
                       string.Format("Start : Get original object with roid:'{0}'",
                                     PatientAnonymization.AnonymizePatientInfoForDeployment(
                                                            ((IPersistentDataObject)
                                                             annotationDataObject).ROID)));
            }

            #endregion

            IDataObject levelDataObject = annotationDataObject;

            // Get the roid of the original object from the transfer delegate
            var levelOriginalRoid = transferDelegate.GetOriginalROID(((IPersistentDataObject)annotationDataObject).ROID);
            
            string levelToAccess = null;

            if (levelOriginalRoid == null)
            {
                #region Log

                if (LogEvent.storageCommit.isOn)
                {
                    Log.LogInfo(LogEvent.storageCommit,
                           "Getting roid of original object usingIDataDICOMUIDToROID interface");
                }

                #endregion

                // Get the roid using the ORIGINAL Image SOPInstanceUID
                //  as there was no roid for the exam, series level SOPInstanceUIDs
                if (String.Compare(storageCommitDelegate.AnnotationObjectType, "Image", true,
                    CultureInfo.InvariantCulture) == 0)
                {
                    levelOriginalRoid = GetOriginalROID(annotationDataObject, srcConnection,
                        SopInstanceUidTag, "Image");
                }
                else
                {
                    //
                    // Access source object
                    //
                    levelToAccess = "Series";

                    // An exam has no source UID of its own, so its first series is looked up and
                    // the exam is reached through that series' parent.
                    if (levelDataObject.IsKindOfType("Examination"))
                    {
                        var annotationSeriesHierarchicalDataObjectArray = ((IHierarchicalDataObject)levelDataObject).Children;

                        if (annotationSeriesHierarchicalDataObjectArray == null
                            || annotationSeriesHierarchicalDataObjectArray.Count <= 0)
                        {
                            // An exam with no series cannot be traced back, so the annotation
                            // object is returned and marked as not found.
                            originalObjectNotFound = true;
                            // If we couldn;'t find valid series for this exam, don not bother about
                            // processing this exam and continue with other annotation objects.
                            return annotationDataObject;
                        }

                        levelDataObject = (IDataObject)annotationSeriesHierarchicalDataObjectArray[0];

                        levelToAccess = "Examination";
                    }

                    levelOriginalRoid = GetOriginalROID(levelDataObject, srcConnection,
                        SeriesInstanceUidTag, "Series");
                }

                if (levelOriginalRoid == null)
                {
                    originalObjectNotFound = true;
                    // If we couldn't find the the valid image, then can;t do the anonymized annotation
                    return annotationDataObject;

                }

            }

            // Access failures are expected when image sets were deleted before the exam, so they
            // only mark the object as not found.
            try
            {
                // Access the original object using the orignal roid
                levelDataObject = ((IDataAccess)srcConnection).AccessObject(levelOriginalRoid);
            }
            catch (Exception e)
            {
                #region Log

                if (LogEvent.storageCommit.isOn)
                {
                    Log.LogInfo(LogEvent.storageCommit,
                           string.Format("accessObject failed with roid:'{0}'"
                                         + "with exception {1}",
                                         PatientAnonymization.AnonymizePatientInfoForDeployment(
                                                                levelOriginalRoid),
                                         e.GetType().FullName), e);
                }

                #endregion

                //this can happen, if image sets are deleted before 
                //deleting the whole exam.
                originalObjectNotFound = true;
                return annotationDataObject;
            }

            // Return the exam level dataObject
            if (levelToAccess != null && levelToAccess.Equals("Examination") && levelDataObject != null)
            {
                // Annotate at Exam level as the Series does not exist.
                // parent (exam) node will not have a Source SOP. So do not check for an value in the
                // parent node.
                levelDataObject = ((IHierarchicalDataObject)levelDataObject).Parent;
            }
            else if (levelDataObject == null)
            {
                originalObjectNotFound = true;
                levelDataObject = annotationDataObject;

            }

            // Annotate the exam/series/image based on the storage commit type
            if (String.Compare(storageCommitDelegate.AnnotationObjectType, "Image", true,
                        CultureInfo.InvariantCulture) == 0 && !originalObjectNotFound)
            {
                // The mapped SOP instance UID is copied onto the original image so
                // GetTransactionUID can detect the rename.
                var mappedSopInstanceUid = DAIUtil.GetStringValue(annotationDataObject,
                        MappedSopInstanceUidTag);

                DAIUtil.SetStringValue(levelDataObject,
                     MappedSopInstanceUidTag, mappedSopInstanceUid);
            }

            return levelDataObject;
        }

        /// <summary>
        /// Computes the transaction UID of the given object.
        /// </summary>
        private string GetTransactionUID(IDataObject dataObject, out bool isObjectChanged)
        {
            string transactionUID = null;

            string annotationObjectsInstanceUid = null;

            string mappedSopInstanceUid = null;

            string originalSopInstanceUidFromSource = null;

            isObjectChanged = false;


            try
            {

                //
                // In case the move method is choosen, the sop instance UID is settled down to 
                // the original value in transferDelegate.TransferObject.
                // For StorageCommit to work, we need to update the transaction roid to
                // have a different sop instance UID. 
                //
                if (dataObject.IsKindOfType("Image"))
                {
                    annotationObjectsInstanceUid = DAIUtil.GetStringValue(dataObject,
                        MappedSopInstanceUidTag);

                    originalSopInstanceUidFromSource = DAIUtil.GetStringValue(dataObject,
                        SopInstanceUidTag);

                    // A mapped UID equal to the stored one, ignoring case, means no rename, and
                    // the object's own ROID is used.
                    if (annotationObjectsInstanceUid != null &&
                        String.Compare(annotationObjectsInstanceUid,
                                       originalSopInstanceUidFromSource, true,
                                       CultureInfo.InvariantCulture) != 0)
                    {
                        isObjectChanged = true;

                        try
                        {
                            mappedSopInstanceUid =
                                ((IDataDICOMUIDToROID)transferDelegate.SourceConnection)
                                .DicomObjectTypeUidToROIDRestrictedDomain("Image",
                                                                          annotationObjectsInstanceUid,
                                                                          null);

                        }
                        catch (Exception e)
                        {
                            Log.LogNonRecoverableError(LogEvent.storageCommit,
                                                       "\nFailed to get ROID from Sop instance UID "
                                                       + e.GetType().FullName, e);

                            // This FailException is caught by the general handler below, which
                            // fails the execution and returns null.
                            throw new FailException("Failed to get ROID from Sop instance UID"
                                                        + e.GetType().FullName, e);
                        }
                    }
                }

                if (mappedSopInstanceUid == null)
                {
                    mappedSopInstanceUid = ((IPersistentDataObject)dataObject).ROID;
                }

                transactionUID = ((IDataTransactionUIDToROID) transferDelegate.SourceConnection)
                    .ComputeTransactionUidFromROID(mappedSopInstanceUid);

                return transactionUID;
            }
            catch (NotPresentException npe)
            {
                if (LogEvent.imageTransfer.isOn)
                {
                    Log.LogWarning(LogEvent.imageTransfer, "Unable to compute TransactionUID ( " + transactionUID + "),"+
                        " Object not present in source" + npe.Message);
                }

                // An Anonymized object can not be traced back - This happens when some
                // images are stored and when the exam was deleted before all images
                // were stored.
                return transactionUID;
            }
            catch (Exception e)
            {
                Log.LogNonRecoverableError(LogEvent.imageTransfer,
                    "Unable to calculate transaction uid for storage commit, Caught exception: " + e.GetType().FullName, e);

                FailExecution(ResourceAccessFailedExitCode);

                return null;
            }
        }

        /// <summary>
        /// This method returns the original object level ROID
        /// </summary>
        /// <param name="annotationLevelDataObject">This can be series, image level DataObject </param>
        /// <param name="srcConnection">Source Connection-This is to get the olginal object from this connection</param>
        /// <param name="tagToSearch"> To Which Tag is to be searched </param>
        /// <param name="objectLevelToSearch">SERIES/IMAGE is to be used to get the original Object</param>
        /// <returns></returns>
        private string GetOriginalROID(IDataObject annotationLevelDataObject, IDataRepositoryConnection srcConnection, uint tagToSearch, string objectLevelToSearch)
        {
            string originalROID = null;
            string uidToBeSearched = DAIUtil.GetStringValue(annotationLevelDataObject, tagToSearch);
            try
            {
                originalROID = ((IDataDICOMUIDToROID)srcConnection).
                    DicomObjectTypeUidToROIDRestrictedDomain(objectLevelToSearch, uidToBeSearched, null);
            }
            catch (Exception e)
            {
                if (LogEvent.storageCommit.isOn)
                {
                    Log.LogInfo(LogEvent.storageCommit,
                                "Failed while using IDICOMUIDToTOIDinterface with objectType =" + objectLevelToSearch, e);
                }
            }
            return originalROID;
        }

        public override void InitializeProgressTracker(IPushExtension pushExtension)
        {
            // The base tracker is set up without the push extension; storage commit gets its own
            // tracker with weight weightForStorageCommit.
            base.InitializeProgressTracker(null);

            storageCommitProgressTracker =
                transferDelegate.AddStorageCommitProgressTracker(weightForStorageCommit);
        }

        #endregion

        /// <summary>
        /// This method create the storage commit object based on the DataObject
        /// </summary>
        private IDataObject CreateStorageCommitObject(IDataObject dataObject)
        {
            var sopClassUID = DAIUtil.GetStringValue(dataObject, SopClassUidTag);
            var sopInstanceUID = DAIUtil.GetStringValue(dataObject, SopInstanceUidTag);
            return CreateStorageCommitObject(sopClassUID, sopInstanceUID);
        }

        /// <summary>
        /// This method createds the StorageCommit object based on the sopClassUID and the sopInstanceObject
        /// </summary>
        private IDataObject CreateStorageCommitObject(string sopClassUID, string sopInstanceUID)
        {
            // Both UIDs are required; otherwise a warning is logged and null is returned, and
            // callers skip null results.
            if ((sopClassUID != null) && (sopInstanceUID != null))
            {
                IDataObjectWriteAccess storageCommitObject =
                    (IDataObjectWriteAccess)DataItemsFactoryUtil.CreateDataObject(null, null,
                                                                                  "DICOM");

                DataItemsFactoryUtil.SetIString(storageCommitObject,
                                                ReferencedSopClassUidTag,
                                                sopClassUID);
                DataItemsFactoryUtil.SetIString(storageCommitObject,
                                                ReferencedSopInstanceUidTag,
                                                sopInstanceUID);
                return (IDataObject)storageCommitObject;
            }

            Log.LogWarning(LogEvent.imageTransfer, "Ignored: leaf object does not contain sop class UID ["
                            + sopClassUID + " or sopInstanceUID [" + sopInstanceUID + "]");

            return null;
        }

        //
        // Constants
        //
        private const uint IsArchiveTag = 805376050u;
        private const uint ResponseRepositoryIdTag = 805380101u;
        private const uint AssociatedSopsTag = 1073832960u;
        private const uint AnnotationStatusTagsTag = 805380106u;
        private const uint AnnotationStatusTag = 805380099u;
        private const uint IndexSetDataObjectArrayTag = 805377030u;
        private const uint OriginalSopInstanceUidTag = 805380103u;
        private const uint MappedSopInstanceUidTag = 268505113u;
        private const uint SopClassUidTag = 524310u;
        private const uint SopInstanceUidTag = 524312u;
        private const uint SeriesInstanceUidTag = 2097166u;
        private const uint ReferencedSopClassUidTag = 528720u;
        private const uint ReferencedSopInstanceUidTag = 528725u;

        private const int ArchiveFailedExitCode = 1;
        private const int ResourceInitFailedExitCode = 2;
        private const int AnnotationFailedExitCode = 4;
        private const int ResourceAccessFailedExitCode = 5;
        private const int InvalidParameterExitCode = 8;
        private const int ResumeFailedStatus = 2;

        private const int CommitStatusFailure = 1;
        private const int CommitStatusSuccess = 2;

        //
        // Instance data
        // 

        // The commit request is done 'hierarchically", but the locking is done
        // 'flat'. As more than one series can refer to a single transaction UID,
        // only one commit request can be sent. commitObjectsHash contains the 
        // obecjts for which a commit request was sent: the series and its instance 
        // children.
        private Hashtable commitObjectsHash;

        /// <summary>
        /// Maps the series sequence number to the sequence number of its exam
        /// when annotating at exam level.
        /// </summary>
        private UIntKeyDictionary<Int32> seriesToExamHash;

        private StorageCommitDelegate storageCommitDelegate;

        private string responseRepositoryId;

        internal IProgressListener storageCommitProgressTracker;

        private IList associatedSOPs;

        private bool annotationAtExamLevel = true;

        internal float weightForStorageCommit = 0.1f;
    }
}
