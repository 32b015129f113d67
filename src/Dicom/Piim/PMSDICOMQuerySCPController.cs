/*
 * Serves DICOM find requests as a query provider, in two steps. GetDataQuery pulls the next
 * request from the native connection, turns its keys into query expressions against the target
 * data dictionary, takes the parent domain from the hierarchical cache and returns one or more
 * data queries. SendQueryResponse then caches the matching objects, builds a DICOM dataset for
 * each one holding only the requested attributes, and sends it as a find match with a pending
 * status. The current request, retrieve level, root model and target level definition are fields
 * that GetDataQuery sets and SendQueryResponse reads, so GetDataQuery must run first for each
 * request. The cache must be set through HierarchicalCache before either step, and CancelQuery
 * raises a flag under a lock that the send loop checks between results.
 */
#region Using Directives
using System;
using System.Collections;
using System.Globalization;
using System.Threading;
using System.Collections.Generic;

using Zentevik.EvvaVex.Private.Base.Repository.DataAccess.Datasource;
using Zentevik.EvvaVex.Private.Base.Repository.Query;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
#endregion

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim
{

    /// <summary>
    /// This class implements the query Service Class Provider functionality of the MIP. It handles all incoming queries sent through 
    /// the DICOM connection, performs the query and sends it to the requestor.
    /// </summary>
    ///
    public class PMSDICOMQuerySCPController : IDICOMPMSController, IQuerySCP, ISetHierarchicalCache
    {
        /// <summary>
        /// Set by Init and read only in SendQueryResponse, where it is cast to IConfiguration to
        /// look up the retrieve AE title.
        /// </summary>
        private IDataRepository dorlelioRepository = null;
        private IDataDictionary dorlelioDataDictionary = null;
        private IDataRepository nativeRepository = null;
        /// <summary>
        /// The native connection is cast to several interfaces: IDataSourceConnection to pull the
        /// request, IDataObjectFactory to create response datasets, IDataAttributeValueFactory to
        /// convert values, and IDICOMFindResult to send each match.
        /// </summary>
        private IDataRepositoryConnection nativeReposConnection = null;
        /// <summary>
        /// Loaded from configuration on the first result sent and then kept for the lifetime of the
        /// controller, so a later configuration change is not picked up.
        /// </summary>
        private String retrieveAETitle = null;
        /// <summary>
        /// Replaced on every GetDataQuery call. GetExpression, GetExpressionForSequence and
        /// CopyExpression all build through it, so they only work after a request has been started.
        /// </summary>
        private IDataQueryExpressionFactory queryExpressionFactory = null;
        /// <summary>
        /// The find identifier of the current request. SendQueryResponse uses its attribute list as
        /// the exact set of keys to return and throws when it is still null.
        /// </summary>
        private IDataObject queryRequest = null;
        /// <summary>
        /// Set from the level name of each request. If the name matches none of the four known
        /// levels, the value left by the previous request stays in place.
        /// </summary>
        private int retrieveLevel = DORLELIONativeModelLevelIndexes.PATIENT_LEVEL;
        /// <summary>
        /// Only settable through the HierarchicalCache property. It is dereferenced without a null
        /// check in both GetDataQuery (below patient level) and SendQueryResponse, so it must be
        /// set before the first request.
        /// </summary>
        private IHierarchicalCache cache = null;
        /// <summary>
        /// Raised by CancelQuery and read and cleared by the send loop. It is only touched while
        /// holding cancelQueryLock.
        /// </summary>
        private bool cancelQuery = false;
        /// <summary>
        /// Copied from each GetDataQuery call. When true, the related-children count tags are not
        /// computed and are answered with a not-matched status.
        /// </summary>
        private bool suppressMetaAttributesForQuery = false;
        /// <summary>
        /// Reset to PATIENT_ROOT at the start of every request and switched to STUDY_ROOT only for
        /// the three study-root request types.
        /// </summary>
        private int queryRootModel = DORLELIONativeModelLevelIndexes.PATIENT_ROOT;

        /// <summary>
        /// These four fields cache the target dictionary and the definition of the current level
        /// across requests. They are refreshed only when a different evaluator object arrives
        /// (compared by reference) or the level name changes.
        /// </summary>
        internal IDataQueryEvaluate targetDataQueryEvaluate = null;
        internal IDataDictionary targetDictionary = null;
        internal string targetCurrentLevel = null;
        internal IDataObjectTypeDefinition targetCurrentLevelDefinition = null;

        // wall parameters
        private static Wall myWall = Wall.RootGetWall("QuerySCP");
        /// <summary>
        /// Static switches read once, when the class is first initialised, from the "QuerySCP"
        /// configuration wall, with the defaults shown. They are shared by every controller
        /// instance.
        /// </summary>
        private static bool supportOptionalKeys = Wall.GetBoolean(myWall, "supportOptionalKeys", true);
        private static bool supportOptionalKeysUniversal = Wall.GetBoolean(myWall, "supportOptionalKeysUniversal", true);
        private static bool supportNrOfPatientRelatedStudies = Wall.GetBoolean(myWall, "supportNrOfPatientRelatedStudies", true);
        private static bool supportNrOfPatientRelatedSeries = Wall.GetBoolean(myWall, "supportNrOfPatientRelatedSeries", true);
        private static bool supportNrOfPatientRelatedInstances = Wall.GetBoolean(myWall, "supportNrOfPatientRelatedInstances", true);
        private static bool supportNrOfStudyRelatedSeries = Wall.GetBoolean(myWall, "supportNrOfStudyRelatedSeries", true);
        private static bool supportNrOfStudyRelatedInstances = Wall.GetBoolean(myWall, "supportNrOfStudyRelatedInstances", true);
        private static bool supportNrOfSeriesRelatedInstances = Wall.GetBoolean(myWall, "supportNrOfSeriesRelatedInstances", true);
        /// <summary>
        /// When true, GetDataQuery builds no keys at all, and the query matches everything in the
        /// domain.
        /// </summary>
        private static bool alwaysReturnTrueResult = Wall.GetBoolean(myWall, "alwaysReturnTrueResult", false);
        /// <summary>
        /// When true, each match for a request that carries the tag checked in SendQueryResponse is
        /// delayed by two seconds. This widens the window in which a cancel can arrive between
        /// results.
        /// </summary>
        private static bool queryCancelTest = Wall.GetBoolean(myWall, "QueryCancelTest", false);

        /// <summary>
        /// A zero-length array used only as a monitor. It is per instance, so each controller's
        /// cancel flag is guarded separately.
        /// </summary>
        private object[] cancelQueryLock = new object[0];

        /// <summary>
        /// Initializes a new instance of the <see cref="PMSDICOMQuerySCPController"/> class.
        /// </summary>
        public PMSDICOMQuerySCPController()
        {
        }

        #region IDICOMPMSController members
        /// <summary>
        /// Initializes the controller with the repositories and connections.
        /// </summary>
        /// <param name="dorlelioLevel">dorlelio Native data Model</param>
        /// <param name="dorlelioConnection">Connection between dorlelioLevel and dorlelioTarget</param>
        /// <param name="dataDictionary">The data dictionary</param>
        /// <param name="nativeLevel">dorlelio Target data Model</param>
        /// <param name="nativeConnection">Connection between dorlelioTarget and dorlelioNative level</param>
        /// <param name="config">configuration information</param>
        public virtual void Init(IDataRepository dorlelioLevel,
            IDataRepositoryConnection dorlelioConnection,
            IDataDictionary dataDictionary,
            IDataRepository nativeLevel,
            IDataRepositoryConnection nativeConnection,
            IDataObject config)
        {
            // Only the repositories and the native connection are stored. Init must run before
            // GetDataQuery, which pulls the request through nativeReposConnection.
            this.dorlelioRepository = dorlelioLevel;
            this.dorlelioDataDictionary = dataDictionary;
            this.nativeRepository = nativeLevel;
            this.nativeReposConnection = nativeConnection;
        }

        #endregion

        #region IQuerySCP members.

        /// <summary>
        /// This method gets the <see cref="DataQuery"/> object from the request.
        /// </summary>
        /// <param name="theQueryExpressionFactory">Query expression factory</param>
        /// <param name="dataQueryItemsFactory">Query items factory</param>
        /// <param name="dataQueryEvaluate"></param>
        /// <param name="doSuppressMetaAttributesForQuery">suppress the calculated meta attributes for the query</param>
        /// <param name="domain"></param>
        /// <returns>the data query</returns>
        public virtual IList GetDataQuery(IDataQueryExpressionFactory theQueryExpressionFactory, IDataQueryItemsFactory dataQueryItemsFactory,
            IDataQueryEvaluate dataQueryEvaluate, bool doSuppressMetaAttributesForQuery, out IList domain)
        {
            if (LogEvent.queryController.isOn)
                Log.LogInfo(LogEvent.queryController, "Fetching the query request from the native connection");

            // Per-request state is cleared first, so that IsMultipleValueMatchingNeeded and
            // AttributesForMultipleValueMatch never report keys left over from the previous
            // request.
            domain = null;
            this.performMultipleValueMatch = false;
            this.attributesForMultipleValueMatch = null;
            this.suppressMetaAttributesForQuery = doSuppressMetaAttributesForQuery;
            queryExpressionFactory = theQueryExpressionFactory;
            queryRootModel = DORLELIONativeModelLevelIndexes.PATIENT_ROOT;

            int step = 0;
            int sequenceNr = 0;
            // Takes the pending find identifier from the native connection; the step and sequence
            // numbers it reports are not used. DICOM syntax attributes are stripped next, before
            // the attributes are scanned as keys.
            this.queryRequest = ((IDataSourceConnection)nativeReposConnection).PullObject(out step, out sequenceNr);
            ((IDICOMDataObject)queryRequest).RemoveDICOMSyntaxAttributes();

            if (LogEvent.queryController.isOn)
                Log.LogInfo(LogEvent.queryController, "Creating the PIIM Query from DICOM level Find Request");

            // A request without a query/retrieve level value is rejected with a FailException, and
            // no query is returned.
            String currentLevelName = DAIUtil.GetStringValue(queryRequest, DORLELIONativeModelTags.QUERY_RETRIEVE_LEVEL);

            if (currentLevelName == null)
            { 
                Log.LogNonRecoverableError(LogEvent.queryController, "Invalid Query. The Retrieve level is null ");
                throw new FailException("Invalid Query. The Retrieve level is null");
            }
            else
            {
                #region set Retrieve Level
                // The comparison ignores case and uses the invariant culture, so "STUDY" and
                // "study" both select STUDY_LEVEL.
                if (String.Compare(currentLevelName, "Patient", true, CultureInfo.InvariantCulture) == 0)
                    retrieveLevel = DORLELIONativeModelLevelIndexes.PATIENT_LEVEL;
                else if (String.Compare(currentLevelName, "Study", true, CultureInfo.InvariantCulture) == 0)
                    retrieveLevel = DORLELIONativeModelLevelIndexes.STUDY_LEVEL;
                else if (String.Compare(currentLevelName, "Series", true, CultureInfo.InvariantCulture) == 0)
                    retrieveLevel = DORLELIONativeModelLevelIndexes.SERIES_LEVEL;
                else if (String.Compare(currentLevelName, "Image", true, CultureInfo.InvariantCulture) == 0)
                    retrieveLevel = DORLELIONativeModelLevelIndexes.IMAGE_LEVEL;

                // The request's type string alone decides the root model. For example,
                // "FindStudyRoot_SERIES" selects STUDY_ROOT, while any patient-root type keeps
                // PATIENT_ROOT.
                string queryLevelType = queryRequest.Type;

                if (queryLevelType == "FindStudyRoot_STUDY" || queryLevelType == "FindStudyRoot_SERIES" || queryLevelType == "FindStudyRoot_IMAGE")
                    queryRootModel = DORLELIONativeModelLevelIndexes.STUDY_ROOT;
                #endregion
            }

            #region set Target level definition
            // set Target level definition
            if (!ReferenceEquals(this.targetDataQueryEvaluate, dataQueryEvaluate))
            {
                // The dictionary is obtained from the evaluator through IGetDataDictionary.
                // Clearing the cached level forces the level definition below to be looked up
                // again from the new dictionary.
                this.targetDictionary = ((IGetDataDictionary)dataQueryEvaluate).Dictionary;
                this.targetDataQueryEvaluate = dataQueryEvaluate;
                this.targetCurrentLevel = null;
                this.targetCurrentLevelDefinition = null;
                if (this.targetDictionary == null)
                    throw new FailException("Cannot get the DataDictionary from the Target");
            }
            // The level definition is reused while consecutive requests use the same level name.
            // For example, two "Series" requests in a row share one lookup, and a following
            // "Study" request triggers a new GetObjectTypeDefinition. This check is
            // case-sensitive, unlike the level comparison above.
            if (this.targetCurrentLevel == null || !(this.targetCurrentLevel.Equals(currentLevelName)))
            {
                this.targetCurrentLevel = currentLevelName;
                this.targetCurrentLevelDefinition = this.targetDictionary.GetObjectTypeDefinition(currentLevelName);
            }
            #endregion

            // queryExpression collects the keys of the current level. parentExpression collects
            // patient keys and is used only for study-root, study-level requests, to select
            // patients from the cache.
            IDataQueryExpression queryExpression = null;
            IDataQueryExpression expression = null;
            IDataQueryExpression parentExpression = null;

            IList attributes = queryRequest.Attributes;
            int nrAttributes = queryRequest.NumberOfAttributes;

            if (alwaysReturnTrueResult)
            {
                queryExpression = queryExpressionFactory.AlwaysTrue();
                if (LogEvent.queryController.isOn)
                    Log.LogInfo(LogEvent.queryController, "QueryExpression on SCP side set to always true");
            }
            else
            {
                // Each request attribute is examined once. A key that yields no expression simply
                // does not narrow the query.
                for (int item = 0; item < nrAttributes; item++)
                {
                    #region loop to build query expressions
                    IDataAttribute attribute = null;

                    attribute = (IDataAttribute)attributes[item];
                    uint tag = attribute.Tag;

                    // The query/retrieve level attribute describes the request itself and is never
                    // turned into a match key.
                    if (tag != DORLELIONativeModelTags.QUERY_RETRIEVE_LEVEL)
                    {
                        #region not the query key query retrieve level
                        long multiplicityLng = 1;

                        // A tag that the target dictionary does not know is logged as a warning
                        // and skipped, so it places no restriction on the query.
                        IDataAttributeDefinition attributeDefinition = targetDictionary.get_AttributeDefinition(tag);
                        if (attributeDefinition != null)
                        {
                            multiplicityLng = attributeDefinition.MaxMultiplicity;
                            IDataAttributeValue ta = attribute.Value;
                            int nrOfElements = 0;
                            if (ta != null)
                                nrOfElements = ta.NrOfElements;
                            else
                                nrOfElements = 0;
                            // Keys with a maximum multiplicity of at most one (and not -1) take
                            // the normal path. So do multi-valued keys that carry other than
                            // exactly one element, or whose representation is 16. For example, a
                            // definition allowing three values with one element of representation
                            // 15 is set aside for multiple value matching, while the same key with
                            // two elements becomes a normal expression.
                            if (((multiplicityLng <= 1) && (multiplicityLng != -1)) || ((nrOfElements != 1) || (attributeDefinition.Representation == 16)))
                            {
                                #region parameter for query
                                // regular parameter for query
                                bool queriable = true;
                                // A tag without a definition at the current level keeps queriable
                                // true here and is then handled by the parent-level branch. A
                                // NotPresentException from the queryable lookup makes the key
                                // non-queriable.
                                try
                                {
                                    if (this.targetCurrentLevelDefinition.HasAttributeDefinition(tag))
                                        queriable = this.targetCurrentLevelDefinition.GetQueryable(tag);
                                }
                                catch (NotPresentException)
                                {
                                    queriable = false;
                                }

                                // Non-queriable keys are only logged and dropped.
                                // SendQueryResponse checks the queryable flag again on its own
                                // when it decides what to return.
                                if (!queriable)
                                {
                                    #region target says not queriable
                                    if (LogEvent.queryController.isOn)
                                        Log.LogInfo(LogEvent.queryController, "Requested tag " +
                                            Tag.ToString(tag) + " is not queriable according target dictionary");
                                    #endregion
                                }
                                else if (this.targetCurrentLevelDefinition.HasAttributeDefinition(tag))
                                {
                                    #region current level attribute
                                    // Keys are combined newest first. For keys A, B and C, the
                                    // result is And(C, And(B, A)). A key whose value is null
                                    // yields no expression and is skipped.
                                    expression = GetExpression(attribute, (int)multiplicityLng);
                                    if (expression != null)
                                    {
                                        if (queryExpression != null)
                                        {
                                            queryExpression = queryExpressionFactory.And(expression, queryExpression);
                                        }
                                        else
                                        {
                                            queryExpression = expression;
                                        }
                                    }
                                    #endregion
                                }
                                else if ((queryRootModel == DORLELIONativeModelLevelIndexes.STUDY_ROOT) &&
                                            (retrieveLevel == DORLELIONativeModelLevelIndexes.STUDY_LEVEL) &&
                                            (this.targetCurrentLevelDefinition.Parent.HasAttributeDefinition(tag)))
                                {
                                    #region parent attribute
                                    // A patient-level key in a study-root, study-level request is
                                    // added only if the parent level marks it queryable. A
                                    // NotPresentException leaves it unqueryable, so the key is
                                    // dropped.
                                    bool queriableAtPaternLevel = false;
                                    try
                                    {
                                        queriableAtPaternLevel = this.targetCurrentLevelDefinition.Parent.GetQueryable(tag);
                                    }
                                    catch (NotPresentException) { }
                                    if (queriableAtPaternLevel)
                                        expression = GetExpression(attribute, (int)multiplicityLng);
                                    else
                                        expression = null;
                                    if (expression != null)
                                    {
                                        if (parentExpression != null)
                                            parentExpression = queryExpressionFactory.And(expression, parentExpression);
                                        else
                                            parentExpression = expression;
                                    }
                                    #endregion
                                }
                                #endregion
                            }
                            else
                            {
                                #region array of parameters for query
                                // array of parameters for query
                                if (this.attributesForMultipleValueMatch == null)
                                    this.attributesForMultipleValueMatch = new OrderedCollection();
                                // These keys get no expression here. The caller learns about them
                                // through IsMultipleValueMatchingNeeded and
                                // AttributesForMultipleValueMatch.
                                performMultipleValueMatch = true;
                                this.attributesForMultipleValueMatch.Add(attribute);
                                #endregion
                            }
                        }
                        else
                        {
                            if (LogEvent.queryController.isOn)
                                Log.LogWarning(LogEvent.queryController, "The Attribute tag " + Tag.ToString(tag) + " can not be found in the Target Dictionary. ");
                        }
                        #endregion
                    }
                    #endregion
                }
            }

            IList domainResult;
            // Below patient level, the query runs inside a domain of parent objects. A study-root,
            // study-level request takes patients from the cache filtered by parentExpression. Any
            // other request takes the cached objects one level up (retrieveLevel - 1), matched by
            // the request's keys; for example, a series-level request looks up its cached study.
            if (this.retrieveLevel != DORLELIONativeModelLevelIndexes.PATIENT_LEVEL)
            {
                #region check level above - normal mode
                domainResult = null;
                if ((queryRootModel == DORLELIONativeModelLevelIndexes.STUDY_ROOT) && (retrieveLevel == DORLELIONativeModelLevelIndexes.STUDY_LEVEL))
                {
                    domainResult = cache.GetPatients(parentExpression);
                }
                else
                {
                    try
                    {
                        // If the cache does not hold the parent level, a NotPresentException
                        // yields a null domain instead of an error.
                        domainResult = cache.GetCacheObjectsByKey(queryRequest, retrieveLevel - 1, queryRootModel);
                    }
                    catch (NotPresentException)
                    {
                        domainResult = null;
                    }
                }
                domain = domainResult;

                // A null domain ends the request with a null query list and a null domain. An
                // empty but non-null domain does not stop here.
                if (domainResult == null)
                {
                    if (LogEvent.queryController.isOn)
                        Log.LogInfo(LogEvent.queryController, "Domain objects for the requested query is null");

                    return (null);
                }
                #endregion check level above - normal mode
            }
            else
            {
                // Patient-level requests have no parent domain.
                domainResult = null;
                domain = null;
            }

            IDataQuery dataQuery = dataQueryItemsFactory.CreateDataQuery();

            // At image level the list can hold several queries, one per object type; otherwise it
            // ends up with exactly one.
            IList queryResultCollection = new OrderedCollection(4);

            // A request with no usable keys matches everything in its domain.
            if (queryExpression == null)
                queryExpression = queryExpressionFactory.AlwaysTrue();

            // At image level, the modality of the first domain object picks which object types are
            // queried, so a non-empty domain is required.
            if (retrieveLevel == DORLELIONativeModelLevelIndexes.IMAGE_LEVEL)
            {
                #region fetch embedded modalities

                if (domainResult == null || domainResult.Count == 0)
                {
                    Log.LogNonRecoverableError(LogEvent.queryController, "Invalid Domain for Query");
                    throw new FailException("Invalid Domain for Query");
                }

                // Only the first parent object is consulted. For example, a first series with
                // modality "sr" is upper-cased and selects "SRDocument".
                String modality = DAIUtil.GetStringValue((IDataObject)domainResult[0], DORLELIONativeModelTags.MODALITY);

                // A missing modality leaves the level name unchanged, and a single query is built.
                if (modality == null)
                {
                    if (LogEvent.queryController.isOn)
                        Log.LogInfo(LogEvent.queryController, "DICOM Modality empty - assuming the object as image");
                }
                else if (modality.ToUpper(CultureInfo.InvariantCulture).Equals("PR"))
                    currentLevelName = "PresentationState";
                else if (modality.ToUpper(CultureInfo.InvariantCulture).Equals("SR"))
                    currentLevelName = "SRDocument";
                else if (modality.ToUpper(CultureInfo.InvariantCulture).Equals("KO"))
                    currentLevelName = "KOSDocument";
                else if (modality.ToUpper(CultureInfo.InvariantCulture).Equals("HD"))
                    currentLevelName = "Hemodynamic";
                else if (modality.ToUpper(CultureInfo.InvariantCulture).Equals("ECG"))
                    currentLevelName = "ECG";
                else if (modality.ToUpper(CultureInfo.InvariantCulture).Equals("RTDOSE"))
                    currentLevelName = "RTDose";
                else if (modality.ToUpper(CultureInfo.InvariantCulture).Equals("RTPLAN"))
                    currentLevelName = "RTPlan";
                else if (modality.ToUpper(CultureInfo.InvariantCulture).Equals("RTSTRUCT"))
                    currentLevelName = "RTStructureSet";
                else if (modality.ToUpper(CultureInfo.InvariantCulture).Equals("REG"))
                    currentLevelName = "SpatialRegistration";
                else
                {
                    // fetch all
                    dataQuery.Expression = queryExpression;
                    // For any other modality, every image-like type is queried. The first query
                    // keeps the original expression; each further one gets its own copy from
                    // CopyExpression, so no two queries share an expression object.
                    dataQuery.ObjectType = currentLevelName;

                    queryResultCollection.Add(dataQuery);
                    dataQuery = dataQueryItemsFactory.CreateDataQuery();
                    dataQuery.Expression = CopyExpression(queryExpression);
                    dataQuery.ObjectType = "RawData";
                    queryResultCollection.Add(dataQuery);
                    dataQuery = dataQueryItemsFactory.CreateDataQuery();
                    dataQuery.Expression = CopyExpression(queryExpression);
                    dataQuery.ObjectType = "EmbeddedDocument";
                    queryResultCollection.Add(dataQuery);
                    dataQuery = dataQueryItemsFactory.CreateDataQuery();
                    dataQuery.Expression = CopyExpression(queryExpression);
                    dataQuery.ObjectType = "VolumeSet";
                    queryResultCollection.Add(dataQuery);
                    dataQuery = dataQueryItemsFactory.CreateDataQuery();
                    dataQuery.Expression = CopyExpression(queryExpression);
                    dataQuery.ObjectType = "SpatialRegistration";
                    queryResultCollection.Add(dataQuery);
                    dataQuery = dataQueryItemsFactory.CreateDataQuery();
                    // The query created here is not added inside this block. It falls through to
                    // the common code below, which gives it the type held in currentLevelName. A
                    // non-MR modality therefore yields six queries ending with "EncapsulatedPDF",
                    // and MR yields seven ending with "EnhancedSpectroscopy".
                    currentLevelName = "EncapsulatedPDF";
                    dataQuery.Expression = CopyExpression(queryExpression);
                    if (modality.ToUpper().Equals("MR"))
                    {
                        dataQuery.ObjectType = currentLevelName;
                        queryResultCollection.Add(dataQuery);
                        dataQuery = dataQueryItemsFactory.CreateDataQuery();
                        currentLevelName = "EnhancedSpectroscopy";
                        dataQuery.Expression = CopyExpression(queryExpression);
                    }
                }

                #endregion fetch embedded modalities
            }

            // Only a query that has not been given a copied expression picks up the combined key
            // expression here.
            if (dataQuery.Expression == null)
                dataQuery.Expression = queryExpression;

            // The final query's type is the request level name, a modality-specific type, or the
            // last type chosen in the fetch-all branch.
            dataQuery.ObjectType = currentLevelName;

            queryResultCollection.Add(dataQuery);

            return queryResultCollection;
        }

        /// <summary>
        /// Sends a query response to the query requesting system
        /// </summary>
        /// <param name="queryResponse">The query response list. This data is processed to the DICOM find match
        /// messages before sending it to the requesting system.
        /// </param>
        public virtual bool SendQueryResponse(IList queryResponse)
        {
            if (LogEvent.queryController.isOn)
                Log.LogInfo(LogEvent.queryController, "Sending the DICOM Find Match objects to native connection");

            // A response can only be sent after GetDataQuery has pulled a request.
            if (queryRequest == null)
            {
                Log.LogNonRecoverableError(LogEvent.queryController, "The Query Request is null");
                throw new FailException("The Query Request is null");
            }

            // Cache query result for future queries on upper levels
            cache.StoreCache(queryResponse, queryRequest, retrieveLevel, queryRootModel);

            // The cache has already stored the full response, so cleaning the series list does not
            // affect it. Both steps modify the caller's list in place: duplicate series are merged
            // before PPS series are removed.
            if (retrieveLevel == DORLELIONativeModelLevelIndexes.SERIES_LEVEL)
            {
                #region remove duplicate and PPS series
                RemoveDuplicateMixedSeries(queryResponse);
                RemovePPSSeries(queryResponse);
                #endregion remove duplicate and PPS series
            }

            // For each item in the response collection convert the PIIMObject to DICOMObject
            IList attributes = queryRequest.Attributes;

            // Each result becomes one find match, in list order.
            for (int nrDorlelioResults = 0; nrDorlelioResults < queryResponse.Count; nrDorlelioResults++)
            {
                #region loop all results
                // The cancel flag is checked before each result. When it is set, it is cleared for
                // the next request and false is returned; results already sent stay sent, and the
                // rest are dropped.
                lock (this.cancelQueryLock)
                {
                    if (this.cancelQuery)
                    {
                        // Cancel the query
                        if (LogEvent.queryController.isOn)
                            Log.LogInfo(LogEvent.queryController, "Query SCP Controller Cancelling Query");

                        this.cancelQuery = false;
                        return false;
                    }
                }

                IDataObject queryResult = (IDataObject)queryResponse[nrDorlelioResults];
                IDataObject queryParent = null;

                // For a study-root, study-level request, every result must have a hierarchical
                // parent (its patient); otherwise a FailException ends the response.
                if ((queryRootModel == DORLELIONativeModelLevelIndexes.STUDY_ROOT) && (retrieveLevel == DORLELIONativeModelLevelIndexes.STUDY_LEVEL))
                {
                    queryParent = ((IHierarchicalDataObject)queryResult).Parent;
                    if (queryParent == null)
                        throw new FailException("The Parent object is null");
                }

                // The status starts as pending and is lowered to PENDING_KEY_NOT_MATCHED if any
                // requested key cannot be supplied. Nothing raises it back afterwards.
                ushort dicomStatus = DICOMCommandStatusConstants.PENDING;
                IDataObject dicomDataset = ((IDataObjectFactory)this.nativeReposConnection).CreateDataObject(null);
                // The response carries only the attributes named in the request, in request order.
                for (int nrAttributes = 0; nrAttributes < attributes.Count; nrAttributes++)
                {
                    #region loop all attributes for result

                    IDataAttribute requestedAttribute = (IDataAttribute)attributes[nrAttributes];
                    uint requestedTag = requestedAttribute.Tag;

                    // The result's own value wins; the parent is consulted only when the result
                    // lacks the tag.
                    bool hasKey = queryResult.HasAttribute(requestedTag);

                    bool hasParentKey;
                    if (hasKey)
                        hasParentKey = false;
                    else
                        hasParentKey = queryParent != null && queryParent.HasAttribute(requestedTag);

                    // If neither the result nor its parent holds the tag, three cases follow. A
                    // fixed set of identifier tags is echoed from the request itself. The
                    // related-children count tags are computed. Any other tag lowers the status.
                    if (hasKey || hasParentKey)
                    {
                        #region copy attribute from query result
                        // For the result's own attributes, a tag without a definition at the
                        // current level stays non-queriable. Parent attributes are checked against
                        // the parent level's definition.
                        bool queriable = false;
                        try
                        {
                            if (hasKey)
                            {
                                // key attribute of result object (STUDY)
                                if (this.targetCurrentLevelDefinition.HasAttributeDefinition(requestedTag))
                                    queriable = this.targetCurrentLevelDefinition.GetQueryable(requestedTag);
                            }
                            else
                                // "parent" key attribute of result object (PATIENT)
                                queriable = this.targetCurrentLevelDefinition.Parent.GetQueryable(requestedTag);
                        }
                        catch (NotPresentException)
                        {
                            queriable = false;
                        }

                        bool okToProvideData;
                        // Three policies apply. With supportOptionalKeys, data is always copied,
                        // and only non-queriable keys that are not universal matches lower the
                        // status. Otherwise a non-queriable universal-match key is copied when
                        // supportOptionalKeysUniversal is set. In every other case, only queriable
                        // keys are copied. For example, with only the universal switch on, a
                        // non-queriable key with an empty value is copied, but the same key with a
                        // value is suppressed.
                        if (supportOptionalKeys)
                        {
                            // provide all requested attributes, even if no matches because no relationship table entry exist
                            okToProvideData = true;
                            if ((!queriable) && (!IsUniversalMatch(requestedAttribute)))
                                dicomStatus = DICOMCommandStatusConstants.PENDING_KEY_NOT_MATCHED;
                        }
                        else if ((!queriable) && supportOptionalKeysUniversal && IsUniversalMatch(requestedAttribute))
                        {
                            // relationships not relevant on this level, provide data anyway
                            okToProvideData = true;
                        }
                        else
                            okToProvideData = queriable;

                        if (okToProvideData)
                        {
                            if (hasKey)
                                this.SetDICOMDataAttributeValue(queryResult, dicomDataset, requestedAttribute);
                            else
                                this.SetDICOMDataAttributeValue(queryParent, dicomDataset, requestedAttribute);
                        }
                        else
                        {
                            if (LogEvent.queryController.isOn)
                                Log.LogInfo(LogEvent.queryController, "suppress result of non-queriable tag " + Tag.ToString(requestedTag));
                            dicomStatus = DICOMCommandStatusConstants.PENDING_KEY_NOT_MATCHED;
                        }
                        #endregion
                    }
                    else if (requestedTag == 0x00080018u ||
                             requestedTag == DORLELIONativeModelTags.QUERY_RETRIEVE_LEVEL ||
                             requestedTag == 0x00100020u ||
                             requestedTag == DORLELIONativeModelTags.STUDY_INSTANCE_UID ||
                             requestedTag == 0x0020000Eu)
                    {
                        #region identifier from request
                        // the dicom request identifier
                        SetDICOMDataAttributeValue(this.queryRequest, dicomDataset, requestedAttribute);
                        #endregion
                    }
                    else if (requestedTag == DORLELIONativeModelTags.NR_OF_RELATED_PATIENT_STUDIES ||
                             requestedTag == DORLELIONativeModelTags.NR_OF_RELATED_PATIENT_SERIES ||
                             requestedTag == DORLELIONativeModelTags.NR_OF_RELATED_PATIENT_IMAGES ||
                             requestedTag == DORLELIONativeModelTags.NUMBER_OF_STUDY_RELATED_SERIES ||
                             requestedTag == DORLELIONativeModelTags.NUMBER_OF_STUDY_RELATED_INSTANCES ||
                             requestedTag == DORLELIONativeModelTags.NUMBER_OF_SERIES_RELATED_INSTANCES)
                    {
                        #region count special related children
                        // `continue` leaves the status untouched when a count was written. A count
                        // of zero, an unsupported combination, or suppressed meta attributes all
                        // fall through and lower the status instead.
                        bool countResult = !this.suppressMetaAttributesForQuery && SetNrOfChildrenQueryTag(queryResult, queryParent, dicomDataset, requestedTag);
                        if (countResult)
                            continue;

                        if (LogEvent.queryController.isOn)
                            Log.LogInfo(LogEvent.queryController, "Special .children query tag " + Tag.ToString(requestedTag) + " is not activated/supported");

                        dicomStatus = DICOMCommandStatusConstants.PENDING_KEY_NOT_MATCHED;
                        #endregion
                    }
                    else
                    {
                        #region no attribute in result
                        if (LogEvent.queryController.isOn)
                            Log.LogInfo(LogEvent.queryController, "Requested tag " + Tag.ToString(requestedTag) + " is not in query result of target");

                        dicomStatus = DICOMCommandStatusConstants.PENDING_KEY_NOT_MATCHED;
                        #endregion
                    }

                    #endregion
                }

                // Add the Retrieve AE title to the response
                if (this.retrieveAETitle == null)
                {
                    // Retrieve configuration node for provider AE title
                    IDataObject configObj = ((IConfiguration)dorlelioRepository).ConfigurationData;
                    // The provider AE title is read from the configuration node once and written
                    // into every response dataset.
                    this.retrieveAETitle = ConfigUtil.GetConfigStringValue(configObj, 0x30011028u, false);
                }
                ((IDataObjectWriteAccess)dicomDataset).SetString(
                    DORLELIONativeModelTags.RETRIEVE_AE_TITLE,
                    16,
                    0,
                    new string[] { this.retrieveAETitle });

                // This delay runs only under the test switch and only for requests carrying this
                // tag.
                if (queryCancelTest)
                {
                    if (queryRequest.HasAttribute(0x00080018u))
                        Thread.Sleep(2000);
                }

                ((IDICOMFindResult)nativeReposConnection).SendFindMatch(dicomDataset, dicomStatus);

                #endregion
            }

            // True means every result was sent without a cancel.
            return true;
        }

        /// <summary>
        /// configure the Hierarchical cache
        /// </summary>
        public virtual IHierarchicalCache HierarchicalCache
        {
            set
            {
                // Replaces the cache used by both GetDataQuery and SendQueryResponse. It should
                // not be changed while a request is in progress.
                this.cache = value;
            }
        }

        /// <summary>
        /// Stop the Query
        /// </summary>
        public virtual void CancelQuery()
        {
            // Uses the same lock as the send loop, so the flag takes effect at the next result
            // boundary. If no response is being sent, the flag stays set and cancels the next
            // response at its first result, because GetDataQuery does not clear it.
            lock (this.cancelQueryLock)
            {
                this.cancelQuery = true;
                if (LogEvent.queryController.isOn)
                    Log.LogInfo(LogEvent.queryController, "Set Cancel Query in SCP Controller");
            }
        }
        /// <summary>
        /// The SCP might override this to peform the specified multiple value match for the given result
        /// </summary>
        public bool IsMultipleValueMatchingNeeded
        {
            get
            {
                // True after the last GetDataQuery call set aside at least one multi-valued key
                // carrying exactly one element.
                return performMultipleValueMatch;
            }
        }
        /// <summary>
        /// These are cleared at the start of each request and set while its keys are being built.
        /// </summary>
        internal bool performMultipleValueMatch = false;
        /// <summary>
        /// Stays null when the last request set aside no keys.
        /// </summary>
        internal IList attributesForMultipleValueMatch = null;
        /// <summary>
        /// attributes for the specified multiple value match
        /// </summary>
        public virtual IList AttributesForMultipleValueMatch
        {
            get
            {
                return this.attributesForMultipleValueMatch;
            }
        }
        #endregion

        /// <summary>
        /// This method is used to copy parts of the query expression to seperate queries
        /// </summary>
        /// <param name="queryExpression">query expression</param>
        /// <returns>copy of query expression</returns>
        private IDataQueryExpression CopyExpression(IDataQueryExpression queryExpression)
        {
            // Only an Expression that wraps a non-null inner expression is converted through the
            // current factory into a new tree. Anything else is replaced by AlwaysTrue, so its
            // copy matches everything.
            IPkgDataQueryExpression DQE = null;
            if (queryExpression is Expression)
                DQE = ((Expression)queryExpression).DataQueryExpression;

            if (DQE != null)
                return DQE.Convert(queryExpressionFactory);
            else
                return queryExpressionFactory.AlwaysTrue();
        }

        /// <summary>
        /// Gets the DataQueryExpression from the DataAttribute
        /// </summary>
        /// <param name="attribute">the attribute</param>
        /// <param name="multiplicity">Multiplicity</param>
        /// <returns>the DataQueryExpression</returns>
        private IDataQueryExpression GetExpression(IDataAttribute attribute, int multiplicity)
        {
            // A key with a null value yields a null leaf, which the callers treat as no
            // restriction.
            IDataQueryExpression leaf = null;
            IDataAttributeValue val = null;
            string stringContent = null;
            uint tag = attribute.Tag;

            val = attribute.Value;
            if (val != null)
            {
                int PIIMRepresentation = attribute.DORLELIORepresentation;
                // A multi-valued key holding one element of representation 16 becomes a wildcard
                // Matches on that element, whatever its DICOM representation.
                if (multiplicity > 1 || multiplicity == -1)
                {
                    if (attribute.NrOfElements == 1 && PIIMRepresentation == 16)
                    {
                        stringContent = ((IStringArray)val).get_Element(0);
                        leaf = queryExpressionFactory.Matches(tag, stringContent);
                        return leaf;
                    }
                }

                int dicomRepresentation = attribute.DICOMRepresentation;
                // Date or datetime range type query
                switch (dicomRepresentation)
                {
                    case 4:
                    case 6:
                    case 20:
                        #region Date or Time Range
                        // Range values are split at the first dash. "A-B" becomes GreaterEqual A
                        // combined with LessEqual B, "-B" becomes LessEqual B, "A-" becomes
                        // GreaterEqual A, and a value with no dash is matched with Equals on the
                        // original value.
                        stringContent = DAIUtil.GetStringRepresentationOfValue(val);

                        stringContent = stringContent.Trim();
                        if (stringContent.IndexOf("-") == -1)
                        {
                            leaf = queryExpressionFactory.Equals(tag, val);
                        }
                        else
                        {
                            int begin = 0;
                            int end = stringContent.IndexOf("-");
                            string min = null;
                            string max = null;
                            IString minDate = DataItemsFactoryUtil.CreateIString(null);
                            IString maxDate = DataItemsFactoryUtil.CreateIString(null);
                            IDataQueryExpression greaterThan = null;
                            IDataQueryExpression lessThan = null;

                            // With a leading dash, all text after it is the upper bound, even
                            // though the variable used is named min; break leaves the switch with
                            // that single comparison.
                            if (end == 0)
                            {
                                min = stringContent.Substring(begin + 1, stringContent.Length - (begin + 1));
                                minDate.Value = min;
                                leaf = queryExpressionFactory.LessEqual(tag, minDate);
                                break;
                            }
                            // With a trailing dash, the text before it is the lower bound.
                            if (end == stringContent.Length - 1)
                            {
                                max = stringContent.Substring(begin, end - begin);
                                maxDate.Value = max;
                                leaf = queryExpressionFactory.GreaterEqual(tag, maxDate);
                                break;
                            }
                            // Only in the two-sided case are the bounds trimmed again, so spaces
                            // around the dash are dropped.
                            min = stringContent.Substring(begin, end - begin);
                            max = stringContent.Substring(end + 1, stringContent.Length - (end + 1));
                            minDate.Value = min.Trim();
                            maxDate.Value = max.Trim();
                            greaterThan = queryExpressionFactory.GreaterEqual(tag, minDate);
                            lessThan = queryExpressionFactory.LessEqual(tag, maxDate);
                            leaf = queryExpressionFactory.And(greaterThan, lessThan);
                        }
                        break;
                    #endregion
                    case 21:
                        #region UID query
                        // A backslash-separated list becomes an Or of Equals, built left to right.
                        // For example, "1.2\1.3" gives Or(Equals 1.2, Equals 1.3).
                        stringContent = DAIUtil.GetStringRepresentationOfValue(val);
                        stringContent = stringContent.Trim();
                        // If more than one UID put it in an OR list
                        if (stringContent.IndexOf("\\") != -1)
                        {
                            string[] tokens = stringContent.Split(new char[] { '\\' });
                            string uid = null;
                            if (tokens.Length < 1)
                            {
                                break;
                            }
                            for (int token = 0; token < tokens.Length; token++)
                            {
                                IDataQueryExpression equals = null;
                                IString idString = DataItemsFactoryUtil.CreateIString(null);
                                uid = tokens[token];
                                idString.Value = uid;
                                equals = queryExpressionFactory.Equals(tag, idString);

                                if (leaf != null)
                                    leaf = queryExpressionFactory.Or(leaf, equals);
                                else
                                    leaf = equals;
                            }
                        }
                        else
                        {
                            leaf = queryExpressionFactory.Equals(tag, val);
                        }
                        break;
                    #endregion
                    case 2:
                    case 7:
                    case 8:
                    case 12:
                    case 13:
                    case 16:
                    case 18:
                    case 22:
                    case 23:
                    case 24:
                    case 26:
                        #region Single Match
                        // These representations are compared for equality on the value as
                        // received, with no wildcard or range handling.
                        leaf = queryExpressionFactory.Equals(tag, val);
                        break;
                    #endregion
                    case 17:
                        #region Sequence Match
                        // Sequence keys match through Contains on the combined item keys. An empty
                        // sequence yields no expression and so no restriction.
                        IDataQueryExpression seqLeaf = GetExpressionForSequence(attribute, multiplicity);
                        if (seqLeaf != null)
                            leaf = queryExpressionFactory.Contains(tag, seqLeaf);
                        break;
                    #endregion
                    default:
                        // A value that is null or renders as the text "null" adds no key. A value
                        // containing * or ? becomes a trimmed Matches; any other value becomes
                        // Equals on the original value.
                        string value1 = DAIUtil.GetStringRepresentationOfValue(val);
                        if (value1 != null && !value1.Equals("null"))
                        {
                            if (value1.IndexOf("*") != -1 || value1.IndexOf("?") != -1)
                                leaf = queryExpressionFactory.Matches(tag, value1.Trim());
                            else
                                leaf = queryExpressionFactory.Equals(tag, val);
                        }
                        break;
                }
            }
            return leaf;
        }

        /// <summary>
        /// Gets the DataQueryExpression from the DataAttribute for attributes of Sequence type.
        /// This method can be used for matching invidual elements in a sequence.
        /// </summary>
        /// <param name="attribute">the attribute</param>
        /// <param name="multiplicity">Multiplicity</param>
        /// <returns>the DataQueryExpression</returns>
        private IDataQueryExpression GetExpressionForSequence(IDataAttribute attribute, int multiplicity)
        {
            // Every attribute of every sequence item is turned into an expression through
            // GetExpression, so nested sequences recurse. All of them are ANDed into one
            // expression without regard to which item they came from. For example, items holding A
            // and B give And(B, A).
            IDataQueryExpression expression = null;
            IDataQueryExpression expr = null;
            IDataAttributeValue val = null;
            int nrElems = 0;
            IDataObject currObj = null;
            int nrOfAttributes = 0;
            IList attrsList = null;

            val = attribute.Value;
            if (val != null)
            {
                nrElems = val.NrOfElements;
            }

            for (int elemIndex = 0; elemIndex < nrElems; elemIndex++)
            {
                // The value is cast to IDataObjectArray, so this method expects sequence values
                // only. The passed multiplicity is reused for every nested attribute.
                currObj = ((IDataObjectArray)val).get_Element(elemIndex);
                attrsList = currObj.Attributes;
                nrOfAttributes = currObj.NumberOfAttributes;
                for (int attrId = 0; attrId < nrOfAttributes; attrId++)
                {
                    attribute = (IDataAttribute)attrsList[attrId];
                    expr = GetExpression(attribute, multiplicity);

                    if (expr != null)
                    {
                        if (expression != null)
                            expression = queryExpressionFactory.And(expr, expression);
                        else
                            expression = expr;
                    }
                }
            }
            return expression;
        }

        /// <summary>
        /// Determine if this is a Universal Match
        /// </summary>
        /// <param name="attr"></param>
        /// <returns></returns>
        private bool IsUniversalMatch(IDataAttribute attr)
        {
            // Only a null value counts as a universal match for non-sequence keys. For sequence
            // keys, a value with no items, or whose single item is null or has no attributes, also
            // counts.
            IDataAttributeValue attrVal = attr.Value;

            // A universal match is a zero-length element of the correct VR type.
            if (attrVal == null)
            {
                return true;
            }
            if (attr.DICOMRepresentation == 17)
            {
                if (attrVal.NrOfElements <= 1 && attrVal is IDataObjectArray)
                {
                    if (((IDataObjectArray)attrVal).NrOfElements == 0)
                        return true;
                    IDataObject dobj = ((IDataObjectArray)attrVal).get_Element(0);
                    if (dobj == null || dobj.NumberOfAttributes == 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Sets values of the data attribute in the PMSDICOMObject
        /// <param name="dataObject">DICOM data object</param>
        /// <param name="queryResult">Native data object</param>
        /// <param name="attribute">the attribute</param>
        /// </summary>
        private void SetDICOMDataAttributeValue(IDataObject dataObject, IDataObject queryResult, IDataAttribute attribute)
        {
            // Copies one tag from the first argument (the source) into the second (the response
            // dataset being built). The parameter names do not reflect these roles.
            uint tag = attribute.Tag;
            IDataAttributeValue val = dataObject.GetAttributeValue(tag);

            // For string values of representation 15, null and empty are treated as missing. The
            // one tag trimmed here is trimmed first, so a value of spaces also counts as missing.
            if (attribute.DORLELIORepresentation == 15 &&
                    val != null)
            {
                String sVal = ((IString)val).Value;

                if (tag == 0x00100020u &&
                    sVal != null)
                {
                    sVal = sVal.Trim();
                }
                if (sVal == null || sVal.Equals(""))
                {
                    val = null;
                    if (LogEvent.queryController.isOn)
                        Log.LogInfo(LogEvent.queryController, "Set Value of attribute " +
                            Tag.ToString(tag) + " to null.");
                }
            }

            // For a missing value, the level key tags are handled separately. The unique key of
            // the current retrieve level is fatal. Other level keys are left out of the response
            // entirely. Any non-key tag is written with no value, so it still appears, empty, in
            // the response.
            if (val == null)
            {
                if (((IList)HierarchicalCacheConstants.keysForLevel).Contains(tag))
                {
                    // the unique identifier for the query level must have a value
                    if (tag == HierarchicalCacheConstants.keysForLevel[retrieveLevel])
                    {
                        Log.LogNonRecoverableError(LogEvent.queryController, "The Unique Key attribute" + tag +
                            "for the current Query Level:" + targetCurrentLevel + "is null");
                        throw new FailException("The Unique Key attribute" + tag +
                            "for the current Query Level:" + targetCurrentLevel + "is null");
                    }
                }
                else
                {
                    // add a noValue tag to attribute values
                    ((IDataObjectAttributeModify)queryResult).SetAttributeNoValue(tag,
                        attribute.DORLELIORepresentation,
                        attribute.DICOMRepresentation);
                }
            }
            else
            {
                // Values that are not already DICOM attribute values are rebuilt through the
                // native connection's factory. They are initialised from the source value before
                // being set on the response.
                if (!(val is IDICOMDataAttributeValue))
                {
                    // Create a new data attribute value appropriate for the data toolkit
                    // in the command set, and init it with the data from the val
                    val = ((IDataAttributeValueFactory)nativeReposConnection).CreateDataAttributeValue(
                        attribute.DORLELIORepresentation, tag, null);
                    val.InitFrom(dataObject.GetAttributeValue(tag));
                }
                ((IDataObjectAttributeModify)queryResult).SetAttributeValue(tag, attribute.DORLELIORepresentation, attribute.DICOMRepresentation, val);
            }
        }

        /// <summary>
        /// calculate special query keys related to nr of children
        /// there is no Attribute in database and so attribute set to result dataset is allways 0
        /// </summary>
        /// <param name="targetDataObject"></param>
        /// <param name="targetParentDataObject"></param>
        /// <param name="queryResult"></param>
        /// <param name="tag"></param>
        /// <returns>true if .children count tag</returns>
        private bool SetNrOfChildrenQueryTag(IDataObject targetDataObject, IDataObject targetParentDataObject, IDataObject queryResult, uint tag)
        {
            // Each count tag is mapped to how many levels below the counted object to look.
            // Patient counts use depths 1, 3 and 4, study counts 2 and 3, and the series count 1.
            // In study root, patient counts start from the result's parent.
            bool countResult = false;
            int hierarchicalPIIMDistance = 0;
            IDataObject parentDataObject = targetDataObject;

            switch (tag)
            {
                case DORLELIONativeModelTags.NR_OF_RELATED_PATIENT_STUDIES:
                case DORLELIONativeModelTags.NR_OF_RELATED_PATIENT_SERIES:
                case DORLELIONativeModelTags.NR_OF_RELATED_PATIENT_IMAGES:
                    // FindPatientRoot only on PATIENT_ROOT model
                    // FindStudyRoot if retrieve level is STUDY (and parent exist)
                    if (
                        (retrieveLevel == DORLELIONativeModelLevelIndexes.PATIENT_LEVEL && queryRootModel == DORLELIONativeModelLevelIndexes.PATIENT_ROOT)
                        ||
                        (retrieveLevel == DORLELIONativeModelLevelIndexes.STUDY_LEVEL && queryRootModel == DORLELIONativeModelLevelIndexes.STUDY_ROOT && targetParentDataObject != null)
                        )
                    {
                        if (queryRootModel == DORLELIONativeModelLevelIndexes.STUDY_ROOT)
                            parentDataObject = targetParentDataObject;

                        switch (tag)
                        {
                            case DORLELIONativeModelTags.NR_OF_RELATED_PATIENT_STUDIES:
                                if (supportNrOfPatientRelatedStudies)
                                {
                                    hierarchicalPIIMDistance = 1;
                                    countResult = true;
                                }
                                break;
                            case DORLELIONativeModelTags.NR_OF_RELATED_PATIENT_SERIES:
                                if (supportNrOfPatientRelatedSeries)
                                {
                                    hierarchicalPIIMDistance = 3;
                                    countResult = true;
                                }
                                break;
                            case DORLELIONativeModelTags.NR_OF_RELATED_PATIENT_IMAGES:
                                if (supportNrOfPatientRelatedInstances)
                                {
                                    hierarchicalPIIMDistance = 4;
                                    countResult = true;
                                }
                                break;
                        }
                    }
                    break;

                case DORLELIONativeModelTags.NUMBER_OF_STUDY_RELATED_SERIES:
                case DORLELIONativeModelTags.NUMBER_OF_STUDY_RELATED_INSTANCES:
                    if (retrieveLevel == DORLELIONativeModelLevelIndexes.STUDY_LEVEL)
                    {
                        switch (tag)
                        {
                            case DORLELIONativeModelTags.NUMBER_OF_STUDY_RELATED_SERIES:
                                if (supportNrOfStudyRelatedSeries)
                                {
                                    hierarchicalPIIMDistance = 2;
                                    countResult = true;
                                }
                                break;
                            case DORLELIONativeModelTags.NUMBER_OF_STUDY_RELATED_INSTANCES:
                                if (supportNrOfStudyRelatedInstances)
                                {
                                    hierarchicalPIIMDistance = 3;
                                    countResult = true;
                                }
                                break;
                        }
                    }
                    break;

                case DORLELIONativeModelTags.NUMBER_OF_SERIES_RELATED_INSTANCES:
                    if (retrieveLevel == DORLELIONativeModelLevelIndexes.SERIES_LEVEL && supportNrOfSeriesRelatedInstances)
                    {
                        hierarchicalPIIMDistance = 1;
                        countResult = true;
                    }
                    break;
            }

            // A failure while counting is logged (when logging is on) and leaves the count at
            // zero, so the tag is reported as not supported.
            int nrOfIndirectChildren = 0;
            if (countResult)
            {
                try
                {
                    nrOfIndirectChildren = GetNrOfIndirectChildren((IHierarchicalDataObject)parentDataObject, hierarchicalPIIMDistance);
                }
                catch (Exception ex)
                {
                    if (LogEvent.queryController.isOn)
                        Log.LogNonRecoverableError(LogEvent.queryController, "Failue in hierarchical children count for " + Tag.ToString(tag) + ": " + ex.GetType().FullName, ex);
                }
            }

            // Only positive counts are written. For example, a study with no series returns false,
            // the tag is left out, and the caller lowers the status.
            if (nrOfIndirectChildren > 0)
            {
                ((IDataObjectWriteAccess)queryResult).SetInt32(tag,
                    5,
                    9,
                    new int[] { nrOfIndirectChildren });
            }
            else
                countResult = false;


            return countResult;
        }
        /// <summary>
        /// Counts descendants exactly a given number of levels down. Depth 1 returns the direct
        /// child count; larger depths sum the counts over each child with the depth reduced by one.
        /// For example, an object whose two children have 3 and 1 children gives 4 at depth 2.
        /// </summary>
        private int GetNrOfIndirectChildren(IHierarchicalDataObject dataObject, int hierarchicalPIIMDistance)
        {
            if (hierarchicalPIIMDistance == 1)
                return dataObject.NumberOfChildren;

            hierarchicalPIIMDistance--;
            int nrOfChildren = 0;
            IList children = dataObject.Children;
            int count = children.Count;
            for (int child = 0; child < count; child++)
            {
                IHierarchicalDataObject childData = (IHierarchicalDataObject)children[child];
                nrOfChildren += GetNrOfIndirectChildren(childData, hierarchicalPIIMDistance);
            }
            return nrOfChildren;
        }

        private void RemovePPSSeries(IList queryResponse)
        {
            // Walking from the end lets RemoveAt run without shifting indexes that have not been
            // visited yet.
            for (int response = queryResponse.Count - 1; response >= 0; response--)
            {
                if (((IDataObject)queryResponse[response]).IsKindOfType("PPSSeries"))
                {
                    queryResponse.RemoveAt(response);
                }
            }
        }

        /// <summary>
        /// Walking backwards, the last entry in the list for each value of the tag read below is
        /// kept. Each earlier duplicate is removed, and its series-related instance count is added
        /// to the kept entry. For example, counts of 5 (kept) and 3 (duplicate) leave one entry
        /// with 8. Entries without that tag are never removed.
        /// </summary>
        private void RemoveDuplicateMixedSeries(IList queryResponse)
        {
            Dictionary<string, IDataObject> mixedPPSOriginalHash =
                new Dictionary<string, IDataObject>(5, StringComparer.Ordinal);

            for (int response = queryResponse.Count - 1; response >= 0; response--)
            {
                string[] values = ((IDataObjectReadAccess)queryResponse[response]).GetString(0x0020000Eu);

                if (values != null && values.Length > 0)
                {
                    if (mixedPPSOriginalHash.ContainsKey(values[0]))
                    {
                        int nrOfObjectsInSeries = DAIUtil.GetIntegerValue((IDataObject)queryResponse[response], DORLELIONativeModelTags.NUMBER_OF_SERIES_RELATED_INSTANCES);
                        int nrOfIndirectObjectsInSeries = DAIUtil.GetIntegerValue(mixedPPSOriginalHash[values[0]], DORLELIONativeModelTags.NUMBER_OF_SERIES_RELATED_INSTANCES);

                        // The summed count is written only when the total is positive; otherwise
                        // the kept entry's count is left as it was.
                        if ((nrOfObjectsInSeries + nrOfIndirectObjectsInSeries) > 0)
                        {
                            DAIUtil.SetIntegerStringValue(mixedPPSOriginalHash[values[0]],
                                DORLELIONativeModelTags.NUMBER_OF_SERIES_RELATED_INSTANCES,
                                nrOfObjectsInSeries + nrOfIndirectObjectsInSeries);
                        }
                        // duplicate Series Instance UID
                        queryResponse.RemoveAt(response);
                    }
                    else
                        mixedPPSOriginalHash[values[0]] = (IDataObject)queryResponse[response];
                }
            }
        }
    }
}
