/*
 * Runs an export job as a series of child "ExportImageFileFormatPerformer" runs, one for each
 * output format. InitializeSteps builds one parameter set per format into inParamsList. The sets
 * come either from per-format settings given in the input, or from sorting the repository objects
 * named in the input into single-frame image, frame, multi-frame, PDF and embedded-document
 * groups. Each set then gets repository settings and a home directory. Each ExecuteStep starts a
 * child for the set at currentIndex, blocks until the child reports Success or Failure, and
 * advances the index. A failed child or any exception ends the job through FailExecution with
 * error code 8, and skipped objects are reported through a sub status code in the out parameters.
 */
using System;
using System.Collections;
using System.Threading;
using Zentevik.EvvaVex.Private.Base.Job.Performer;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Public.Interfaces.Job.Performer;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;

#pragma warning disable 1591
using MCSException = Zentevik.EvvaVex.Public.Exceptions.McsException;
using NotPresentException = Zentevik.EvvaVex.Public.Exceptions.NotPresentException;
using FailException = Zentevik.EvvaVex.Public.Exceptions.FailException;
#pragma warning restore 1591

using Zentevik.EvvaVex.Public.InformationModels.Dicom;
namespace Zentevik.EvvaVex.Private.Connectivity.Repository.Performer
{
    using Performer = Zentevik.EvvaVex.Private.Base.Job.Performer.Performer;
    /// <summary>
    /// Handles multi formats transfer performer
    /// </summary>
	public class MultipleFormatsTransferPerformer : Performer
	{
        /// <summary>
        /// Tag of the per format settings input parameter
        /// </summary>
        private const uint InParametersSettingsTag = 805377192u;
        /// <summary>
        /// Tag of the export image format type
        /// </summary>
        private const uint ExportImageFormatTypeTag = 805377162u;
        /// <summary>
        /// Tag of the format type used for single frame images
        /// </summary>
        private const uint DefaultExportImageFormatTypeTag = 805377193u;
        /// <summary>
        /// Tag of the input ROIDs
        /// </summary>
        private const uint InParametersROIDSTag = 805380100u;
        /// <summary>
        /// Tag of the input repository
        /// </summary>
        private const uint InParametersRepositoryTag = 805380101u;
        /// <summary>
        /// Tag of the export image file format repository type
        /// </summary>
        private const uint ExportImageFileFormatRepositoryTypeTag = 805380097u;
        /// <summary>
        /// Tag of the export file format settings in the repository definition
        /// </summary>
        private const uint ExportFileFormatSettingsTag = 805377191u;
        /// <summary>
        /// Tag of the target configuration
        /// </summary>
        private const uint TargetConfigurationTag = 1074204706u;
        /// <summary>
        /// Tag of the repository home directory
        /// </summary>
        private const uint RepositoryHomeDirTag = 805376036u;
        /// <summary>
        /// Tag of the sub status code in the out parameters
        /// </summary>
        private const uint SubStatusCodeTag = 805377110u;
        /// <summary>
        /// Error code used when the execution fails
        /// </summary>
        private const int FailureErrorCode = 8;
        /// <summary>
        /// Sub status code set when objects were skipped
        /// </summary>
        private const int WriteNoComplianceSubStatusCode = 17;

        /// <summary>
        /// A performer factory used to create performers of various object types
        /// </summary>
        private IPerformerFactory performerFactory;
        /// <summary>
        /// A performer to handle the transfer
        /// </summary>
        private IPerformer transferPerformer;
        /// <summary>
        /// Set when the current transfer performer reaches a final state
        /// </summary>
        private bool transferPerformerStopped;
	    /// <summary>
	    /// A collection of input parameters
	    /// </summary>
	    protected IList inParamsList = new ArrayList();
        /// <summary>
        /// Input parameter indicating the desired task.
        /// </summary>
        private IDataObject inParam;
        /// <summary>
        /// Points to element in the inParamsList list
        /// </summary>
        private int currentIndex;
        /// <summary>
        /// Object encapsulating all the handling to configuration repository per application
        /// </summary>
        private ConfigurationAccessLayer configAccess;
        /// <summary>
        /// Cumulative count of all incoming list(s)
        /// </summary>
        private int cumulativeListCount;

