/*
 * Copies a stream of pushed data objects into a target repository connection and keeps the
 * parent-child chain between them. Init checks what the connection supports, reads the
 * configuration wall and optionally sets up a bulk cluster manager. PushObject and PushObjects
 * send each object to StoreAtTarget, which checks the transfer-control order and copies the object
 * attribute by attribute through the target factory, optionally filtered by a dictionary. It then
 * stores the copy under the parent found in the push history and records any
 * annotate-under-construction ROIDs. Init must run before any push, and CloseSinkConnection ends
 * the session and drops the connection.
 */
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Connectivity.Repository.Performer
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;

    using Zentevik.EvvaVex.Private.Base.DataAccess.Bulk;
    using Zentevik.EvvaVex.Private.Base.Repository.Query;
    using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
    using Zentevik.EvvaVex.Private.Base.Utilities.Config;
    using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
    using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
    using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer;
    using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Utilities;
    using Zentevik.EvvaVex.Private.Connectivity.Utilities;
    using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;
    using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
    using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
    using Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim;
    using Zentevik.EvvaVex.Public.Exceptions;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

    // Extension that transfers the data structure as being sent
    public class PushExtension : 
        IDataSinkConnection, 
        IPushExtension,
        ISetProgressListener,
        IConverterController,
        ISessionID
    {
        /// <summary>
        /// Target of every copy and store. Init sets it and CloseSinkConnection sets it to null, so
        /// the instance cannot push again after closing.
        /// </summary>
        private IDataRepositoryConnection connection;

        /// <summary>
        /// True only when the connection implements both IDataStoreAnnotateConstruction and
        /// IDataAnnotateConstruction. Annotation and the UID resolver both depend on it.
        /// </summary>
        private bool hasAnnotateConstructionInterface;

        /// <summary>
        /// True when the connection implements IDataStore. Init fails if neither this flag nor the
        /// annotate flag is set, so at least one store path always exists.
        /// </summary>
        private bool hasStraightStoreInterface;

        // An optional bulk cluster manager and change context manager, initialized in setupClusterManager
        private BulkDataFactoryFromCluster clusterManager;

        /// <summary>
        /// Type name checked against each stored object in StoreAtTarget to detect a new
        /// cluster-level object. It is also passed to the cluster manager.
        /// </summary>
        private string clusterLevelType;

        /// <summary>
        /// Copied from the cluster manager's NeedContextHierarchy. When true, pushHistoryParents is
        /// kept in step with pushHistory and bulk allocation receives the ancestor context.
        /// </summary>
        private bool clusterManagerNeedsContext;

        // Rather then bulkdata, store previous ROID on series level
        private string previousClusterRoid;

        // PushStack contains the objects that have been created in previous invocations of pushObject optionally concatenated with 'resolved' ROID objects
        // For free transfer (from Cluster or not), a zero slot is a don't care
        private ArrayList pushHistory = new ArrayList();

        // Not used in free transfers; indicates the parent of each child
        private int[] pushHistoryParents;

        // The variables used during the current invocation of pushObject, to gain access using CurrentContext
        private IDataObject currentObject;

        /// <summary>
        /// Parent sequence number of the object being stored now. CurrentContext starts its
        /// ancestor walk at this value minus one.
        /// </summary>
        private int currentParentSequenceNumber;

        /// <summary>
        /// Built in Init only when annotation is supported and UID resolving is not suppressed.
        /// When present, every store goes through it rather than straight to the connection.
        /// </summary>
        private UIDToROIDResolver resolver;

        // Table to keep leaf-ness information for pushed objects, to preserve ROID mapping in pushHistory 
        private Dictionary<string, bool> isLeafTable = new Dictionary<string, bool>(19);

        // Variables to alleviate the pain of PIIM 'Series'
        private string lastSeriesUID;

        /// <summary>
        /// Value of seriesTypeTag on the last series that was really copied. It is compared
        /// together with lastSeriesUID.
        /// </summary>
        private string lastSeriesType;

        /// <summary>
        /// Copy made for the last distinct series. It is reused as the data when the same series is
        /// pushed again.
        /// </summary>
        private IDataObject lastSeriesCopiedObject;

        /// <summary>
        /// Persistent result of the last series push. A repeated series hands this object back
        /// instead of storing again.
        /// </summary>
        private IPersistentDataObject lastSeriesStoredObject;

        // Variables to support annotateUnderConstruction accross push transfer; Underconstruction should only be set when ROID resolution takes place at the source
        private ArrayList annotateHistory = new ArrayList();

        /// <summary>
        /// Read from the PushExtension wall. When true, no object is stored with
        /// annotate-under-construction, whatever the connection supports.
        /// </summary>
        private bool suppressAnnotateUnderConstruction;

        /// <summary>
        /// Read from the PushExtension wall. When true, Init never creates the UIDToROIDResolver.
        /// </summary>
        private bool suppressUID2ROIDResolving;

        // Support for (optional) Conversion control
        private bool conversionRequiredField;

        // Support for dictionary/template based filtering
        private IDataDictionary targetDictionary;

        /// <summary>
        /// The filtering switch that takes effect. Init and Filtering compute it from the request
        /// and the Always and Never overrides, and Never always wins.
        /// </summary>
        private bool filterViaDictionary;

        /// <summary>
        /// Type definition for the last top-level type copied under filtering. It is reused while
        /// successive top-level objects have the same type, compared case-insensitively.
        /// </summary>
        private IDataObjectTypeDefinition cachedDictionaryEntry;

        /// <summary>
        /// Type name that cachedDictionaryEntry belongs to. Null means nothing is cached and the
        /// next top-level copy queries the dictionary.
        /// </summary>
        private string cachedDictionaryEntryType;

        /// <summary>
        /// Nested type definition found under the enclosing sequence attribute for the last nested
        /// type. AddAttributeCopy saves it and restores it around each nested copy.
        /// </summary>
        private IDataObjectTypeDefinition cachedNestedDictionaryEntry;

        /// <summary>
        /// Name paired with cachedNestedDictionaryEntry. It is null when the last lookup failed or
        /// found nothing.
        /// </summary>
        private string cachedNestedDictionaryEntryType;

        /// <summary>
        /// Wall override that switches filtering on even when Filtering is called with false,
        /// unless filterViaDictionaryNever is also set.
        /// </summary>
        private bool filterViaDictionaryAlways;

        /// <summary>
        /// Wall override that keeps filtering off whatever Filtering or filterViaDictionaryAlways
        /// ask for.
        /// </summary>
        private bool filterViaDictionaryNever;

        /// <summary>
        /// When false, Init skips setupClusterManager. Bulk data pushed without an explicit cluster
        /// is then referenced directly instead of copied.
        /// </summary>
        private bool useClusterWhenAvailable = true;

        /// <summary>
        /// Set when the repository config is kind of DBRepository. It gates reading the bulk
        /// negotiation setting and the duplicate patient check.
        /// </summary>
        private bool isDBRepository;

        /// <summary>
        /// When true, GetBulkSize may return the larger native size and BulkDataCopyTo is asked to
        /// negotiate the format.
        /// </summary>
        private bool useBulkFormatNegotiate;

        /// <summary>
        /// Backing field of SessionID. No other member of this class reads it.
        /// </summary>
        protected string sessionStoreID;

        // Variables to support duplicate patient checking
        private bool queryDBForSamePatient = true;
        
        /// <summary>
        /// Created on the first patient that matches an existing one. It is handed to
        /// CompareAndRepairPatientObject on every later patient push, keyed with ordinal string
        /// comparison.
        /// </summary>
        private Dictionary<string, IDataObject> patientKeysVsPatient;

        // Const for histories
        private const string imageStored = "IMAGE_STORED";

        // Tags used for configuration and filtering
        private const uint bulkDataClusterConnectionParametersTag = 0x30011078;

        /// <summary>
        /// Read as a string from the bulk cluster config object. The value "true" in any case turns
        /// on useBulkFormatNegotiate.
        /// </summary>
        private const uint useBulkFormatNegotiateTag = 0x30011488;

        /// <summary>
        /// Repository config string. "TRUE" in any case makes the resolver treat tags as instance
        /// UIDs.
        /// </summary>
        private const uint resolveTagAsInstanceUidTag = 0x30011016;

        /// <summary>
        /// Read from each pushed series together with its instance UID to decide whether the series
        /// repeats the previous one.
        /// </summary>
        private const uint seriesTypeTag = 0x2001106E;

        /// <summary>
        /// An attribute with this tag is skipped in every copy, whether or not dictionary filtering
        /// is on.
        /// </summary>
        private const uint excludedFromPushTag = 0x200110C1;

        /// <summary>
        /// Error code put on the FailException raised when deannotation meets an
        /// InProtectedException.
        /// </summary>
        private const int cantDowngradeInProtectedRoidErrorCode = 4100;

        /// <summary>
        /// Sets up the extension for one connection. It reads the settings, checks the required
        /// interfaces through failure, which throws, and then builds the optional cluster manager
        /// and resolver. A failed check stops Init partway, leaving later fields at their defaults.
        /// </summary>
        public virtual void Init(IDataRepositoryConnection connectionToUse, IDataObject repositoryConfig,
            bool useConnectionBulkDataClusterWhenAvailable, string clusterLevelTypeToUse)
        {
            this.connection = connectionToUse;
            this.useClusterWhenAvailable = useConnectionBulkDataClusterWhenAvailable;
            this.clusterLevelType = clusterLevelTypeToUse;

            // With a null config, isDBRepository and useBulkFormatNegotiate stay false and the
            // resolver is built without tag-as-instance-UID.
            if (null != repositoryConfig)
            {
                this.isDBRepository = repositoryConfig.IsKindOfType("DBRepository");

                if (this.isDBRepository)
                {
                    IDataObject bulkConfig = DAIUtil.GetDataObjectValue(
                        repositoryConfig, bulkDataClusterConnectionParametersTag);

                    if (null != bulkConfig)
                    {
                        string select = DAIUtil.GetStringValue(bulkConfig, useBulkFormatNegotiateTag);

                        // An absent value returns null, and null compares as unequal to "true", so
                        // negotiation stays off.
                        if (string.Compare(select, "true", true, CultureInfo.InvariantCulture) == 0)
                        {
                            this.useBulkFormatNegotiate = true;
                        }
                    }
                }
            }
            
            // Each setting defaults to false except queryDBForSamePatient, which defaults to true.
            Wall wall = Wall.RootGetWall("PushExtension");

            this.suppressAnnotateUnderConstruction = Wall.GetBoolean(wall, "suppressAnnotateUnderConstruction", false);
            this.suppressUID2ROIDResolving = Wall.GetBoolean(wall, "suppressUID2ROIDResolving", false);
            this.filterViaDictionaryAlways = Wall.GetBoolean(wall, "filterViaDictionaryAlways", false);
            this.filterViaDictionaryNever = Wall.GetBoolean(wall, "filterViaDictionaryNever", false);
            this.queryDBForSamePatient = Wall.GetBoolean(wall, "queryDBForSamePatient", true);

            // At Init only the Always override can turn filtering on. A later Filtering call can
            // turn it on per request.
            this.filterViaDictionary = this.filterViaDictionaryAlways && !this.filterViaDictionaryNever;

            // The connection's own dictionary becomes the filter source. Filtering may replace it
            // later.
            if (this.filterViaDictionary && this.connection is IGetDataDictionary)
            {
                this.targetDictionary = ((IGetDataDictionary)this.connection).Dictionary;
            }
            if (this.filterViaDictionary && this.targetDictionary == null)
            {
                this.failure("Fitering is requested but no dictionary available");
            }
            
            // Every target object is created through this factory in CopyViaFactory, so the check
            // is mandatory.
            if (!(this.connection is IDataObjectFactory))
            {
                this.failure("Missing IDataObjectFactory");
            }

            if (this.connection is IDataStoreAnnotateConstruction && this.connection is IDataAnnotateConstruction)
            {
                this.hasAnnotateConstructionInterface = true;
                if (LogEvent.extension.isOn)
                {
                    StringBuilder sb = new StringBuilder();

                    sb.Append("Supplied connection supports ")
                        .Append("IDataStoreAnnotateConstruction and ")
                        .Append("IDataAnnotateConstruction");

                    Log.LogInfo(LogEvent.extension, sb.ToString());
                }
            }

            if (this.connection is IDataStore)
            {
                this.hasStraightStoreInterface = true;
                if (LogEvent.extension.isOn)
                {
                    const string msg = "Supplied connection supports IDataStore";

                    Log.LogInfo(LogEvent.extension, msg);
                }
            }

            // Neither store path is available, so failure throws and Init ends here.
            if (!this.hasStraightStoreInterface && !this.hasAnnotateConstructionInterface)
            {
                StringBuilder sb = new StringBuilder();

                sb.Append("Supplied connection does not support: ")
                    .Append("IDataStore or ")
                    .Append("IDataStoreAnnotateConstruction and: ")
                    .Append("IDataAnnotateConstruction");

                this.failure(sb.ToString());
            }
            else if (LogEvent.extension.isOn)
            {
                StringBuilder sb = new StringBuilder();

                sb.Append("Annotate Under Construction ");

                if (this.hasAnnotateConstructionInterface)
                {
                    sb.Append(this.suppressAnnotateUnderConstruction ? "Supressed" : "Enabled");
                }
                else
                {
                    sb.Append(" Not supported");
                }

                sb.Append("\tUID to ROID Resolving ");

                // Resolving is reported against the annotate flag because the resolver is only
                // created when that interface is present.
                if (this.hasAnnotateConstructionInterface)
                {
                    sb.Append(this.suppressUID2ROIDResolving ? "Supressed" : "Enabled");
                }
                else
                {
                    sb.Append(" Not supported");
                }

                Log.LogInfo(LogEvent.extension, sb.ToString());
            }

            // A throwaway Patient is created only to probe the object interfaces CopyViaFactory
            // casts to.
            IDataObject tmp = null;

            try
            {
                // Any exception is swallowed. A connection that cannot create a Patient skips the
                // check and only logs.
                tmp = ((IDataObjectFactory)this.connection).CreateDataObject("Patient");
            }
            catch (Exception)
            {
            }

            if (tmp != null)
            {
                // CopyViaFactory casts every created object to both of these interfaces, so their
                // absence is fatal here rather than during a push.
                if (!(tmp is IDataObjectWriteAccess))
                {
                    this.failure("Missing IDataObjectWriteAccess");
                }

                if (!(tmp is IDataObjectAttributeModify))
                {
                    this.failure("Missing IDataObjectAttributeModify");
                }
            }
            else
            {
                if(LogEvent.repositoryConnection.isOn)
                {
                    Log.LogInfo(LogEvent.repositoryConnection, "PushExtension: " +
                                                               "Couldn't check for required DataObject interfaces");
                }
            }

            // Without this step clusterManager stays null. AddAttributeCopy then references source
            // bulk data directly unless a cluster is passed in.
            if (this.useClusterWhenAvailable)
            {
                this.setupClusterManager();
            }

            if (LogEvent.repositoryConnection.isOn)
            {
                Log.LogInfo(
                    LogEvent.repositoryConnection,
                    "PushExtension installed" +
                    (this.clusterManager != null
                        ? " (including cluster management for level '" + this.clusterLevelType + "')"
                        : " (without cluster management)") +
                    ", default filtering is " + (this.filterViaDictionary ? "on" : "off"));
            }

            if (this.hasAnnotateConstructionInterface && !this.suppressUID2ROIDResolving)
            {
                bool resolveTagsAsInstanceUID = false;

                if (repositoryConfig != null)
                {
                    string strResolveTags = ConfigUtil.GetConfigStringValue(
                        repositoryConfig, resolveTagAsInstanceUidTag, false);

                    // Compared case-insensitively in the current culture, so "true" and "True"
                    // also enable it.
                    resolveTagsAsInstanceUID = strResolveTags != null && string.Compare(strResolveTags, "TRUE", true) == 0;
                }

                // The resolver wraps the same connection and later receives stores in place of the
                // connection.
                this.resolver = new UIDToROIDResolver(this.connection, resolveTagsAsInstanceUID);
            }

            // The leaf table is never cleleared so there are necessary initializations
            this.isLeafTable["SeriesBlobSet"] = true;
            // Seeded types hit the cache first, so IsLeaf never runs its kind checks for them. The
            // table is never cleared, so they stay leaves for the instance's whole life.
            this.isLeafTable["Spectrum"] = true;
        }

        /// <summary>
        /// Returns null once CloseSinkConnection has run.
        /// </summary>
        public virtual IDataRepositoryConnection RepositoryConnection
        {
            get
            {
                return this.connection;
            }
        }

        /// <summary>
        /// Sets filtering for the next pushes. Example: false requested with Always on and Never
        /// off gives filtering on. An explicitly passed dictionary wins, and the connection's
        /// dictionary is used only when none is passed. If filtering ends up on without a
        /// dictionary, failure throws.
        /// </summary>
        public virtual void Filtering(bool filteringViaDictionary, IDataDictionary filterDictionary)
        {
            this.filterViaDictionary = (filteringViaDictionary || this.filterViaDictionaryAlways)
                                       && !this.filterViaDictionaryNever;
            this.targetDictionary = filterDictionary;

            if (this.filterViaDictionary && this.targetDictionary == null && this.connection is IGetDataDictionary)
            {
                this.targetDictionary = ((IGetDataDictionary)this.connection).Dictionary;
            }
            if (this.filterViaDictionary && this.targetDictionary == null)
            {
                this.failure("Fitering is requested but no dictionary available");
            }

            if (LogEvent.filterTrack.isOn)
            {
                Log.LogInfo(LogEvent.filterTrack, "Push filtering via dictionary is switched " +
                                                  (this.filterViaDictionary ? "on" : "off"));
            }
        }

        /// <summary>
        /// Forwarded only to the resolver. Without a resolver the listener is ignored.
        /// </summary>
        public virtual IProgressListener ProgressListener
        {
            set
            {
                if (this.resolver != null)
                {
                    ((ISetProgressListener)this.resolver).ProgressListener = value;
                }
            }
        }

        /// <summary>
        /// Builds the cluster manager from whichever bulk cluster factories the connection
        /// implements. If it implements neither, clusterManager stays null and bulk data is
        /// referenced directly.
        /// </summary>
        private void setupClusterManager()
        {
            IContextualBulkClusterFactory contextualBulkFactory = null;

            if (this.connection is IContextualBulkClusterFactory)
            {
                contextualBulkFactory = (IContextualBulkClusterFactory)this.connection;
            }

            IBulkClusterFactory bulkFactory = null;

            if (this.connection is IBulkClusterFactory)
            {
                bulkFactory = (IBulkClusterFactory)this.connection;
            }

            if (null != contextualBulkFactory || null != bulkFactory)
            {
                this.clusterManager = new BulkDataFactoryFromCluster(
                    contextualBulkFactory, bulkFactory, this.clusterLevelType);

                // Asked once here. Every later StoreAtTarget call depends on this answer to decide
                // whether to track parents.
                this.clusterManagerNeedsContext = this.clusterManager.NeedContextHierarchy();

                if (this.clusterManagerNeedsContext)
                {
                    // 100 slots to start with. StoreAtTarget doubles the array when pushHistory
                    // outgrows it.
                    this.pushHistoryParents = new int[100];
                }
            }
        }

        /// <summary>
        /// Logs and always throws FailException, so no statement after a failure call is reached.
        /// </summary>
        private void failure(string why)
        {
            Log.LogNonRecoverableError(LogEvent.repositoryConnection, "PushExtension problem: " + why);

            throw new FailException("PushExtension problem: " + why);
        }

        // Header
        public virtual void PushObject(IDataObject dataObject, int parentSequenceNumber, int transferControl)
        {
            // A single object needs no splitting of its transfer control, so it goes straight to
            // StoreAtTarget without a cluster.
            this.StoreAtTarget(dataObject, parentSequenceNumber, transferControl, null);
        }

        // Extension
        public virtual void PushObjectWithBulk(IDataObject dataObject, 
                                               int parentSequenceNumber, 
                                               int transferControl, 
                                               IBulkDataCluster bulkDataCluster)
        {
            // The caller's cluster is passed on, so AddAttributeCopy allocates bulk copies from it
            // instead of from the cluster manager.
            this.StoreAtTarget(dataObject, parentSequenceNumber, transferControl, bulkDataCluster);
        }

        // Header
        public virtual void PushObjects(IList dataObjects, int parentSequenceNumber, int transferControl)
        {
            // Goes through the list form with no cluster.
            this.PushObjectsWithBulk(dataObjects, parentSequenceNumber, transferControl, null);
        }

        /// <summary>
        /// Spreads one transfer control over a list, all under the same parent. Example with 3
        /// objects: START_STOP gives START, CONTINUE, STOP; START gives START, CONTINUE, CONTINUE;
        /// STOP gives CONTINUE, CONTINUE, STOP. A single object keeps the control unchanged, and an
        /// empty list stores nothing.
        /// </summary>
        public virtual void PushObjectsWithBulk(IList dataObjects,
                                                int parentSequenceNumber,
                                                int transferControl,
                                                IBulkDataCluster bulkDataCluster)
        {
            int listSize = dataObjects.Count;
            int linkType;

            for (int i = 0; i < listSize; i++)
            {
                IDataObject dataObject = (IDataObject) dataObjects[i];

                linkType = transferControl;
                // First of several: the START part stays here and any STOP part moves to the last
                // object.
                if (i == 0 && i < listSize - 1)
                {
                    if (transferControl == TransferControlConstants.START_STOP)
                    {
                        linkType = TransferControlConstants.START;
                    }
                    else if (transferControl == TransferControlConstants.STOP)
                    {
                        linkType = TransferControlConstants.CONTINUE;
                    }
                }
                else if (i > 0 && i == listSize - 1)
                {
                    if (transferControl == TransferControlConstants.START)
                    {
                        linkType = TransferControlConstants.CONTINUE;
                    }
                    else if (transferControl == TransferControlConstants.START_STOP)
                    {
                        linkType = TransferControlConstants.STOP;
                    }
                }
                else if (i > 0 && i < listSize - 1)
                {
                    linkType = TransferControlConstants.CONTINUE;
                }

                this.StoreAtTarget(dataObject, parentSequenceNumber, linkType, bulkDataCluster);

            }
        }

        /// <summary>
        /// Ends the session. A Truncate failure is logged and rethrown as FailException, but the
        /// finally block still runs. That block drops the cluster manager and push history,
        /// resolves pending UIDs, deannotates every remembered ROID and closes the connection, in
        /// that order.
        /// </summary>
        public virtual void CloseSinkConnection()
        {
            try
            {
                if(this.clusterManager != null) { this.clusterManager.Truncate(); }
            }
            catch (Exception e)
            {
                Log.LogUserRecoverableError(LogEvent.repositoryConnection, "PushExtension problem: ", e);
                throw new FailException("PushExtension problem: " + e.GetType().FullName, e);
            }
            finally
            {
                this.clusterManager = null;

                this.ResetPushHistory();
                
                if (this.resolver != null)
                {
                    // UIDs are resolved before the deannotation below runs on the annotate
                    // history.
                    this.resolver.ResolveUIDsToROIDs();
                    this.resolver.Reset();
                    this.resolver = null;
                }

                this.ResetAnnotateHistory(this.annotateHistory);
                // Starts a new list instead of clearing the old one. ResetAnnotateHistory has
                // already processed the old list.
                this.annotateHistory = new ArrayList(10);
                
                // Free up image UID to ROID table, parse header, etc.
                this.connection.CloseRepositoryConnection();
                
                // Nulling the connection makes any later push or ConversionRequired call on this
                // instance fail.
                this.connection = null;
            }
        }

        /// <summary>
        /// A new list replaces the old one, so sequence numbers restart at 1 for the next path.
        /// pushHistoryParents is not shrunk and is overwritten as new entries arrive.
        /// </summary>
        private void ResetPushHistory()
        {
            this.pushHistory = new ArrayList();
        }

        /// <summary>
        /// Deannotates each ROID in list order. NotPresentException and FailException are logged
        /// and the loop moves on. An InProtectedException stops the loop with a FailException
        /// carrying the protected-ROID code, leaving the remaining ROIDs annotated. An empty list
        /// returns before the connection is cast.
        /// </summary>
        private void ResetAnnotateHistory(ArrayList annotateHistoryList)
        {
            if (annotateHistoryList.Count <= 0) { return; }
            
            if (LogEvent.repositoryConnection.isOn)
            {
                const string msg = "Starting with resetting annotate under construction history";

                Log.LogInfo(LogEvent.repositoryConnection, msg);
            }

            IDataAnnotateConstruction repository = (IDataAnnotateConstruction)this.connection;

            for ( int lp = annotateHistoryList.Count, i = 0; i < lp; i++ )
            {
                string roid = (string)annotateHistoryList[i];

                try
                {
                    repository.DeannotateUnderConstruction(roid);
                }
                catch (InProtectedException e)
                {
                    Log.LogStackTrace(LogEvent.extensionDebug, e);

                    throw new FailException("resetAnnotateHistory", e, cantDowngradeInProtectedRoidErrorCode);
                }
                catch (NotPresentException e)
                {
                    Log.LogStackTrace(LogEvent.extensionDebug, e);
                }
                catch (FailException e)
                {
                    Log.LogStackTrace(LogEvent.extensionDebug, e);
                }
            }

            if (LogEvent.repositoryConnection.isOn)
            {
                const string msg = "Finished resetting annotate under construction history";

                Log.LogInfo(LogEvent.repositoryConnection, msg);
            }
        }

        /// <summary>
        /// Non-leaf objects always need annotation. Presentation states, SR and KOS documents also
        /// need it even though IsLeaf counts them as leaves.
        /// </summary>
        private bool RequiresAnnotation(IDataObject dataObject)
        {
            return !this.IsLeaf(dataObject) || 
                   dataObject.IsKindOfType("PresentationState") ||
                   dataObject.IsKindOfType("SRDocument") ||
                   dataObject.IsKindOfType("KOSDocument"); 
        }

        /// <summary>
        /// Decides whether an object type can be a parent, and caches the answer per type name. The
        /// checks run in order, so SFImage is a leaf and MFImage is not, even though both may also
        /// be kind of Image. Any type matching none of the checks is cached as non-leaf.
        /// </summary>
        private bool IsLeaf(IDataObject dataObject)
        {
            string type = dataObject.Type;
            bool isLeafResult;

            // Cached answers include the two types seeded in Init.
            if (type != null && this.isLeafTable.TryGetValue(type, out isLeafResult))
            {
                return isLeafResult;
            }

            if (dataObject.IsKindOfType("Frame") || 
                dataObject.IsKindOfType("Voxel") || 
                dataObject.IsKindOfType("VolumeDefinition"))
            {
                this.isLeafTable.Add(type, true);

                if(LogEvent.imageTransferPushDetails.isOn)
                {
                    Log.LogInfo(LogEvent.imageTransferPushDetails, 
                                "'" + type + "' isLeaf = " + this.isLeafTable[type]);
                }

                return true;
            }
            
            if (dataObject.IsKindOfType("SFImage"))
            {
                this.isLeafTable.Add(type, true);

                if (LogEvent.imageTransferPushDetails.isOn)
                {
                    Log.LogInfo(LogEvent.imageTransferPushDetails, 
                                "'" + type + "' isLeaf = " + this.isLeafTable[type]);
                }

                return true;
            }

            if (dataObject.IsKindOfType("MFImage") ||
                dataObject.IsKindOfType("EnhancedSpectroscopy") ||
                dataObject.IsKindOfType("SpectroscopyFrame"))
            {
                this.isLeafTable.Add(type, false);

                if (LogEvent.imageTransferPushDetails.isOn)
                {
                    Log.LogInfo(LogEvent.imageTransferPushDetails, 
                                "'" + type + "' isLeaf = " + this.isLeafTable[type]);
                }

                return false;
            }

            // Only reached by an Image that is neither SF nor MF nor a multi-frame variant. Such
            // an image is treated as a leaf.
            if (dataObject.IsKindOfType("Image"))
            {
                this.isLeafTable.Add(type, true);

                if (LogEvent.imageTransferPushDetails.isOn)
                {
                    Log.LogWarning(
                        LogEvent.imageTransferPushDetails,
                        "Found Image "+ type + " which is neither singleframe nor multiframe, falling back to singleframe");

                    Log.LogInfo(LogEvent.imageTransferPushDetails, 
                                "'" + type + "' isLeaf = " + this.isLeafTable[type]);
                }

                return true;
            }

            if (dataObject.IsKindOfType("PresentationState"))
            {
                this.isLeafTable.Add(type, true);

                if (LogEvent.imageTransferPushDetails.isOn)
                {
                    Log.LogInfo(LogEvent.imageTransferPushDetails, 
                                "'" + type + "' isLeaf = " + this.isLeafTable[type]);
                }

                return true;
            }

            if (dataObject.IsKindOfType("SRDocument") || dataObject.IsKindOfType("KOSDocument"))
            {
                this.isLeafTable.Add(type, true);

                if (LogEvent.imageTransferPushDetails.isOn)
                {
                    Log.LogInfo(LogEvent.imageTransferPushDetails, 
                                "'" + type + "' isLeaf = " + this.isLeafTable[type]);
                }

                return true;
            }
            
            // More typically objecttypes tagged isLeaf otherwise e.g.: EnhancedXA, SRdocument
            // Actually NOT all dataobjects which are NOT kindofimage are leafs. SourceImageSequence is such a case
            this.isLeafTable.Add(type, false);

            if (LogEvent.imageTransferPushDetails.isOn)
            {
                Log.LogInfo(LogEvent.imageTransferPushDetails, "'" + type + "' isLeaf = " + this.isLeafTable[type]);
            }

            return false;
        }

        /// <summary>
        /// Builds the ancestor chain for bulk allocation: the current object, then its parent,
        /// grandparent and so on up to the root (-1). Example: current parent seq 3,
        /// pushHistoryParents[2]=1 and [1]=-1 give [current, pushHistory[2], pushHistory[1]]. It
        /// relies on pushHistoryParents, so it is only called when clusterManagerNeedsContext is
        /// true.
        /// </summary>
        private ArrayList CurrentContext() // PushStack contains the objects that have been created in previous invocations of pushObject optionally concatenated with 'resolved' ROID objects
        {
            ArrayList context = new ArrayList(7);

            context.Add(this.currentObject);

            int index = this.currentParentSequenceNumber - 1;

            while (index >= 0)
            {
                // For leaves this entry is the imageStored string, not the object.
                context.Add(this.pushHistory[index]);

                index = this.pushHistoryParents[index];
            }

            return context;
        }

        /// <summary>
        /// Writes one attribute onto the target, choosing the setter by the dorlelio
        /// representation. Scalars become one-element arrays. Lists are read with
        /// GetElementsRange(0, len - 1), and a length of zero keeps the empty array. Nested objects
        /// are copied recursively through CopyViaFactory. Bulk data is copied into target-owned
        /// storage where possible.
        /// </summary>
        private void AddAttributeCopy(
            IDataObjectWriteAccess target, 
            uint tag,
            int dorlelioRepresentation, 
            int dicomRepresentation,
            IDataAttributeValue attrValue,
            IBulkDataCluster bulkCluster)
        {
            // NrOfElements gives the array size and the last index read for every list case.
            int len = attrValue.NrOfElements;

            switch (dorlelioRepresentation)
            {
                case DAIValueRepresentation.OB:
                case DAIValueRepresentation.OW:
                    IByteArray byteValue = (IByteArray) attrValue;

                    byte[] byteArr = new byte[len];

                    if (len > 0)
                    {
                        byteArr = byteValue.GetElementsRange(0, len - 1);
                    }

                    target.SetByte(tag, dorlelioRepresentation, dicomRepresentation, byteArr);
                    break;

                case DAIValueRepresentation.SS:
                    IInt16 int16Value = (IInt16) attrValue;

                    short[] int16Arr = new short[] { int16Value.Value };

                    target.SetInt16(tag, dorlelioRepresentation, dicomRepresentation, int16Arr);
                    break;

                case DAIValueRepresentation.SSList:
                    IInt16Array int16RangeValue = (IInt16Array) attrValue;

                    short[] int16RangeArr = new short[len];

                    if (len > 0)
                    {
                        int16RangeArr = int16RangeValue.GetElementsRange(0, len - 1);
                    }

                    target.SetInt16(tag, dorlelioRepresentation, dicomRepresentation, int16RangeArr);
                    break;

                case DAIValueRepresentation.US:
                    IUInt16 uint16Value = (IUInt16) attrValue;

                    ushort[] uint16Arr = new ushort[] { uint16Value.Value };

                    target.SetUInt16(tag, dorlelioRepresentation, dicomRepresentation, uint16Arr);
                    break;

                case DAIValueRepresentation.USList:
                    IUInt16Array uint16RangeValue = (IUInt16Array) attrValue;

                    ushort[] uint16RangeArr = new ushort[len];

                    if (len > 0)
                    {
                        uint16RangeArr = uint16RangeValue.GetElementsRange(0, len - 1);
                    }

                    target.SetUInt16(tag, dorlelioRepresentation, dicomRepresentation, uint16RangeArr);
                    break;

                case DAIValueRepresentation.SL:
                    IInt32 int32Value = (IInt32) attrValue;

                    int[] int32Arr = new int[] { int32Value.Value };

                    target.SetInt32(tag, dorlelioRepresentation, dicomRepresentation, int32Arr);
                    break;

                case DAIValueRepresentation.SLList:
                    IInt32Array int32RangeValue = (IInt32Array) attrValue;

                    int[] int32RangeArr = new int[len];

                    if (len > 0)
                    {
                        int32RangeArr = int32RangeValue.GetElementsRange(0, len - 1);
                    }

                    target.SetInt32(tag, dorlelioRepresentation, dicomRepresentation, int32RangeArr);
                    break;

            
                case DAIValueRepresentation.UL:
                    IUInt32 uint32Value = (IUInt32) attrValue;

                    uint[] uint32Arr = new uint[] { uint32Value.Value };

                    target.SetUInt32(tag, dorlelioRepresentation, dicomRepresentation, uint32Arr);
                    break;

                case DAIValueRepresentation.ULList:
                    IUInt32Array uint32RangeValue = (IUInt32Array) attrValue;

                    uint[] uint32RangeArr = new uint[len];

                    if (len > 0)
                    {
                        uint32RangeArr = uint32RangeValue.GetElementsRange(0, len - 1);
                    }

                    target.SetUInt32(tag, dorlelioRepresentation, dicomRepresentation, uint32RangeArr);
                    break;

                case DAIValueRepresentation.SLL:
                    IInt64 int64Value = (IInt64) attrValue;

                    long[] int64Arr = new long[] { int64Value.Value };

                    target.SetInt64(tag, dorlelioRepresentation, dicomRepresentation, int64Arr);
                    break;

                case DAIValueRepresentation.SLLList:
                    IInt64Array int64RangeValue = (IInt64Array) attrValue;

                    long[] int64RangeArr = new long[len];

                    if (len > 0)
                    {
                        int64RangeArr = int64RangeValue.GetElementsRange(0, len - 1);
                    }

                    target.SetInt64(tag, dorlelioRepresentation, dicomRepresentation, int64RangeArr);
                    break;

                case DAIValueRepresentation.FL:
                    ISingle floatValue = (ISingle) attrValue;

                    float[] floatArr = new float[] { floatValue.Value };

                    target.SetSingle(tag, dorlelioRepresentation, dicomRepresentation, floatArr);
                    break;

                case DAIValueRepresentation.FLList:
                    ISingleArray floatRangeValue = (ISingleArray) attrValue;

                    float[] floatRangeArr = new float[len];

                    if (len > 0)
                    {
                        floatRangeArr = floatRangeValue.GetElementsRange(0, len - 1);
                    }

                    target.SetSingle(tag, dorlelioRepresentation, dicomRepresentation, floatRangeArr);
                    break;

                case DAIValueRepresentation.FD:
                    IDouble doubleValue = (IDouble) attrValue;

                    double[] doubleArr = new double[] { doubleValue.Value };

                    target.SetDouble(tag, dorlelioRepresentation, dicomRepresentation, doubleArr);
                    break;

                case DAIValueRepresentation.FDList:
                    IDoubleArray doubleRangeValue = (IDoubleArray) attrValue;

                    double[] doubleRangeArr = new double[len];

                    if (len > 0)
                    {
                        doubleRangeArr = doubleRangeValue.GetElementsRange(0, len - 1);
                    }

                    target.SetDouble(tag, dorlelioRepresentation, dicomRepresentation, doubleRangeArr);
                    break;

                case DAIValueRepresentation.STRING:
                    IString stringValue = (IString) attrValue;

                    string[] strArr = new string[] { stringValue.Value };

                    target.SetString(tag, dorlelioRepresentation, dicomRepresentation, strArr);
                    break;

                case DAIValueRepresentation.StringList:
                    IStringArray strRangeValue = (IStringArray) attrValue;

                    string[] strRangeArr = new string[ len ];

                    if (len > 0)
                    {
                        strRangeArr = strRangeValue.GetElementsRange(0, len - 1);
                    }

                    target.SetString(tag, dorlelioRepresentation, dicomRepresentation, strRangeArr);
                    break;

                case DAIValueRepresentation.ObjectType:
                        // CopyViaFactory on the nested object overwrites the nested dictionary
                        // cache. Saving it here and restoring it afterwards keeps the entry the
                        // caller had cached.
                        IDataObjectTypeDefinition cachedDictNestedEntry = cachedNestedDictionaryEntry;
                        string cachedDictNestedEntryType = cachedNestedDictionaryEntryType;
                        // The type is deduced before copying because CopyViaFactory creates the
                        // target object from incoming.Type.
                        this.DeduceType(tag, (IDataObject) attrValue);
                        IDataObject objectValue = this.CopyViaFactory((IDataObject) attrValue, bulkCluster,
                                                                      false, tag);
                        IDataObject[] objectArr = new IDataObject[] { objectValue };

                        target.SetDataObject(tag, dorlelioRepresentation, dicomRepresentation, objectArr);
                        cachedNestedDictionaryEntry = cachedDictNestedEntry;
                        cachedNestedDictionaryEntryType = cachedDictNestedEntryType;
                    break;

                case DAIValueRepresentation.ObjectTypeList:
                    IDataObjectTypeDefinition cachedNestedEntry = cachedNestedDictionaryEntry;
                        string cachedNestedEntryType = cachedNestedDictionaryEntryType;
                        IDataObjectArray objectRangeValue = (IDataObjectArray) attrValue;

                        // With zero elements this empty array is set as the value, giving an empty
                        // sequence.
                        IDataObject[] objectRangeArr = new IDataObject[ len ];

                        if (len > 0)
                        {
                            objectRangeArr = objectRangeValue.GetElementsRange(0, len - 1);                    
                        }

                        // Each element is deduced and copied using this attribute's tag as the
                        // enclosing tag for nested filtering. A null element stays null.
                        for (int i = 0; i < len; i++)
                        {
                            this.DeduceType(tag, objectRangeArr[i]);
                            objectRangeArr[i] = this.CopyViaFactory(objectRangeArr[i], bulkCluster, false, tag);
                        }

                        target.SetDataObject(tag, dorlelioRepresentation, dicomRepresentation, objectRangeArr);
                        cachedNestedDictionaryEntry = cachedNestedEntry;
                        cachedNestedDictionaryEntryType = cachedNestedEntryType;
                    break;

                case DAIValueRepresentation.RoidReference:
                    IDataROID roidValue = (IDataROID) attrValue;

                    string[] roidArr = new string[] { roidValue.Value };

                    target.SetDataROID(tag, dorlelioRepresentation, dicomRepresentation, roidArr);
                    break;

                case DAIValueRepresentation.RoidReferenceList:
                    IDataROIDArray roidRangeValue = (IDataROIDArray) attrValue;

                    string[] roidRangeArr = new string[len];

                    if (len > 0)
                    {
                        roidRangeArr = roidRangeValue.GetElementsRange(0, len - 1);
                    }

                    target.SetDataROID(tag, dorlelioRepresentation, dicomRepresentation, roidRangeArr);
                    break;

                case DAIValueRepresentation.BulkData:
                    IBulkData bulkDataSource;

                    // With an explicit cluster, bulk storage is allocated from it. A
                    // NotEnoughResourcesException extends the cluster by the needed size and
                    // retries once; a second failure propagates out of the copy.
                    if (bulkCluster != null)
                    {
                        // Target uses given cluster (and the original does not belong to the very same cluster)
                        long bytesToTransfer = GetBulkSize((IBulkData) attrValue);
                        IBulkData newBulkData;
                        
                        try
                        {
                            newBulkData = bulkCluster.CreateBulkData(bytesToTransfer);
                        }
                        catch (NotEnoughResourcesException)
                        {
                            bulkCluster.Extend(bytesToTransfer);
                            newBulkData = bulkCluster.CreateBulkData(bytesToTransfer);;
                        }

                        // A null allocation falls back to referencing the source bulk data, with a
                        // warning.
                        if (newBulkData != null)
                        {
                            bulkDataSource = BulkDataUtil.BulkDataCopyTo((IBulkData) attrValue,
                                                                           newBulkData, useBulkFormatNegotiate);
                        }
                        else
                        {
                            bulkDataSource = (IBulkData) attrValue;
                            
                            Log.LogWarning(LogEvent.imageTransfer, 
                                "Could not allocate target-owned BulkData from Cluster; using original BulkData directly.");
                        }
                    }
                    else if (null == this.clusterManager)
                    {
                        bulkDataSource = (IBulkData) attrValue;
                    }
                    else
                    {
                        // The cluster manager allocates from the ancestor context when it needs
                        // one, or with a null context otherwise.
                        ArrayList context = null;
                        IDataObjectAttributeModify objectToBeSetIAM;

                        objectToBeSetIAM = (IDataObjectAttributeModify) target;

                        if (this.clusterManagerNeedsContext)
                        {
                            context = this.CurrentContext();
                        }

                        long bytesToTransfer = GetBulkSize((IBulkData) attrValue);

                        // Zero-byte bulk data is set as an attribute with no value. Returning here
                        // skips the SetBulkData below, so nothing is allocated.
                        if (bytesToTransfer == 0)
                        {
                            objectToBeSetIAM.SetAttributeNoValue(tag, dorlelioRepresentation, dicomRepresentation);

                            return;
                        }
                        
                        // A null result falls back to the source bulk data, as in the
                        // explicit-cluster branch.
                        bulkDataSource = this.clusterManager.AllocBulkData(context, tag, bytesToTransfer);

                        if (bulkDataSource != null)
                        {
                            bulkDataSource = BulkDataUtil.BulkDataCopyTo((IBulkData)attrValue,
                                                                         bulkDataSource, useBulkFormatNegotiate);
                        }
                        else
                        {
                            bulkDataSource = (IBulkData)attrValue;

                            Log.LogWarning(LogEvent.imageTransfer, 
                                "Could not allocate target-owned BulkData from Cluster; using original BulkData directly.");
                        }
                    }
                    IBulkData[] bulkDataArr = new IBulkData[] { bulkDataSource };

                    target.SetBulkData(tag, dorlelioRepresentation, dicomRepresentation, bulkDataArr);
                    break;

                default:
                    // failure throws, so an unknown representation stops the whole copy.
                    this.failure("Attribute " + Tag.ToString(tag) + " has unknown dorlelioRepresentation: " + dorlelioRepresentation);
                    break;
            }
        }

        /// <summary>
        /// Lets a nested object that accepts a dictionary work out its type from the enclosing tag.
        /// The target's dictionary is swapped in for the lookup, or the PIIM dictionary when the
        /// connection has none. The object's own dictionary is then put back, so only the deduced
        /// type remains changed.
        /// </summary>
        private void DeduceType(uint tag, IDataObject incoming)
        {
            //only PiimPkgDataObjects can actually do this
            if (incoming != null && incoming is ISetDictionary)
            {
                // The current dictionary is kept so it can be restored after deduction.
                IDataDictionary tempDict = ((IGetDataDictionary)incoming).Dictionary;
                if (this.connection is IGetDataDictionary)
                {
                    ((ISetDictionary)incoming).Dictionary = ((IGetDataDictionary)this.connection).Dictionary;
                }
                else
                {
                    ((ISetDictionary)incoming).Dictionary = DAIDictionaryUtil.PIIMDictionary;
                }
                if (incoming is IPkgDataObject)
                {
                    ((IPkgDataObject)incoming).DeduceTypeFromTag(tag, null);
                }
                ((ISetDictionary)incoming).Dictionary = tempDict;
            }
        }

        /// <summary>
        /// Number of bytes to allocate for a bulk copy. With negotiation on and the native format
        /// readable, the larger of Size and NativeBulkSize is used. Example: Size 1000 with native
        /// 1200 gives 1200, and native 800 gives 1000.
        /// </summary>
        private long GetBulkSize(IBulkData bulkData)
        {
            long bytesToTransfer = bulkData.Size;

            if (this.useBulkFormatNegotiate)
            {
                if (bulkData is INativeBulkData && bulkData is IBulkDataFormatNegotiate)
                {
                    string format = ((INativeBulkData) bulkData).NativeBulkFormat;

                    // A non-zero result is treated as the native format being supported for
                    // reading.
                    if (((IBulkDataFormatNegotiate) bulkData).IsBulkDataFormatSupportedForRead(format) != 0)
                    {
                        long nativeSizeMaybeLarger = ((INativeBulkData) bulkData).NativeBulkSize;

                        if (nativeSizeMaybeLarger > bytesToTransfer)
                        {
                            bytesToTransfer = nativeSizeMaybeLarger;
                        }
                    }
                }
            }
            
            return bytesToTransfer;
        }


        // Optional aspect: Cloning or Freshening data onto target objects; PIIM does not store CopyFrom in client anymore (MAKE SURE TO FULLY CONSUME read iterators !!)
        // Optionally filtering using dictionaries is supported; nest filtering is based on enclosing dictionary attr
        private IDataObject CopyViaFactory(IDataObject incoming, IBulkDataCluster bulkCluster, 
                                           bool toplevel, uint enclosingAttrTag)
        {
            // Null input gives null, so a null nested object is stored as null in the copied
            // array.
            if (incoming == null) { return null; }

            string orgType = incoming.Type;
            // The copy is always a new object of the same type name, created by the target
            // connection.
            IDataObject outgoing = ((IDataObjectFactory)this.connection).CreateDataObject(orgType);
            IDataObjectWriteAccess outgoingWrite = (IDataObjectWriteAccess) outgoing;
            IDataObjectAttributeModify outgoingIAM = (IDataObjectAttributeModify) outgoing;
            IDataObjectTypeDefinition applicableNestedDefinition = null;

            // Top-level objects look up their own type in the target dictionary. The result is
            // cached until a top-level object of a different type arrives.
            if (this.filterViaDictionary)
            {
                if (toplevel && orgType != null)
                {
                    if (this.cachedDictionaryEntryType == null || string.Compare(this.cachedDictionaryEntryType, orgType, true) != 0)
                    {
                        try
                        {
                            this.cachedDictionaryEntry = this.targetDictionary.GetObjectTypeDefinition(orgType);
                            this.cachedDictionaryEntryType = orgType;
                        }
                        catch (Exception e)
                        {
                            this.cachedDictionaryEntry = null;
                            this.cachedDictionaryEntryType = null;

                            string msg = "Exception: " + e.GetType().FullName +
                                         " occurred during copyViaFactory: Target dictionary does not give type " + orgType +
                                         " for filtering purposes";
                            
                            Log.LogNonRecoverableError(LogEvent.filterError, msg, e);
                    
                            // Lookup errors are logged and rethrown, so the push fails rather than
                            // copying unfiltered.
                            throw;
                        }
                    }

                    applicableNestedDefinition = this.cachedDictionaryEntry;
                }
            }

            // Nested objects are looked up through the enclosing attribute's definition. A match
            // needs a nested type definition named like orgType, compared case-insensitively.
            // Without a match the cache stays null and the object is filtered out.
            if (this.filterViaDictionary && !toplevel && orgType != null)
            {
                if (this.cachedNestedDictionaryEntryType == null || string.Compare(this.cachedNestedDictionaryEntryType, orgType, true) != 0)
                {
                    this.cachedNestedDictionaryEntry = null;
                    this.cachedNestedDictionaryEntryType = null;

                    try
                    {
                        IDataAttributeDefinition attrDefinition = this.targetDictionary.get_AttributeDefinition(enclosingAttrTag);
                        IList nestedTypeList = null;
                        int rep = attrDefinition.Representation;

                        // Only sequence-type attributes carry nested type definitions. For any
                        // other representation nestedTypeList stays null and only a warning is
                        // logged.
                        if (rep == DAIValueRepresentation.ObjectType || rep == DAIValueRepresentation.ObjectTypeList)
                        {
                            nestedTypeList = attrDefinition.NestedObjectTypeDefinitions;
                        } 

                        if (nestedTypeList != null)
                        {
                            for (int lp = nestedTypeList.Count, i = 0; i < lp; i++)
                            {
                                IDataObjectTypeDefinition nestedEntry = (IDataObjectTypeDefinition)nestedTypeList[i];

                                if (String.Compare(nestedEntry.Name, orgType, true) == 0)
                                {
                                    this.cachedNestedDictionaryEntry = nestedEntry;
                                    this.cachedNestedDictionaryEntryType = orgType;
                                    break;
                                }
                            }
                        }
                        else if(LogEvent.filterDetails.IsOn)
                        {
                            Log.LogWarning(LogEvent.filterDetails, "No Nested Type defined for SQ attribute 0x" + Convert.ToString(enclosingAttrTag, 16));
                        }
                    }
                    catch (Exception e)
                    {
                        this.cachedNestedDictionaryEntry = null;
                        this.cachedNestedDictionaryEntryType = null;

                        string msg = "Exception: " + e.GetType().FullName +
                                     " occurred during copyViaFactory: Target dictionary does not give NESTED type " + orgType +
                                     " on enclosing Tag " + Tag.ToString(enclosingAttrTag) +
                                     " for filtering purposes";


                        Log.LogNonRecoverableError(LogEvent.filterError, msg, e);
                    
                        throw;
                    }
                }

                applicableNestedDefinition = this.cachedNestedDictionaryEntry;
            }

            if (applicableNestedDefinition != null && LogEvent.filterTrack.isOn)
            {
                Log.LogInfo(LogEvent.filterTrack, "Push Filtering for " + (toplevel ? "toplevel" : "nested object") + 
                                                  " for type " + applicableNestedDefinition.Name);
            }
            // A type missing from the dictionary still returns a created target object, just with
            // no attributes copied.
            if (this.filterViaDictionary && applicableNestedDefinition == null)
            {
                if (LogEvent.filterDetails.isOn)
                {
                    Log.LogInfo(LogEvent.filterDetails, "Push-FilterOut : " + orgType + " not found in the target dictionary");
                }
            }
            else
            {
                uint[] tags = incoming.AttributeTags;

                for (int lp = tags.Length, i = 0; i < lp; i++)
                {
                    uint tag = tags[i];

                    // With a definition present, only attributes it defines are copied. Without
                    // filtering every tag is copied except excludedFromPushTag.
                    if ((applicableNestedDefinition != null && !applicableNestedDefinition.HasAttributeDefinition(tag)) ||
                        tag.Equals(excludedFromPushTag))
                    {
                        if (LogEvent.filterDetails.isOn)
                        {
                            Log.LogInfo(LogEvent.filterDetails, "Push-FilterOut [" + i + "] " + Tag.ToString(tag));
                        }

                        continue;
                    }

                    IDataAttributeValue attrValue = incoming.GetAttributeValue(tag);
                    int rep = DAIUtil.GetDORLELIOValueRepresentation(incoming, tag);
                    int drep = DAIUtil.GetDicomValueRepresentation(incoming, tag);

                    if (LogEvent.imageTransferPushDetails.isOn)
                    {
                        Log.LogInfo(LogEvent.imageTransferPushDetails, "Push-Copy [" + i + "] " + Tag.ToString(tag));
                    }

                    try
                    {
                        // A null value is kept as an attribute with no value rather than dropped.
                        if (attrValue == null)
                        {
                            outgoingIAM.SetAttributeNoValue(tag, rep, drep);
                        }
                        else
                        {
                            this.AddAttributeCopy(outgoingWrite, tag, rep, drep, attrValue, bulkCluster);
                        }
                    }
                    catch (Exception e)
                    {
                        string msg = "Exception " + e.GetType().FullName + " occurred during Push-Copy attribute " + Tag.ToString(tag);

                        Log.LogNonRecoverableError(LogEvent.imageTransferPush, msg, e);

                        // The failing tag is logged and the exception rethrown, so the object is
                        // never stored half-copied.
                        throw;
                    }
                }
            }

            return outgoing;
        }

        /// <summary>
        /// Stores one pushed object. In order it handles a terminating null, checks the parent and
        /// transfer control, and copies the object, reusing the copy for a repeated series. It then
        /// runs the optional duplicate patient check, stores through the resolver or the
        /// connection, and updates cluster truncation, annotate history and push history. A
        /// repeated series is rethrown as OutAlreadyPresentException only after that bookkeeping.
        /// </summary>
        private void StoreAtTarget(
            IDataObject dataObject, int parentSequenceNumber, int transferControl, IBulkDataCluster bulkCluster)
        {
            if (LogEvent.imageTransferPush.isOn)
            {
                StringBuilder sb = new StringBuilder();

                sb.Append("PushExtension: '");
                if (dataObject == null)
                {
                    sb.Append("<null>");
                }
                else
                {
                    sb.Append(dataObject.Type);
                }
                sb.Append("', seqNr=");
                // The sequence number this object takes if it stays in the path: its history
                // position plus one.
                sb.Append(this.pushHistory.Count + 1);
                sb.Append(", parentNr=");
                sb.Append(parentSequenceNumber);
                sb.Append(", TC=");                       
                sb.Append(TransferControlConstants.strings[transferControl]);
                
                Log.LogInfo(LogEvent.imageTransferPush, sb.ToString());
            }

            // Handle no push data and STOP
            if (TransferControlConstants.STOP == transferControl && null == dataObject)
            {
                // A null object with STOP only closes the path. If conversion was requested and
                // the connection is an IConverterController, StoreObject is also called with a
                // null object and parent.
                this.ResetPushHistory();

                if (this.connection is IConverterController && this.conversionRequiredField)
                {
                    IPersistentDataObject returnedObject = null;

                    ((IDataStore)this.connection).StoreObject(null, null, out returnedObject);                        
                }
            
                return;
            }

            // A null object without STOP is ignored with a warning and leaves the history
            // unchanged.
            if (null == dataObject)
            {
                Log.LogWarning(LogEvent.imageTransferPush, 
                    "Null object is pushed, without transfer control STOP");

                return;
            }

            // Set before copying so CurrentContext can see them during bulk allocation.
            this.currentObject = dataObject;
            this.currentParentSequenceNumber = parentSequenceNumber;

            // Valid parents run from 0, the root, to the number of kept entries. Example: after 2
            // entries, parents 0 to 2 are allowed and 3 throws NotPresentException.
            if (parentSequenceNumber < 0 || parentSequenceNumber > this.pushHistory.Count)
            {
                throw new NotPresentException("Illegal (nonexisting) parent index");
            }

            // An empty history needs START or START_STOP, and a path in progress needs CONTINUE or
            // STOP. Leaves also add an entry, so the history only empties after STOP or
            // START_STOP.
            if (this.pushHistory.Count == 0 &&
                transferControl != TransferControlConstants.START &&
                transferControl != TransferControlConstants.START_STOP)
            {
                this.failure("No START/STARTSTOP transferControl when starting push");
            }
            else if (this.pushHistory.Count > 0 &&
                     transferControl != TransferControlConstants.CONTINUE &&
                     transferControl != TransferControlConstants.STOP)
            {
                this.failure("No CONTINUE/STOP transferControl when push in progress");
            }
            
            IPersistentDataObject parent = null;

            // Leaf entries hold the imageStored string rather than a persistent object, so a leaf
            // cannot serve as a parent.
            if (parentSequenceNumber != 0)
            {
                parent = (IPersistentDataObject) this.pushHistory[parentSequenceNumber - 1];
            }
            else
            {
                parent = (IPersistentDataObject) this.connection.Root;
            }

            OutAlreadyPresentException presentException = null;
            IDataObject data = null;
            // Only series objects can take the reuse shortcut below.
            bool dataObjectIsPiimSeries = dataObject.IsKindOfType("Series");
            bool silentlyCopyIfSeries = false;

            if (!dataObjectIsPiimSeries) 
            {
                data = this.CopyViaFactory(dataObject, bulkCluster, true, 0);
            } 
            else 
            {
                // Example: a second push of series UID U with type T right after U/T reuses the
                // earlier copy and stored object. U with another type is copied and stored again.
                string uid = DAIUtil.GetStringValue(dataObject, DAITag.SERIES_INSTANCE_UID);
                string typ = DAIUtil.GetStringValue(dataObject, seriesTypeTag);

                // The first series after Init has nothing to compare with, so it is always copied.
                if (this.lastSeriesUID == null) 
                {
                    silentlyCopyIfSeries = false;
                } 
                else 
                {
                    // Default behaviour
                    silentlyCopyIfSeries = uid.Equals(this.lastSeriesUID) && typ.Equals(this.lastSeriesType);
                }

                // A new series becomes the reference for the next comparison.
                if (!silentlyCopyIfSeries) 
                {
                    data = this.CopyViaFactory(dataObject, bulkCluster, true, 0);

                    this.lastSeriesCopiedObject = data;
                    this.lastSeriesUID = uid;
                    this.lastSeriesType = typ;
                } 
                else 
                {
                    data = this.lastSeriesCopiedObject;
                }
            }

            IPersistentDataObject newPersistent = null;
            // Annotation applies when it is not suppressed, the connection supports it, and either
            // the object needs it or no plain IDataStore exists to store it otherwise.
            bool annotateDataObject = !this.suppressAnnotateUnderConstruction && 
                                      this.hasAnnotateConstructionInterface && 
                                      (this.RequiresAnnotation(data) || !this.hasStraightStoreInterface);
            
            try
            {
                // A repeated series is not stored again. The exception is caught below and its
                // persistent object still goes through the cluster and history bookkeeping before
                // the exception is rethrown.
                if (silentlyCopyIfSeries) 
                {
                    // Not in IA use this time (yet); should conceptually not require any actions
                    newPersistent = this.lastSeriesStoredObject;

                    const string msg = "Series Object already Present at target, skiping present object";

                    Log.LogDebug(LogEvent.imageTransferPushDetails, msg);
                    throw new OutAlreadyPresentException(msg);    
                }

                if (LogEvent.imageTransferPushCVT.isOn)
                {
                    Log.LogInfo(LogEvent.imageTransferPushCVT, 
                                "PushExtension converts push to store");
                }

                //  Optional Patient key comparing between PiimPatient & DBPatient
                bool broken = false;

                // Runs only for Patient objects on a DB repository that supports data access, and
                // only when the wall setting allows it.
                if (this.queryDBForSamePatient && this.isDBRepository && 
                    data.IsKindOfType("Patient") && this.connection is IDataAccess)
                {
                    IDataQueryExpressionFactory dataQueryExprFactory = null;
                    IDataQueryEvaluate dataQueryEvaluate = null;

                    // The connection's own query support is used when it has both parts. Otherwise
                    // a QueryController is wrapped around the connection.
                    if (this.connection is IGetDataQueryExpressionFactory && this.connection is IDataQueryEvaluate)
                    {
                        dataQueryExprFactory = ((IGetDataQueryExpressionFactory)this.connection).DataQueryExpressionFactory;
                        dataQueryEvaluate = (IDataQueryEvaluate)this.connection;
                    }
                    else
                    {
                        QueryController queryController = new QueryController();
                        queryController.Init(this.connection);
                        dataQueryExprFactory = ((IGetDataQueryExpressionFactory)queryController).DataQueryExpressionFactory;
                        dataQueryEvaluate = queryController;
                    }

                    string originalPatientId = DAIUtil.GetStringValue(data, DAITag.DICOM_PATIENT_ID);

                    if (null == originalPatientId)
                    {
                        if(LogEvent.imageTransferPushDetails.isOn)
                        {
                            this.failure("Patient does not contain Type 1 attribute DICOM_PATIENT_ID...");
                        }
                    }

                    // Two expressions are ORed: the pushed object's ID value compared for
                    // equality, and the trimmed ID followed by "!*" as a Matches pattern.
                    IDataQueryExpression expressionPatientKeyOnly = 
                        dataQueryExprFactory.Equals(DAITag.DICOM_PATIENT_ID, dataObject.GetAttributeValue(DAITag.DICOM_PATIENT_ID));
                    IDataQueryExpression expressionPatientKey = 
                        dataQueryExprFactory.Matches(DAITag.DICOM_PATIENT_ID, originalPatientId.Trim() + "!*");
                    IDataQueryExpression queryExpr = 
                        dataQueryExprFactory.Or(expressionPatientKeyOnly, expressionPatientKey);

                    IDataQuery query = null;

                    // The query object comes from the connection when it can create one, otherwise
                    // from the default broker.
                    if (this.connection is IDataQueryItemsFactory)
                    {
                        query = ((IDataQueryItemsFactory)this.connection).CreateDataQuery();
                    }
                    else
                    {
                        query = (IDataQuery)Broker.GetBroker("DEFAULT").CreateInstance("IDataQuery");
                    }

                    query.Expression = queryExpr;
                    query.ObjectType = "Patient";

                    IList patientsFromDB = dataQueryEvaluate.Evaluate(query);

                    if (patientsFromDB != null && patientsFromDB.Count > 0)
                    {
                        bool foundMatch = false;

                        // An ID that itself contains * or ? may have matched as a wildcard, so one
                        // result must equal it exactly, ignoring case. Any other ID accepts the
                        // results as they are.
                        if (originalPatientId.IndexOfAny(new[] {'*', '?'}) >= 0)
                        {
                            foreach (IDataObject dbPatient in patientsFromDB)
                            {
                                string patientId = DAIUtil.GetStringValue(dbPatient, DAITag.DICOM_PATIENT_ID);
                                if (originalPatientId.Equals(patientId, StringComparison.InvariantCultureIgnoreCase)) 
                                {
                                    foundMatch = true;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            foundMatch = true;
                        }

                        if (foundMatch)
                        {
                            if (this.patientKeysVsPatient == null)
                            {
                                this.patientKeysVsPatient =
                                    new Dictionary<string, IDataObject>(StringComparer.Ordinal);
                            }
                            // A true result skips the normal store below and uses the
                            // newPersistent this call returns, which is annotated if required.
                            broken = PIIMUtils.CompareAndRepairPatientObject(data, patientsFromDB, this.patientKeysVsPatient, out newPersistent);
                        }
                    }
                }
                //optional dup patient check

                if (!broken)
                {
                    // The resolver is preferred so that stored objects take part in UID-to-ROID
                    // resolution.
                    if (this.resolver != null)
                    {
                        if (annotateDataObject)
                        {
                            this.resolver.StoreObjectAnnotateUnderConstruction(data, parent, ref newPersistent);
                        }
                        else
                        {
                            this.resolver.StoreObject(data, parent, ref newPersistent);
                        }
                    }
                    else
                    {
                        if (annotateDataObject)
                        {
                            ((IDataStoreAnnotateConstruction)this.connection).StoreObjectAnnotateUnderConstruction(data, 
                                parent, ref newPersistent);
                        }
                        else
                        {
                            ((IDataStore)this.connection).StoreObject(data, parent, out newPersistent);
                        }
                    }
                }
                else if (annotateDataObject)
                {
                    ((IDataAnnotateConstruction) this.connection).AnnotateUnderConstruction(newPersistent.ROID);                    
                }
            }
            catch(OutAlreadyPresentException e)
            {
                // Kept instead of rethrown so the cluster and history bookkeeping below still
                // happen.
                presentException = e;
            }
            
            // A new cluster-level object with a different ROID truncates the previous cluster.
            // Example: series A is recorded; then series B truncates A and records B; a repeat of
            // B truncates nothing.
            if (((IDataObject)newPersistent).IsKindOfType(this.clusterLevelType))
            {
                if (this.previousClusterRoid != null && this.previousClusterRoid != newPersistent.ROID &&
                    this.clusterManager != null)
                {
                    this.clusterManager.Truncate(this.previousClusterRoid);
                }

                this.previousClusterRoid = newPersistent.ROID;
            }

            // Also updated on a repeated series, where it receives the same object again.
            if (dataObjectIsPiimSeries)
            {
                this.lastSeriesStoredObject = newPersistent;
            }

            // A null result stops the push before anything enters the annotate or push history.
            if (newPersistent == null)
            {
                throw new FailException("Store failed for: " + data.Type);
            }

            // PIIM does save nothing for annotated patients or series & studies, ==> on disconnect no deannotate; acceptable ?
            if (annotateDataObject && !silentlyCopyIfSeries)
            {
                // When a saved ROID starts with the new object's type name, ignoring case, UIDs
                // are resolved and that ROID and all later ones are deannotated and removed. The
                // new ROID is then appended. This happens only with a resolver. Example: with
                // saved ROIDs for a patient, a study and a series, a new study removes the study
                // and series entries.
                string roid = newPersistent.ROID;

                if (this.annotateHistory != null && this.annotateHistory.Count > 0)
                {
                    string persistentType = ((IDataObject)newPersistent).Type;

                    for (int lp = this.annotateHistory.Count, i = 0; i < lp; i++)
                    {
                        string savedRoid = (string)this.annotateHistory[i];
                       
                        if (savedRoid.StartsWith(persistentType, StringComparison.CurrentCultureIgnoreCase) && this.resolver != null)
                        {
                            this.resolver.ResolveUIDsToROIDs();

                            string[] performDeannotateRoids = new string[this.annotateHistory.Count - i];

                            this.annotateHistory.CopyTo(i, performDeannotateRoids, 0, performDeannotateRoids.Length);

                            ArrayList list = new ArrayList( performDeannotateRoids );

                            this.ResetAnnotateHistory(list);

                            this.annotateHistory.RemoveRange(i, performDeannotateRoids.Length);

                            break;
                        }
                    }
                }

                this.annotateHistory.Add(roid);                
            }

            // STOP or START_STOP ends the path and resets history. Otherwise the stored object, or
            // the imageStored marker for a leaf, becomes the next sequence number.
            if (transferControl == TransferControlConstants.STOP || 
                transferControl == TransferControlConstants.START_STOP)
            {
                // Path is closed by STOP
                this.ResetPushHistory();

            }
            else
            {
                // Extense the push path with (roid) object
                if (!this.IsLeaf(newPersistent))
                {
                    // Only non-leaf objects are kept, since only they can later be named as a
                    // parent.
                    this.pushHistory.Add(newPersistent); 
                }
                else
                {
                    this.pushHistory.Add(imageStored); 
                }
                
                if (this.clusterManagerNeedsContext)
                {
                    // Doubles the array when it fills up, for example from 100 to 200 slots when
                    // the 101st entry arrives.
                    if (this.pushHistory.Count > this.pushHistoryParents.Length)
                    {
                        int [] grow = new int[2 * this.pushHistoryParents.Length];

                        Array.Copy(this.pushHistoryParents, 0, grow, 0, this.pushHistoryParents.Length);
                        this.pushHistoryParents = grow;
                    }

                    // Stores the parent as a history index, with -1 for the root, which is the
                    // chain CurrentContext follows.
                    this.pushHistoryParents[this.pushHistory.Count - 1] = parentSequenceNumber - 1;                    
                }
            }

            // Rethrown only after all bookkeeping, with the original exception as the cause.
            if (presentException != null)
            {
                // Role-Back need (Datamodel may have been modified); should not continue cluster store
                throw new OutAlreadyPresentException(presentException.Message, presentException);
            }
        }

        // Optional Intra-Conversion Control to Intra-Decorate the connection
        public virtual void ConversionRequired(bool isRequired)
        {
            // Forwarded to a connection that supports it. The flag is recorded only then and is
            // later used when a null object with STOP closes the path.
            if (this.connection is IConverterController)
            {
                ((IConverterController) this.connection).ConversionRequired(isRequired);

                this.conversionRequiredField = isRequired;
            }
            else
            {
                if(LogEvent.repositoryConnection.isOn)
                {
                    Log.LogInfo(LogEvent.repositoryConnection, "Repository Connection doesn't support IConverterController");
                }
            }
        }

        /// <summary>
        /// Stored and returned as given; no other member of this class reads it.
        /// </summary>
        public virtual string SessionID
        {
            get
            {
                return this.sessionStoreID;
            }

            set
            {
                this.sessionStoreID = value;
            }
        }
    }
}