        /// <summary>
        /// Constructor
        /// </summary>
        public MultipleFormatsTransferPerformer()
            : base()
        {
            name = "MultipleFormatsTransferPerformer";
        }

        /// <summary>
        /// Initializes the steps
        /// </summary>
        protected override void InitializeSteps()
        {
            if (LogEvent.performer.isOn)
            {
                Log.LogInfoAlways(LogEvent.unknown, "MultipleFormatsTransferPerformer::InitializeStep");
            }

            // When the input parameters do not verify, initialization stops here with inParamsList
            // empty, so no sets are built and ExecuteStep later finds nothing to run.
            if (!VerifyInParametersOk())
            {
                return;
            }

            // The input is kept in a field because CreateInparamsPerFormat, CollectAutoInParams
            // and CreateTargetConfigPerFormat all read it, and CollectAutoInParams also removes an
            // attribute from it.
            inParam = InParameters;

            // The factory is created once and then reused by every ExecuteStep call, each of which
            // creates a new child performer from it.
            if (performerFactory == null)
            {
                performerFactory = (IPerformerFactory)Factory.CreateInstance("PerformerFactory");
            }

            try
            {
                // collect in parameters to instruct exportImageFileFormatPerformer
                CreateInparamsPerFormat();

                // Runs after the sets exist because it changes each set in place: it adds the
                // target configuration and home directory and removes the repository type
                // attribute.
                CreateTargetConfigPerFormat();

                // The completion count equals the number of sets, one ExecuteStep per format. With
                // no sets the count is still one, and that single ExecuteStep does nothing.
                // Example: single-frame images plus PDFs give two sets and a completion of 2.
                if (inParamsList.Count > 0)
                {
                    SetCompletion(inParamsList.Count);
                }
                else
                {
                    SetCompletion(1);
                }
            }
            catch (System.Exception exception)
            {
                // Errors while building the sets, such as a repository definition without a home
                // directory, are logged and end in a failed execution with code 8 instead of
                // propagating.
                Log.LogUserRecoverableError(LogEvent.unknown, "Error in Initialise steps of MultipleFormatsTransferPerformer", exception);
                FailExecution(FailureErrorCode);
            }
        }

        /// <summary>
        /// Executes steps
        /// </summary>
        protected override void ExecuteStep()
        {
            if (LogEvent.performer.isOn)
            {
                Log.LogInfoAlways(LogEvent.unknown, "MultipleFormatsTransferPerformer::ExecuteStep");
            }

            try
            {
                // if service was triggered with out list then need to process with inparam
                if (inParamsList.Count > 0)
                {
                    // A new child is created for every step and destroyed in the finally block, so
                    // no child is shared between formats.
                    transferPerformer = performerFactory.CreatePerformerOfType("ExportImageFileFormatPerformer");
                    // The child receives the set at currentIndex; currentIndex only advances after
                    // that child succeeds, so a failure leaves it pointing at the failed format.
                    transferPerformer.SetStartValues((IDataObject)inParamsList[currentIndex], 0,
                                                         PerformerRunMode.LocalSynchronized);

                    FirePerformerProgressChangedEvent();

                    lock (this)
                    {
                        // The stop flag is cleared before the handlers are attached and the child
                        // is started, so the wait below cannot end on a signal left over from the
                        // previous step's child.
                        transferPerformerStopped = false;
                    }
                    // Both handlers are attached before Start so that no status change or progress
                    // report of the child is missed; they are detached again as soon as the wait
                    // ends.
                    transferPerformer.PerformerChanged += OnTransferPerformerChanged;
                    transferPerformer.UserProgressChanged += OnTransferPerformerUserProgress;

                    transferPerformer.Start();

                    // Blocks this thread until OnTransferPerformerChanged signals Success or
                    // Failure. A signal given before the wait is reached is kept in a flag.
                    lock (this)
                    {
                        // An interrupt of this thread ends the wait quietly; the step then
                        // detaches the handlers and checks the child's status as it would after a
                        // normal wakeup.
                        try
                        {
                            // The loop checks the flag again after each wakeup, so a pulse that
                            // arrives while the flag is still false puts the thread back to
                            // waiting.
                            while (!transferPerformerStopped)
                            {
                                Monitor.Wait(this);
                            }
                        }
                        catch (ThreadInterruptedException)
                        {
                        }
                    }

                    transferPerformer.PerformerChanged -= OnTransferPerformerChanged;
                    transferPerformer.UserProgressChanged -= OnTransferPerformerUserProgress;

                    // A child that ended in Failure becomes a FailException naming its format
                    // type. The catch below logs it and fails the execution with code 8, and
                    // currentIndex is not advanced in that case.
                    if (transferPerformer.Status == PerformerStatus.Failure)
                    {
                        string clientFormatType = DAIUtil.GetStringValue((IDataObject)inParamsList[currentIndex], ExportImageFormatTypeTag);
                        FailException exception = new FailException("Performer for format type " + clientFormatType + " failed");
                        exception.ErrorCode = FailureErrorCode;
                        throw exception;
                    }
                    currentIndex++;
                }
            }
            catch (System.Exception exception)
            {
                Log.LogUserRecoverableError(LogEvent.unknown, "Error in multiple formats transfer performer", exception);
                FailExecution(FailureErrorCode);
            }
            finally
            {
                // Runs on success, failure and exception alike, so each child created by this step
                // is destroyed before the next step creates another.
                if (transferPerformer != null)
                {
                    transferPerformer.Destroy();
                }
            }
        }

        /// <summary>
        /// Updates the user progress from the transfer performer
        /// </summary>
        private void OnTransferPerformerUserProgress(object source, float value)
        {
            // Scales the child's progress into an overall value by dividing by the number of sets.
            // Example: with three sets, Progress at 1 and the child at 0.5, UserProgress becomes
            // 1.5 / 3 = 0.5. The count is never zero here because the handler is only attached
            // when sets exist.
            UserProgress = (Progress + value) / inParamsList.Count;
        }

        /// <summary>
        /// Handles Multiple format performer event
        /// </summary>
        public void OnTransferPerformerChanged(IPerformer thePerformer, PerformerStatus status, bool hanging)
        {
            // Signal performer stopped.
            if (status == PerformerStatus.Failure || status == PerformerStatus.Success)
            {
                // Only Success and Failure reach this point; any other status of the child leaves
                // ExecuteStep waiting. The flag and the pulse use the same lock that ExecuteStep
                // waits on.
                lock (this)
                {
                    transferPerformerStopped = true;
                    Monitor.PulseAll(this);
                }
            }
        }

        /// <summary>
        /// Cancels the current execution and the transfer performer.
        /// </summary>
        public override void CancelRequest()
        {
            // The cancel request is also passed to the child currently held in transferPerformer.
            // ExecuteStep still waits until that child reports Success or Failure.
            base.CancelRequest();
            if (transferPerformer != null)
            {
                transferPerformer.CancelRequest();
            }
        }

        /// <summary>
        /// Aborts the current execution and the transfer performer.
        /// </summary>
        public override void AbortRequest()
        {
            // Abort follows the same path as CancelRequest: first the base request, then the
            // request to the current child.
            base.AbortRequest();
            if (transferPerformer != null)
            {
                transferPerformer.AbortRequest();
            }

        }

        /// <summary>
        /// Collecting in parameters per format
        /// </summary>
        private void CreateInparamsPerFormat()
        {
            // A non-empty per-format settings array in the input sets the mode. Each element
            // becomes its own set, and only when the array is missing or empty are sets built from
            // the repository content.
            IDataObject[] multiFormatSettings = DAIUtil.GetDataObjectArrayValue(inParam, InParametersSettingsTag);
            if (multiFormatSettings != null && multiFormatSettings.Length > 0)
            {
                for (int index = 0; index < multiFormatSettings.Length; index++)
                {
                    IDataObject exportImageFileParams = (IDataObject)Broker.GetBroker("DEFAULT").CreateInstance("IDataObject");
                    // Each set is initialised with the same ExportImageFileFormatInParams type
                    // that CollectROIDS uses for the sets it builds.
                    exportImageFileParams.Init("ExportImageFileFormatInParams");

                    // Copies all attributes of this settings element into the new set, using the
                    // element's own tag list.
                    DataItemsFactoryUtil.CopyAttributesViaReadAccess(multiFormatSettings[index] as IDataObjectReadAccess,
                                                                     exportImageFileParams as IDataObjectWriteAccess, null,
                                                                     multiFormatSettings[index].AttributeTags,
                                                                     DAIDictionaryUtil.PIIMDictionary, null);

                    inParamsList.Add(exportImageFileParams);
                }
            }
            else
            {
                // Builds the sets from the objects named by the input ROIDs; it may add none, for
                // example when no accessed object belongs to an exportable group.
                CollectAutoInParams();
            }

            // Shared input values are merged into each set. Every input attribute except the
            // settings array is copied into each set that does not already have it, so per-format
            // values win over shared ones. Example: an input with a repository attribute and two
            // settings elements yields two sets that both carry the repository attribute.
            if (inParamsList != null && inParamsList.Count > 0)
            {
                uint[] tags = inParam.AttributeTags;
                if (tags != null)
                {
                    for (int index = 0; index < tags.Length; index++)
                    {
                        if (tags[index] != InParametersSettingsTag)
                        {
                            for (int subIndex = 0; subIndex < inParamsList.Count; subIndex++)
                            {
                                if (!((IDataObject)inParamsList[subIndex]).HasAttribute(tags[index]))
                                {
                                    DataItemsFactoryUtil.CopyAttribute(inParam as IDataObjectReadAccess, inParamsList[subIndex] as IDataObjectWriteAccess, tags[index]);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collect the in parameters
        /// </summary>
        private void CollectAutoInParams()
        {
            // Declared outside the try so that the finally block can close a connection that was
            // opened before a failure.
            IDataRepositoryConnection repositoryConnection = null;
            string[] roids = DAIUtil.GetDataROIDArrayValue(inParam, InParametersROIDSTag);
            string repository = DAIUtil.GetStringValue(inParam, InParametersRepositoryTag);

            try
            {
                // The repository is created from the name read from the input and connected once;
                // every query below reuses this connection.
                IDataRepository dataRepository = Factory.DataRepositoryFactory.CreateDataRepository(repository);
                repositoryConnection = dataRepository.ConnectToRepository();

                IList compositesList = null;
                try
                {
                    // A NotPresentException while loading the objects leaves compositesList null
                    // instead of ending the method.
                    compositesList = repositoryConnection.AccessObjects(roids);
                }
                catch (NotPresentException)
                {
                    compositesList = null;
                }

                // Each query is limited to the accessed objects.
                IList singleImageCompositesList = RestrictedQuery(repositoryConnection, "SFImage", compositesList);
                IList multiFrameImageCompositesList = RestrictedQuery(repositoryConnection, "MFImage", compositesList);
                IList encapsulatedPDFCompositesList = RestrictedQuery(repositoryConnection, "EncapsulatedPDF", compositesList);
                IList embeddedDocumentCompositesList = RestrictedQuery(repositoryConnection, "EmbeddedDocument", compositesList);
                // Frame objects are gathered apart from the MFImage query results and are later
                // exported as JPEG.
                IList multiFrameImageList = new ArrayList();
                
                // Becomes true when at least one accessed object matches none of the types in
                // DICOMSOPConstants.supportedMultiFormatImageTypes; it decides whether the sub
                // status is set at the end.
                bool IsMultiFormatSupported = false;

                // Collect frame objects and detect objects of unsupported types
                foreach (IPersistentDataObject compositeItemUnknownPS in compositesList)
                {
                    if (compositeItemUnknownPS.IsKindOfType("Frame"))
                    {
                        multiFrameImageList.Add(compositeItemUnknownPS);
                    }
                    // Used to Warn the user when some of the images are not exported
                    bool IsFormatsNotSupported = true;
                    foreach (string SOPClassUIDForSupportedType in DICOMSOPConstants.supportedMultiFormatImageTypes)
                    {
                        if (compositeItemUnknownPS.IsKindOfType(SOPClassUIDForSupportedType))
                        {
                            IsFormatsNotSupported = false;
                        }
                    }
                    // The or-assignment keeps the flag set once any object matched no supported
                    // type, and later objects cannot clear it.
                    IsMultiFormatSupported |= IsFormatsNotSupported;
                }

                // When all five groups are empty nothing can be exported, so the sub status is set
                // and the method returns without adding a set. InitializeSteps then sets a
                // completion of one, and ExecuteStep does nothing.
                if (((singleImageCompositesList == null) || (singleImageCompositesList.Count == 0)) &&
                    ((multiFrameImageCompositesList == null) || (multiFrameImageCompositesList.Count == 0)) &&
                    ((encapsulatedPDFCompositesList == null) || (encapsulatedPDFCompositesList.Count == 0)) &&
                    ((embeddedDocumentCompositesList == null) || (embeddedDocumentCompositesList.Count == 0)) &&
                    ((multiFrameImageList == null) || (multiFrameImageList.Count == 0)))                          
                {
                    Log.LogInfoAlways(LogEvent.skipObject, "Jobs completed successfully. However some SOP instances were skipped.");
                    SetSubStatusCode(WriteNoComplianceSubStatusCode);
                    return;
                }

                IList presentationStatesList = null;

                // Presentation states are fetched only when image or frame groups exist, because
                // only those groups get them attached; the PDF and embedded-document sets pass
                // null instead.
                if ((singleImageCompositesList != null && singleImageCompositesList.Count > 0) ||
                    (multiFrameImageCompositesList != null && multiFrameImageCompositesList.Count > 0) ||
                    (multiFrameImageList != null && multiFrameImageList.Count > 0))
                {
                    presentationStatesList = RestrictedQuery(repositoryConnection, "PresentationState", compositesList);
                }

                IList aviCompositeList = new ArrayList();

                IList jpegCompositeList = new ArrayList();
                if (multiFrameImageCompositesList != null && multiFrameImageCompositesList.Count > 0)
                {
                    foreach (IPersistentDataObject multiFrameImageComposite in multiFrameImageCompositesList)
                    {
                        // The frame count chooses the output format. A count below one is logged
                        // and the object is dropped, exactly one goes to the JPEG list, and more
                        // than one goes to the AVI list. Example: an MFImage with 30 frames is
                        // exported as AVI, and one with a single frame as JPEG.
                        int frameCount = MultiFrameUtils.GetNrOfFrames(multiFrameImageComposite, true);
                        if (frameCount < 1)
                        {
                            Log.LogWarning(LogEvent.unknown, "Invalid frame count of " + frameCount);
                        }
                        else if (frameCount == 1)
                        {
                            jpegCompositeList.Add(multiFrameImageComposite);
                        }
                        else
                        {
                            aviCompositeList.Add(multiFrameImageComposite);
                        }
                    }
                }

                // format type for single frame images, JPEG if not provided
                string pngType = DAIUtil.GetStringValue(inParam, DefaultExportImageFormatTypeTag, "JPEG");
                // Removing the attribute from inParam keeps the merge in CreateInparamsPerFormat
                // from copying it into every set, where it would reach the child performers.
                if (pngType != null)
                {
                    DAIUpdateUtil.RemoveDataAttribute(inParam, DefaultExportImageFormatTypeTag);
                }

                IDataObject exportImageFileParams;

                // Sets are added in a fixed order, and ExecuteStep runs them in that order:
                // single-frame images, frames, multi-frame AVI, single-frame multi-frame JPEG,
                // PDF, then embedded documents. Empty groups add no set, and each image group's
                // set carries all presentation state ROIDs.
                exportImageFileParams = CollectROIDS(singleImageCompositesList, presentationStatesList, pngType);
                if (exportImageFileParams != null)
                {
                    inParamsList.Add(exportImageFileParams);
                }

                exportImageFileParams = CollectROIDS(multiFrameImageList, presentationStatesList, "JPEG");
                if (exportImageFileParams != null)
                {
                    inParamsList.Add(exportImageFileParams);
                }

                exportImageFileParams = CollectROIDS(aviCompositeList, presentationStatesList, "AVI");
                if (exportImageFileParams != null)
                {
                    inParamsList.Add(exportImageFileParams);
                }

                exportImageFileParams = CollectROIDS(jpegCompositeList, presentationStatesList, "JPEG");
                if (exportImageFileParams != null)
                {
                    inParamsList.Add(exportImageFileParams);
                }

                exportImageFileParams = CollectROIDS(encapsulatedPDFCompositesList, null,  "PDF");
                if (exportImageFileParams != null)
                {
                    inParamsList.Add(exportImageFileParams);
                }

                exportImageFileParams = CollectROIDS(embeddedDocumentCompositesList, null, "EMBEDDED_DOCUMENT");
                if (exportImageFileParams != null)
                {
                    inParamsList.Add(exportImageFileParams);
                }

                // track the total number of complete list
                if (presentationStatesList != null)
                {
                    // Presentation states are counted once here, while CollectROIDS adds the size
                    // of each non-empty group. Example: four single-frame images, two AVI objects
                    // and three presentation states give 4 + 2 + 3 = 9.
                    cumulativeListCount = cumulativeListCount + presentationStatesList.Count;
                }

                // The sub status is set even when sets were built, so the job runs the exportable
                // formats while still reporting that some objects were left out.
                if (IsMultiFormatSupported)
                {
                    Log.LogInfo(LogEvent.skipObject, "Some sop instances were skipped.");
                    SetSubStatusCode(WriteNoComplianceSubStatusCode);
                }
            }
            catch (System.Exception exception)
            {
                // Errors are handled inside this method: the job is marked failed with code 8, and
                // InitializeSteps goes on with whatever sets were added before the error.
                Log.LogUserRecoverableError(LogEvent.unknown, "Error in multiple formats transfer performer", exception);
                FailExecution(FailureErrorCode);
            }
            finally
            {
                // The connection is closed on every exit, including the early return when nothing
                // is exportable.
                if (repositoryConnection != null)
                {
                    repositoryConnection.CloseRepositoryConnection();
                }
            }
        }

        /// <summary>
        /// Collects the related series and create input parameters
        /// </summary>
        private IDataObject CollectROIDS(IList compositesList, IList psList, string outputFormat)
        {
            // Returns null for a null or empty group, and the callers then skip adding a set.
            IDataObject exportImageFileParams = null;
            if (compositesList != null && compositesList.Count > 0)
            {
                string[] psAndCompositeROIDS = null;
                exportImageFileParams = (IDataObject)Broker.GetBroker("DEFAULT").CreateInstance("IDataObject");
                exportImageFileParams.Init("ExportImageFileFormatInParams");
                DAIUtil.SetStringValue(exportImageFileParams, ExportImageFormatTypeTag, outputFormat);
                int count = compositesList.Count;
                // Only composite objects are added to cumulativeListCount here;
                // CollectAutoInParams adds the presentation states once, so they are not counted
                // again for each group.
                cumulativeListCount = cumulativeListCount + count;
                if (psList != null)
                {
                    count = count + psList.Count;
                }
                // The ROID array holds the composites first and the presentation states after
                // them. Example: two composites and three presentation states give a length of
                // five, with composites at 0 and 1 and presentation states at 2 to 4.
                psAndCompositeROIDS = new string[count];
                int index = 0;
                foreach (IPersistentDataObject item in compositesList)
                {
                    psAndCompositeROIDS[index++] = item.ROID;
                }
                if (psList != null)
                {
                    foreach (IPersistentDataObject item in psList)
                    {
                        psAndCompositeROIDS[index++] = item.ROID;
                    }
                }
                DAIUtil.SetDataROIDArrayValue(exportImageFileParams, InParametersROIDSTag, psAndCompositeROIDS);
            }
            return exportImageFileParams;
        }

        /// <summary>
        /// Restricted domain query
        /// </summary>
        /// <param name="connection">Data repository connection</param>
        /// <param name="queryObjectType">Specifies object type to query by</param>
        /// <param name="restrictedDomainList">List of items that will restrict query domain</param>
        /// <returns>IList of queried items</returns>
        private IList RestrictedQuery(IDataRepositoryConnection connection, string queryObjectType, IList restrictedDomainList)
        {
            IDataQuery psQuery = null;
            IList queryResults = null;

            // The query object comes from the connection when the connection can create one, and
            // otherwise from the default broker.
            if (connection is IDataQueryItemsFactory)
            {
                psQuery = ((IDataQueryItemsFactory)connection).CreateDataQuery();
            }
            else
            {
                psQuery = (IDataQuery)(Broker.CreateInstance("IDataQuery", "DEFAULT"));
            }

            // The connection is cast to the expression factory and evaluation interfaces without a
            // check. A connection lacking them throws InvalidCastException, which the caller's
            // catch turns into a failed execution.
            IDataQueryExpressionFactory dataQueryExpressionFactory = ((IGetDataQueryExpressionFactory)connection).DataQueryExpressionFactory;
            // With an always-true expression, the only filters are the object type and the
            // restricted domain list passed to EvaluateRestrictedDomain.
            IDataQueryExpression alwaysTrueExpression = dataQueryExpressionFactory.AlwaysTrue();
            psQuery.ObjectType = queryObjectType;
            psQuery.Expression = alwaysTrueExpression;
            queryResults = ((IDataQueryEvaluate)connection).EvaluateRestrictedDomain(psQuery, restrictedDomainList);

            return queryResults;
        }

        /// <summary>
        /// Creates target configuration per format
        /// </summary>
        private void CreateTargetConfigPerFormat()
        {
            // Runs over every set built by CreateInparamsPerFormat and gets the configuration
            // layer once for all of them.
            if (inParamsList != null && inParamsList.Count > 0)
            {
                configAccess = Factory.ConfigurationAccessLayer;
                for (int index = 0; index < inParamsList.Count; index++)
                {
                    IPersistentDataObject internalRepItemData = null;
                    string repType = DAIUtil.GetStringValue((IDataObject)inParamsList[index], ExportImageFileFormatRepositoryTypeTag);
                    string formatType = DAIUtil.GetStringValue((IDataObject)inParamsList[index], ExportImageFormatTypeTag);

                    // Sets without a repository type attribute are left unchanged and reach the
                    // child as they are.
                    if (repType != null)
                    {
                        // get the configuration repository item by `ExportFileFormatRepository`
                        IDataObject exportFileFormatRepository = configAccess.GetRepositoryDefinition(repType);

                         // get ExportFileFormatSettings from `ExportFileFormatRepository` targetConfig
                        IDataObject[] multiFormatSettings = DAIUtil.GetDataObjectArrayValue(exportFileFormatRepository, ExportFileFormatSettingsTag);

                        // retrieval of given image format section and get all supported image format type from internal repository item
                        if (multiFormatSettings != null)
                        {
                            // Picks the settings entry for this set's format. The result may be
                            // null, and then the target configuration holds only repository
                            // attributes.
                            IDataObject imageSettings = GetFormatSpecificObject(multiFormatSettings, formatType);

                            // create the ImageFile format data object and get all format supported images for this repository from configuration
                            internalRepItemData = (IPersistentDataObject)Broker.CreateInstance("IPersistentDataObject", "DEFAULT");
                            internalRepItemData.Init("ImageFileFormatRepository");
                            uint[] exportRepostiroyTags = exportFileFormatRepository.AttributeTags;

                            // Every repository definition attribute except the settings array is
                            // copied first, and the chosen format's settings are copied after it,
                            // so the child gets one flat configuration for its format.
                            for (int curExpIndex = 0; curExpIndex < exportRepostiroyTags.Length; curExpIndex++)
                            {
                                if (exportRepostiroyTags[curExpIndex] !=
                                    ExportFileFormatSettingsTag)
                                {
                                    DataItemsFactoryUtil.CopyAttribute(
                                        exportFileFormatRepository as IDataObjectReadAccess,
                                        internalRepItemData as IDataObjectWriteAccess,
                                        exportRepostiroyTags[curExpIndex]);
                                }
                            }
                            if (imageSettings != null)
                            {
                                uint[] imageFormatTags = imageSettings.AttributeTags;
                                for (int curImgIndex = 0; curImgIndex < imageFormatTags.Length; curImgIndex++)
                                {
                                    DataItemsFactoryUtil.CopyAttribute(imageSettings as IDataObjectReadAccess,
                                                                       internalRepItemData as IDataObjectWriteAccess,
                                                                       imageFormatTags[curImgIndex]);
                                }
                            }
                            // The merged object is stored as the set's target configuration only
                            // when the repository definition has a settings array.
                            DAIUtil.SetDataObjectValue((IDataObject)inParamsList[index],
                                                       TargetConfigurationTag,
                                                       internalRepItemData);
                        }
                        // A home directory found anywhere in the set is kept as it is. Only when
                        // the search finds none is the home directory of the repository definition
                        // written into the set.
                        IList targetHomeDirs = new ArrayList();
                        DAIUtil.FindTagInNestedDataObjects((IDataObject) inParamsList[index],
                                                                        RepositoryHomeDirTag,
                                                                        targetHomeDirs);
                         // get home dir from configuration and set it in the in parameters
                        if (targetHomeDirs != null && targetHomeDirs.Count == 0)
                        {
                            string homeDir = DAIUtil.GetStringValue(exportFileFormatRepository,
                                                                    RepositoryHomeDirTag);
                            if (string.IsNullOrEmpty(homeDir))
                            {
                                // A missing or empty home directory stops initialization;
                                // InitializeSteps catches this and fails the execution with code
                                // 8.
                                throw new FailException("Invalid InParam, target repository does not contain home dir");
                            }
                            DAIUtil.SetStringValue((IDataObject) inParamsList[index],
                                                   RepositoryHomeDirTag, homeDir);
                        }

                        // Remove the RepostoryType input parameter, no longer used
                        DAIUpdateUtil.RemoveDataAttribute((IDataObject)inParamsList[index], ExportImageFileFormatRepositoryTypeTag);
                    }
                }
            }
        }

        /// <summary>
        /// Gets Format specific Dataobjects
        /// </summary>
        /// <param name="multiFormatSettings">array of dataobjects</param>
        /// <param name="formatType">exportformat type</param>
        /// <returns>IDataObject </returns>
        private IDataObject GetFormatSpecificObject(IDataObject[] multiFormatSettings, String formatType)
        {
            // The format type is upper-cased so matching ignores case, and each known format maps
            // to its settings type. The first matching entry is returned, and no match gives null.
            // Example: "avi" selects the first entry whose Type equals AVISettings in any case. A
            // null formatType makes ToUpperInvariant throw NullReferenceException.
            switch (formatType.ToUpperInvariant())
            {
                    case "PNG":
                    for (int index = 0; index < multiFormatSettings.Length; index++)
                    {
                        if (String.Compare(multiFormatSettings[index].Type, "PNGSettings", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
                        {
                            return multiFormatSettings[index];
                        }
                    }
                    break;
                    case "JPEG":
                    for (int index = 0; index < multiFormatSettings.Length; index++)
                    {
                        if (String.Compare(multiFormatSettings[index].Type, "JPEGSettings", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
                        {
                            return multiFormatSettings[index];
                        }
                    }
                    break;
                    case "AVI":
                    for (int index = 0; index < multiFormatSettings.Length; index++)
                    {
                        if (String.Compare(multiFormatSettings[index].Type, "AVISettings", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
                        {
                            return multiFormatSettings[index];
                        }
                    }
                    break;
                    case "PDF":
                    for (int index = 0; index < multiFormatSettings.Length; index++)
                    {
                        if (String.Compare(multiFormatSettings[index].Type, "PDFSettings", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
                        {
                            return multiFormatSettings[index];
                        }
                    }
                    break;
                    case "EMBEDDED_DOCUMENT":
                    for (int index = 0; index < multiFormatSettings.Length; index++)
                    {
                        if (String.Compare(multiFormatSettings[index].Type, "EmbeddedDocumentSettings", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
                        {
                            return multiFormatSettings[index];
                        }
                    }
                    break;
                    default:
                    // Unknown format types are only logged; the caller then builds the target
                    // configuration without format settings.
                    Log.LogInfo(LogEvent.unknown, "Unsupported format type" + formatType);
                    return null;
            }
            return null;
        }

        /// <summary>
        /// Sets the sub status code in the out parameters
        /// </summary>
        private void SetSubStatusCode(int subStatusCode)
        {
            // Existing out parameters are reused so that the values already in them are kept; a
            // new object is created only when there are none.
            IDataObject outDataObject = OutParameters;
            if (outDataObject == null)
            {
                outDataObject = DataItemsFactoryUtil.CreateIDataObject(null);
                outDataObject.Init(null);
            }

            DAIUtil.SetInt32Value(outDataObject, SubStatusCodeTag, subStatusCode);
            // Assigning the object back makes a newly created object the performer's out
            // parameters.
            OutParameters = outDataObject;
        }

        /// <summary>
        /// releases resources
        /// </summary>
        protected override void ReleaseResources(int newStatus)
        {
            base.ReleaseResources(newStatus);
        }
    }
}
