using System;
using System.Collections;
using System.Text;
using System.Threading;
using System.Globalization;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.InformationModels.Dicom;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Repository.Query;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using BaseLog = Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim
{
    /// <summary>
    /// Hierarchical DataQuery with view mode (Dicom)
    /// Root
    ///		Patient
    ///			Study
    ///				Examination
    ///					Series
    ///							Image
    /// 
    /// The structure depends on the View Mode: 
    ///   Patient Centric mode is the same mapping as above
    ///   Exam Centric mode is: 
    ///			Series is populated under the Root
    ///			Then Examination about the Series
    ///			Then Study about the Examination
    ///			Then Patient below the Study
    ///   
    /// </summary>
    public class PMSDICOMQueryController : QueryController, IDICOMPMSController, IViewMode
    {

        // Dual ViewMode. To find the parent of an image in Exam, both native9 and Web queries can be used.
        //  For Web: Series will have to be queried after the Exam
        //  For Native: The Exam ID will have to be captured from the Image header. This is done using OverLoad. 

        protected internal Hashtable parentsTodelegatorsMap;
        private bool examinationViaStudy;
        private bool examinationViaSeries;
        private bool patientViaStudy;
        private bool rootOnPatient;
        private Hashtable readonlyPatientsStudyOnly;
        private IOrderedCollection objectTypeQueryResult;
        protected internal IDataQueryExpressionFactory dataQueryExpressionFactory;
        protected internal IDataRepositoryConnection nativeReposConnection;
        protected internal IDataRepositoryConnection dorlelioReposConnection;
        protected internal IDataDictionary dorlelioDictionary;
        protected internal string objectType;
        protected internal bool modeFullAccess = false;
        protected internal IDataAccess fullAccessProvider = null;
        protected internal bool splitmixedSeries = false;

        /// <summary>
        /// The wait for a cancel reply is in milliseconds and read once per process. The default of
        /// 99999999 ms is about 27.8 hours.
        /// </summary>
        private static readonly int queryCancelWaitTime =
            Wall.RootGetInt("PMSDICOMQueryController", "queryCancelWaitTime", 99999999);

        /// <summary>
        /// Initializes a new instance of the PMSDICOMQueryController class.
        /// </summary>
        public PMSDICOMQueryController()
        {
        }

        /// <summary>
        ///This method is used to initialize the data controller
        /// </summary>
        /// <param name="dorlelioLevel">Dorlelio DataRepository</param>
        /// <param name="dorlelioConnection">Dorlelio DataRepositoryConnection</param>
        /// <param name="dataDictionary">Dorlelio DataDictionary</param>
        /// <param name="nativeLevel">Native DataRepository</param>
        /// <param name="nativeConnection">Native DataRepositoryConnection</param>					
        public virtual void Init(IDataRepository dorlelioLevel, IDataRepositoryConnection dorlelioConnection, IDataDictionary dataDictionary,
                                IDataRepository nativeLevel, IDataRepositoryConnection nativeConnection, IDataObject config)
        {
            if (LogEvent.query.isOn)
            {
                Log(LogEvent.query, $"{nameof(Init)}(...)");
            }

            dorlelioReposConnection = dorlelioConnection;
            dorlelioDictionary = dataDictionary;
            nativeReposConnection = nativeConnection;

            // base -> DataQueryController -> QueryController -> ControllerBase -> nativeConnection
            base.Init(nativeReposConnection);

            // For Active and Active Web Clients check whether Series are to be split for mixed Modalities. 
            // Used by View Series	 
            var value = DAIUtil.GetStringValue(config, 0x3001146Bu);
            // The comparison ignores case and culture, so "true" or "True" also enables splitting.
            // Any other value disables it, and a missing value leaves the current setting.
            if (value != null)
                splitmixedSeries = (string.Compare(value, "TRUE", true, CultureInfo.InvariantCulture) == 0);

            // The factory is built after base.Init, which sets the dictionary it uses.
            dataQueryExpressionFactory = new DataQueryExpressionFactory(dictionary);
        }


        /// <summary>
        /// This property gets a specific DataQueryExpression class that is the DORLELIO query expression enriched 
        /// with the corresponding persistent level query expression.
        /// </summary>
        public override IDataQueryExpressionFactory DataQueryExpressionFactory
        {
            get
            {
                // A new factory is returned on every read, built over the native expression
                // factory and the native connection.
                return new QueryExpressionFactory(dictionary, nativeQueryExpressionFactory, false, nativeReposConnection);
            }
        }

        /// <summary>
        /// Compute timeout for cancelquery
        /// </summary>
        protected override void WaitForCancel()
        {
            // Only DICOM query-model connections get a bounded wait. Other connections use the
            // base behaviour.
            if (this.nativeReposConnection is IDICOMQueryModels)
            {
                bool status = false;
                try
                {
                    // Monitor.Wait needs the caller to already hold the lock on this instance. It
                    // returns false when the timeout passes without a Pulse.
                    status = Monitor.Wait(this, queryCancelWaitTime);
                }
                catch (System.Threading.ThreadInterruptedException)
                {
                    //ignore
                }
                // When no answer arrives in time, the association is aborted and status is forced
                // to 0, so callers stop waiting on the query.
                if (!status)
                {
                    BaseLog.LogWarning(LogEvent.queryController,
                                    "Query SCP did not respond to the Cancel Request in Time. Aborting the association");
                    ((IDICOMDataRepositoryConnection)dorlelioReposConnection).Abort();
                    base.status = 0;
                    return;
                }
            }
            else
                base.WaitForCancel();
        }

        /// <summary>
        /// Iterate through the Domain collection and prepare each IHierarchicalDataObject
        /// </summary>
        /// <param name="dataQuery"> Dorlelio DataQuery </param>
        /// <param name="domain"> domain provided as IList argument in QueryPatient Services. Contains ReadOnly PMSDICOMPersistentDataObjectDecorator
        /// Normally only 1 exist. This is supposed to be a Filter.
        /// </param>
        /// <returns> IList of IDataQueryExpressionEvaluator </returns>
        protected override IList InitEvaluate(IDataQuery dataQuery, IList domain)
        {
            // Evaluation state such as parentsTodelegatorsMap and the view-mode flags is held in
            // fields, so evaluation is serialised on this instance. ClearEvaluate takes the same
            // lock.
            lock (this)
            {

                if (null == dataQuery)
                    throw new NotPresentException("Empty Query provided");
                Statistics.CountQueryRequest();

                // Kept for GetQueryResult, which filters the rebuilt results against the type the
                // application asked for, not the native type.
                objectType = dataQuery.ObjectType;

                // SetActiveRootModel method called conditionally
                if (this.nativeReposConnection is IDICOMQueryModels)
                    SetActiveRootModel(objectType, dataQuery, domain, (IDICOMQueryModels)this.nativeReposConnection);

                if ((null == dorlelioDictionary) || (false == dorlelioDictionary.HasObjectTypeDefinition(objectType)))
                    throw new NotPresentException("ObjectType " + objectType + " Unknown in DORLELIODictionary");

                // conversion of DORLELIO Query depending on requested Root Model
                var nativeObjectType = ConvertObjectType(dataQuery, objectType);
                // When the native dictionary cannot name the converted type, the DORLELIO type is
                // looked up as a private SOP class mapping. Only if no mapping exists is the query
                // rejected.
                if (dictionary is null || nativeObjectType is null || !dictionary.HasObjectTypeDefinition(nativeObjectType))
                {
                    string[] privSop = ((ISopTypeMapping)dorlelioDictionary).DataObjectTypeToSopClassUID(objectType);
                    if (privSop != null)
                    {
                        ChangeQueryForPrivateObject(dataQuery, privSop);
                        // PRIVATE is the pseudo type that GetObjectType and
                        // FindObjectTypeInHierarchy resolve back through the SOP class.
                        nativeObjectType = "PRIVATE";
                    }
                    else
                    {
                        throw new NotPresentException("ObjectType " + nativeObjectType + " Unknown by native repository");
                    }
                }
                // The query object is changed in place, so the caller's IDataQuery now carries the
                // native type.
                dataQuery.ObjectType = nativeObjectType;

                ConvertExaminationTags(dataQuery.SortAttributes);

                // A new map is made for every evaluation. GetReadOnlyParent fills it as results
                // are rebuilt so shared parents are decorated only once.
                parentsTodelegatorsMap = new Hashtable();
                IOrderedCollection delegatorDomain = null;
                int domainSize = 0;
                if (domain != null)
                {
                    domainSize = domain.Count;
                }

                if (domainSize > 0)
                {
                    IOrderedCollection tmpDelegatorDomain = Factory.CreateIOrderedCollection();
                    // view mode transform
                    bool tmpPatViaStudy = patientViaStudy;
                    // Reset so that only a root-typed domain entry turns patientViaStudy back on.
                    // A domain of decorated patients is expanded into their studies here, so the
                    // result must not be regrouped under patients again.
                    patientViaStudy = false;

                    for (int i = 0; i < domainSize; ++i)
                    {
                        object dataObject = domain[i];
                        if (dataObject is PMSDICOMPersistentDataObjectDecorator)
                        {
                            IHierarchicalDataObject delegatorObj = null;
                            string tmpType = ((IDataObject)dataObject).Type.ToUpper(CultureInfo.InvariantCulture);
                            // A patient decorator has no native counterpart under the study root
                            // model, so its child studies become the native domain and each maps
                            // back to its patient-level decorator.
                            if (tmpPatViaStudy && tmpType.Equals("PATIENT"))
                            // patients are above studies
                            {
                                IList tmpChildren = ((PMSDICOMPersistentDataObjectDecorator)dataObject).GetChildren();
                                int tmpChildrenSize = 0;
                                if (tmpChildren != null)
                                {
                                    tmpChildrenSize = tmpChildren.Count;
                                }
                                for (int j = 0; j < tmpChildrenSize; ++j)
                                {
                                    dataObject = tmpChildren[j];
                                    delegatorObj = ((PMSDICOMPersistentDataObjectDecorator)dataObject).Delegator;

                                    // Only children before the last one are added here; the last
                                    // child falls through to the shared add below the branch,
                                    // which registers the loop's final dataObject and delegator.
                                    // With one child the loop adds nothing and that child is still
                                    // added once there. With no children the shared add runs with
                                    // a null delegator.
                                    if ((j + 1) < tmpChildrenSize)
                                    {
                                        parentsTodelegatorsMap[delegatorObj] = dataObject;
                                        tmpDelegatorDomain.Add(delegatorObj);
                                    }
                                }
                            }
                            else if (tmpType.Equals("EXAMINATION"))
                            {
                                // An examination domain maps to its parent study in the native
                                // tree. Asking for Study or Patient inside it would need objects
                                // above the domain, so it is rejected.
                                if ((string.Compare("Study", objectType, true) == 0) || ((string.Compare("Patient", objectType, true) == 0)))
                                {
                                    string message = "ObjectType " + objectType + " above domain " + tmpType;
                                    if (LogEvent.query.isOn)
                                        Log(LogEvent.query, message);
                                    throw new NotPresentException(message);
                                }
                                // Examinations are pseudo objects in DICOM, so the native domain
                                // used is the delegator of the decorator's parent.
                                var tmpParent = (PMSDICOMPersistentDataObjectDecorator)((PMSDICOMPersistentDataObjectDecorator)dataObject).Parent;
                                delegatorObj = tmpParent.Delegator;
                            }
                            else
                            {
                                delegatorObj = ((PMSDICOMPersistentDataObjectDecorator)dataObject).Delegator;
                            }
                            // The map ties each native delegator to the read-only decorator the
                            // caller passed, so rebuilt results can reattach to that same
                            // decorator instead of getting a new one.
                            parentsTodelegatorsMap[delegatorObj] = dataObject;	// map delegated object to ReadOnlyParent
                            tmpDelegatorDomain.Add(delegatorObj);
                        }
                        else
                        {
                            // Anything that is not a read-only decorator must be a repository
                            // root, whose type ends in ROOT; other objects are refused.
                            string tmpType = ((IDataObject)dataObject).Type.ToUpper(CultureInfo.InvariantCulture);
                            // is of format <PersistenceLayer>:Root
                            if (!tmpType.EndsWith("ROOT"))
                                // if it is the OnePStore Root (or repository) it is OK
                                throw new NotPresentException($"Untrusted domain passed: {dataObject}");
                            // the domain is root of this data repository we have to Query internaly the domain
                            if (tmpPatViaStudy)
                                patientViaStudy = true;
                        }
                    }
                    delegatorDomain = tmpDelegatorDomain;
                }

                // now call the native data access query with respect to LimitQueryDepth...
                return delegatorDomain;
            }
        }

        /// <summary>
        /// This method is used by PMSDICOMQueryController to ensure that only the appropriate type of parents is
        /// returned when querying.  Normally is used Root->Patient->Study->Examination->Series->Image, but
        /// when there are mixed series, this model is not valid. 
        /// 
        /// This method is also generic enough to handle both new and old data stores.
        /// </summary>
        /// <param name="childrenType"> The type of objects to return </param>
        /// <param name="domain"> The parent of the objects needed </param>
        /// <returns> IList containing all of the objects of a certain type related to the parent given</returns>
        protected override IList GetChildren(string childrenType, IHierarchicalDataObject domain)
        {
            // if no children to find, or the type of objectify is not series, then nothing to do
            // right the way.
            if ((childrenType == null) || (!((IDataObject)domain).IsKindOfType("SERIES")))
                return base.GetChildren(childrenType, domain);

            // creates holder to be returned
            IOrderedCollection children = Factory.CreateIOrderedCollection();

            // get children of parent
            IList delegatorChildren = base.GetChildren(null, domain);

            // go through each child to see what type it is, and move it over to 
            // children if it is the correct type.  ChangeQuery is fed in the correct type.
            int delegatorAmount = 0;
            if (delegatorChildren != null)
            {
                delegatorAmount = delegatorChildren.Count;
            }
            for (int i = 0; i < delegatorAmount; i++)
            {
                IDataObject delegatorChildrenObj = (IDataObject)delegatorChildren[i];
                // Private children are compared by their resolved type, PRESENTATION or IMAGE,
                // rather than by PRIVATE.
                if (childrenType.Equals(GetObjectType(delegatorChildrenObj)))
                {
                    children.Add(delegatorChildrenObj);
                }
            }

            return children;
        }


        /// <summary>
        /// This method has been redefined for pseudo type created by PIIM.
        /// Right now this case occurs only for sopclass private: but we can do something more generic like 
        /// adding a private method that test if the type string is in a "native" form like XXXType,
        ///  and if it is just dealing with it as it is done for "PRIVATE"
        /// </summary>
        /// <param name="nativeObject"></param>
        /// <returns></returns>
        protected override string GetObjectType(IDataObject nativeObject)
        {
            string type = nativeObject.Type;
            // Ordinal comparison, so only the exact upper-case string PRIVATE is treated as a
            // pseudo type.
            if (!"PRIVATE".Equals(type))
            {
                // nominal case when DORLELIO type equals native type
                return type;
            }

            // in this case it's a pseudo type: i.e. a sopclass that we have mapped on an object type.
            // we have to call PIIM to get the real type, for instance if objectTYpe is private 
            // with sopclass = PR then it's a presentation, if
            // sopclass = ULTRASINGLEIMAGE the real type must be UltraSoundImage.
            var realType = PIIMUtils.ConvertTypeFromSOPClass(nativeObject, this.dorlelioDictionary, "PRIVATE");
            // Any other private SOP class whose resolved name contains IMAGE is reported as IMAGE.
            // All remaining ones keep PRIVATE.
            if (realType.Equals("PresentationState"))
                return "PRESENTATION";

            if (realType.ToUpper(CultureInfo.InvariantCulture).IndexOf("IMAGE") >= 0)
                return "IMAGE";
            return type;

        }

        /// <summary>
        /// This method is overloaded from PMSDICOMQueryController that searches a tree for a particular object.
        /// 
        /// This method also involves private SOPmapping to double check whether there's other types of objects
        /// to test for in case that the queryObjectType is "PRIVATE"
        /// </summary>
        /// <param name="hierarchObj"> The hierarchiblity to search </param>
        /// <param name="queryObjectType"> The type to search for in the hierarchy </param>
        /// <returns> A parent to the tree with </returns>
        protected override IHierarchicalDataObject FindObjectTypeInHierarchy(IHierarchicalDataObject hierarchObj, string queryObjectType)
        {
            if (hierarchObj == null)
            {
                return null;
            }

            string type = ((IDataObject)hierarchObj).Type;

            // Non-private objects use the generic hierarchy search.
            if (!"PRIVATE".Equals(type))
            {
                return DAIUtil.FindObjectTypeInHierarchy(hierarchObj, queryObjectType);
            }

            // in this case it's a pseudo type: i.e. a sopclass that we have mapped on an object type
            // we have to call PIIM to get the real type.
            type = GetObjectType((IDataObject)hierarchObj);

            // A private object that resolves to the requested type is itself the match. Otherwise
            // the search goes on from its parent, since the generic search would compare PRIVATE
            // literally.
            if ((type != null) && (type.Equals(queryObjectType)))
            {
                return hierarchObj;
            }
            else
            {
                // try with parent
                hierarchObj = hierarchObj.Parent;
                return DAIUtil.FindObjectTypeInHierarchy(hierarchObj, queryObjectType);
            }
        }


        /// <summary>
        /// Called to reconstruct logical model from queried Data Access
        /// </summary>
        /// <returns> IList containing all the data retrieved from the query </returns>
        protected override IList GetQueryResult()
        {
            IList result = base.GetQueryResult();
            // An empty native result yields null, not an empty list.
            if ((result == null) || (result.Count == 0))
            {
                if (LogEvent.query.isOn)
                {
                    Log(LogEvent.query, "EMPTY query result");
                }
                return null;
            }
            IOrderedCollection tmpResult = (IOrderedCollection)result;
            IOrderedCollection dorlelioResult = Factory.CreateIOrderedCollection();
            int size = tmpResult.Count;
            Statistics.CountQueryResult(size);
            for (int i = 0; i < size; ++i)
            {
                IHierarchicalDataObject delegatorObject = (IHierarchicalDataObject)tmpResult[i];

                // Each native result is wrapped in a read-only decorator that carries this
                // controller's full-access settings, native connection and mixed-series flag.
                PMSDICOMPersistentDataObjectDecorator readonlyChild = new PMSDICOMPersistentDataObjectDecorator(dorlelioDictionary, (IPersistentDataObject)delegatorObject);
                readonlyChild.FullAccessProvider = fullAccessProvider;
                readonlyChild.ModeFullAccess = modeFullAccess;
                readonlyChild.SetNativeConnection(nativeReposConnection);
                readonlyChild.SplitMixedSeries = splitmixedSeries;

                //hack for mixed series. With the old model only images have series hierarchy information
                //make sure we are not just after images
                bool toadd = true;
                // For these image kinds the native query can return objects of other kinds from
                // the same series. Those are still walked for hierarchy, but kept out of the
                // result.
                if (objectType.Equals("SFImage")
                    || objectType.Equals("MFImage")
                    || objectType.Equals("EMRImage")
                    || objectType.Equals("EnhancedSpectroscopy"))//Added for Spectroscopy difference
                {
                    toadd = readonlyChild.IsKindOfType(objectType);
                }
                if (toadd)
                {
                    dorlelioResult.Add(readonlyChild);
                }

                //define the pseudo hierarchy
                PMSDICOMPersistentDataObjectDecorator readonlyParent = null;
                bool ready = false;
                IHierarchicalDataObject nextParent = null;
                // This climbs from the result up through its native parents. It stops at the top
                // of the tree, or at a parent already decorated, which includes the domain
                // decorators.
                while (!ready)
                {
                    GetReadOnlyParent(readonlyChild, delegatorObject, out ready, out nextParent, out readonlyParent);
                    // A parent that cannot be read or is absent ends the climb for this result.
                    if (nextParent == null)
                    {
                        break;
                    }
                    delegatorObject = nextParent;

                    //hack for mixed images in a series
                    if ((readonlyParent.IsKindOfType("Study")) && (splitmixedSeries))
                    {
                        // Mixed series under a study are handled here so series of other kinds
                        // with the same series UID as a collected result are also returned.
                        bool hasMixedSeries = DICOMUtils.HasMixedSeries(readonlyParent.Delegator, true, true);
                        if (hasMixedSeries)
                        {
                            IList readonlyChildren = readonlyParent.GetChildren();
                            // Only the first child of the study is searched for matching series.
                            IList collectionOfChildren = ((IHierarchicalDataObject)readonlyChildren[0]).Children;
                            for (int c = 0; c < collectionOfChildren.Count; c++)
                            {
                                IHierarchicalDataObject hObj = (IHierarchicalDataObject)collectionOfChildren[c];
                                if ((((IDataObject)hObj).IsKindOfType(objectType)) &&
                                   (IsMixedTypeSeries(((IDataObject)hObj).Type)) && (BelongToSameSeries(dorlelioResult, hObj)))
                                {
                                    dorlelioResult.Add(hObj);
                                }
                            }
                        }
                    }
                    // Links the child under its decorated parent. The parent then becomes the
                    // child for the next level up.
                    readonlyParent.SetHierarchy(readonlyChild);
                    readonlyChild = readonlyParent;
                }
            }
            result = dorlelioResult;
            IList foundObjects = new ArrayList();

            // One decorated series can be reached from many image results, so series queries keep
            // only the first of each. The check is Contains on the list, so the cost grows with
            // the square of the count.
            if (objectType.EndsWith("Series"))
            {
                foreach (IHierarchicalDataObject hierarchObj in result)
                {
                    if (((IDataObject)hierarchObj).IsKindOfType(objectType))
                    {
                        if (!foundObjects.Contains(hierarchObj))
                        {
                            foundObjects.Add(hierarchObj);
                        }
                    }
                }
                result = foundObjects;
            }

            // Examinations were queried as studies. Each study's first child, its pseudo
            // examination, replaces it in the result.
            if ((examinationViaStudy))   // Eg. If objectType = Examination app used Study and Active Web Client used Patient as objectType. 
            {         //If Study Root is being queried with field #defines that returns examinations 
                //we have to manage the pseudo examination since this is not supported by the DICOM protocol.
                IOrderedCollection delegatorResult = Factory.CreateIOrderedCollection();
                for (int i = result.Count, j = 0; j < i; j++)
                {
                    IHierarchicalDataObject resultObj = (IHierarchicalDataObject)result[j];
                    try
                    {
                        // A study with no children raises NotPresentException, which is rethrown
                        // as FailException.
                        resultObj = (IHierarchicalDataObject)resultObj.Children[0];	// pseudo series
                    }
                    catch (NotPresentException exc)
                    {
                        // With Access it is possible to have study members without any series members
                        throw new FailException(exc.Message + " when getting Examination as child of Study.", exc);
                    }
                    delegatorResult.Add(resultObj);
                }
                result = delegatorResult;
            }

            // This is meta data - Examination could be queried with Series root
            if ((examinationViaSeries))                          //Just explanatory comment. Works on Series GUIDS.
            {
                // objectTypeQueryResult lives until ClearEvaluate, so an examination returned by
                // an earlier GetQueryResult in the same evaluation is not returned again.
                if (objectTypeQueryResult == null)
                {
                    // Is null first time queried
                    objectTypeQueryResult = Factory.CreateIOrderedCollection();
                }
                IOrderedCollection delegatorResult = Factory.CreateIOrderedCollection();
                for (int i = result.Count, j = 0; j < i; j++)
                {
                    IHierarchicalDataObject resultObj = (IHierarchicalDataObject)result[j];
                    try
                    {
                        resultObj = resultObj.Parent;
                    }
                    catch (NotPresentException exc)
                    {
                        throw new FailException(exc.Message + " when getting Examination as parent of Series.", exc);
                    }

                    // only add object once
                    if (objectTypeQueryResult.IndexOf(resultObj) == -1)
                    {                 // May return a multiple Study GUIDS mapped to single Examination GUID
                        objectTypeQueryResult.Add(resultObj);
                        delegatorResult.Add(resultObj);
                    }
                }
                result = delegatorResult;
            }

            // Under the study root model patients are not queried natively. They are built from
            // study attributes instead.
            if ((patientViaStudy))
            {
                result = ComposePatientsAboveStudyRootModel(result, dorlelioReposConnection, dorlelioDictionary, nativeReposConnection, modeFullAccess,
                    fullAccessProvider, objectType);
            }

            // allow query equal Root to work on Active Windows client            
            if (rootOnPatient)
            {
                IHierarchicalDataObject root = dorlelioReposConnection.Root;
                for (int i = 0; i < result.Count; i++)
                {
                    IHierarchicalDataObjectModify queryObject = (IHierarchicalDataObjectModify)result[i];
                    string queryObjectType = ((IDataObject)queryObject).Type;
                    if (queryObjectType != null)
                    {
                        if (queryObjectType.ToUpper(CultureInfo.InvariantCulture).EndsWith("STUDY"))
                        {   // since PatientRoot is queried with IDs of Study and Series and Image level while # defines are about Patient Level
                            queryObject = (IHierarchicalDataObjectModify)((IHierarchicalDataObject)queryObject).Parent;
                            queryObjectType = ((IDataObject)queryObject).Type;
                        }
                    }
                    // Only a patient with no parent is reattached; existing parents are left as
                    // they are.
                    if ((queryObjectType != null) && (queryObjectType.ToUpper(CultureInfo.InvariantCulture).EndsWith("PATIENT"))
                        && (((IHierarchicalDataObject)queryObject).Parent == null))  // This is SPECIAL. Since the Patient is logical not actual.
                    {
                        queryObject.Parent = root;
                    }
                }
            }

            // Changed to work with PatientRoot. In patientViaStudy case results is a PatientObject. Assigned to Root calls Presentation model work. Queried with GeneralSeries Gets all images.
            if (objectType.Equals("GeneralSeries"))
            {
                IOrderedCollection delegatorResult = Factory.CreateIOrderedCollection();
                int resultSize = result.Count;
                IHierarchicalDataObject resultObj = null;
                String resultObjSOPType = null;
                for (int i = 0; i < resultSize; i++)
                {
                    resultObj = (IHierarchicalDataObject)result[i];
                    // The value read is the Modality attribute, 0008,0060.
                    resultObjSOPType = DAIUtil.GetStringRepresentationOfValue((IDataObject)resultObj, 0x00080060u);

                    // A series without a modality value would throw here on ToUpper.
                    if (!resultObjSOPType.ToUpper(CultureInfo.InvariantCulture).Equals("SR") &&
                        !resultObjSOPType.ToUpper(CultureInfo.InvariantCulture).Equals("RT") &&
                        !resultObjSOPType.ToUpper(CultureInfo.InvariantCulture).Equals("KO"))

                        // Removes Dynamic Documents from the new Series Hierarchy
                        // Bug Comment : Because Dynamic Documents in hierarchy has old SRDOCUMENT.
                        // With new PIIM.dll Dynamic Documents have modality SR.
                        // The bug affects ECG, RT Objects, older RTDOSE and SR with new PIIM.dll
                        delegatorResult.Add(resultObj);
                }
                result = delegatorResult;
            }

            if (LogEvent.query.isOn)
            {
                Log(LogEvent.query, "Query result: "
                    + DataQueryUtil.GetStringResult(null, null, true, result, 80));
            }
            return result;
        }


        /////////////////////////////////
        // Private Methods
        /////////////////////////////////

        // view mode related methods
        /// <summary>
        /// Method <c>GetReadOnlyParent</c> Returns the hierarchy of parents of a queried Data Object.
        /// </summary>
        /// <param name="readonlyChild">IHierarchicalDataObject of whom the parents in persistent store will be retrieved</param>
        /// <param name="child">IHierarchicalDataObject of whom the Parent will be retrieved</param>  
        /// <param name="ready">Belongs to a Domain or not. Comes as false. After hierarchy constructed goes to True</param>
        /// <param name="nextParent">Next parent</param> 
        /// <param name="nextReadOnlyParent">Next read Only parent</param> 
        private void GetReadOnlyParent(PMSDICOMPersistentDataObjectDecorator readonlyChild,
                                       IHierarchicalDataObject child, out bool ready,
                                       out IHierarchicalDataObject nextParent, out PMSDICOMPersistentDataObjectDecorator nextReadOnlyParent)
        {
            bool contains = false;
            ready = false;
            nextParent = null;
            nextReadOnlyParent = null;
            try
            {
                // Reading Parent can throw NotPresentException. It is logged, and the method
                // returns with nextParent set to null.
                nextParent = child.Parent;
                if (nextParent == null)
                {
                    // Reaching the top ends the climb with nextParent set to null.
                    ready = true;
                    return;
                }
                contains = parentsTodelegatorsMap.ContainsKey(nextParent);
            }
            catch (NotPresentException nexc)
            {
                BaseLog.LogWarning(LogEvent.unknown, "DataObject is no longer in DataRepository: " + nexc.Message, nexc);
                nextParent = null;
                return;
            }

            nextReadOnlyParent = null;
            // For a parent seen for the first time a decorator is made and mapped. ready stays
            // false, so the caller keeps climbing from it.
            if (!contains)
            {
                nextReadOnlyParent = CreateReadOnlyParent(nextParent);
                parentsTodelegatorsMap[nextParent] = nextReadOnlyParent;

                //patch for mixed series support
                if ((splitmixedSeries) && (nextReadOnlyParent.IsKindOfType("Series")))
                {
                    // expected object type for this series                    
                    string expectedObjectType = GetSeriesObjectType(readonlyChild);
                    if (string.Compare(nextReadOnlyParent.Type, expectedObjectType, true, CultureInfo.InvariantCulture) != 0)
                    {
                        nextReadOnlyParent.IsMixedSeries = true;
                        nextReadOnlyParent.Type = expectedObjectType;
                    }
                }
            }
            else
            {
                bool contain = false;
                if (parentsTodelegatorsMap[nextParent] is PMSDICOMPersistentDataObjectDecorator)
                {
                    nextReadOnlyParent = (PMSDICOMPersistentDataObjectDecorator)parentsTodelegatorsMap[nextParent];

                    //patch for mixed series support
                    if ((splitmixedSeries) && (nextReadOnlyParent.IsKindOfType("Series")))
                    {
                        // expected object type for this series                    
                        string expectedObjectType = GetSeriesObjectType(readonlyChild);
                        // A mapped series whose type differs from this child's expected type gets
                        // a second decorator. The map entry for that native series becomes a list
                        // holding every typed variant.
                        if (string.Compare(nextReadOnlyParent.Type, expectedObjectType, true, CultureInfo.InvariantCulture) != 0)
                        {
                            IList readonlyCollection = new ArrayList();
                            readonlyCollection.Add(nextReadOnlyParent);
                            nextReadOnlyParent = CreateReadOnlyParent(nextParent);
                            nextReadOnlyParent.Type = expectedObjectType;
                            nextReadOnlyParent.IsMixedSeries = true;
                            readonlyCollection.Add(nextReadOnlyParent);
                            parentsTodelegatorsMap[nextParent] = readonlyCollection;
                        }
                    }
                }
                else
                {
                    // collection of mixed series

                    IList readonlyCollection = (IList)parentsTodelegatorsMap[nextParent];
                    string expectedObjectType = GetSeriesObjectType(readonlyChild);
                    for (int i = 0; i < readonlyCollection.Count; ++i)
                    {
                        PMSDICOMPersistentDataObjectDecorator mixedSerie = (PMSDICOMPersistentDataObjectDecorator)readonlyCollection[i];
                        if (string.Compare(expectedObjectType, mixedSerie.Type, true, CultureInfo.InvariantCulture) == 0)
                        {
                            nextReadOnlyParent = mixedSerie;
                            contain = true;
                            break;
                        }
                    }
                    if (!contain)
                    {
                        nextReadOnlyParent = CreateReadOnlyParent(nextParent);
                        nextReadOnlyParent.Type = expectedObjectType;
                        nextReadOnlyParent.IsMixedSeries = true;
                        readonlyCollection.Add(nextReadOnlyParent);
                        parentsTodelegatorsMap[nextParent] = readonlyCollection;
                    }
                }
                ready = true;
            }
        }

        private PMSDICOMPersistentDataObjectDecorator CreateReadOnlyParent(IHierarchicalDataObject delegatorParent)
        {
            PMSDICOMPersistentDataObjectDecorator readonlyParent = new PMSDICOMPersistentDataObjectDecorator(dorlelioDictionary, (IPersistentDataObject)delegatorParent);
            readonlyParent.FullAccessProvider = fullAccessProvider;
            readonlyParent.ModeFullAccess = modeFullAccess;
            readonlyParent.SetNativeConnection(nativeReposConnection);
            readonlyParent.SplitMixedSeries = splitmixedSeries;
            return readonlyParent;
        }

        private string GetSeriesObjectType(IHierarchicalDataObject leafObject)
        {
            // The series type is derived from the leaf's SOP Class UID, 0008,0016. The leaf must
            // be a PMSDICOMHierarchicalDataObjectDecorator.
            string sopClassUID = DAIUtil.GetStringValue((IDataObject)leafObject, 0x00080016u);
            return PIIMUtils.GetSeriesObjectType(((PMSDICOMHierarchicalDataObjectDecorator)leafObject).Dictionary, sopClassUID);
        }

        /// <summary>
        /// Used to find KO Series bunches
        /// </summary>
        /// <param name="readonlyChildren"></param>
        /// <param name="seriesObject"></param>
        /// <returns></returns>
        private bool BelongToSameSeries(IOrderedCollection readonlyChildren, IHierarchicalDataObject seriesObject)
        {
            if ((readonlyChildren == null) || (readonlyChildren.Count == 0))
                return false;

            bool sameSeries = false;
            // Series Instance UID, 0020,000E, is compared without regard to case. An empty
            // collection gives false.
            string seriesUID = DAIUtil.GetStringValue((IDataObject)seriesObject, 0x0020000Eu);
            for (int i = 0; i < readonlyChildren.Count; ++i)
            {
                string readonlyChildUID = DAIUtil.GetStringValue((IDataObject)(IHierarchicalDataObject)readonlyChildren[i], 0x0020000Eu);
                if (string.Compare(seriesUID, readonlyChildUID, true) == 0)
                {
                    sameSeries = true;
                    break;
                }
            }
            return sameSeries;
        }


        private bool IsMixedTypeSeries(string type)
        {
            // These are the only series types collected as extra matches when a study holds mixed
            // series. Matching is ordinal and case-sensitive.
            if ((string.Compare(type, "SCSeries") == 0) || (string.Compare(type, "EncapsulatedPDFSeries") == 0)
                || (string.Compare(type, "EmbeddedDocumentSeries") == 0) || (string.Compare(type, "RawDataSeries") == 0)
                || (string.Compare(type, "SpatialRegistrationSeries") == 0))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        protected override void ClearEvaluate()
        {
            lock (this)
            {
                // All per-evaluation state is dropped, including the dedupe list and the patients
                // built from study attributes.
                parentsTodelegatorsMap = null;
                objectTypeQueryResult = null;
                readonlyPatientsStudyOnly = null;
                base.ClearEvaluate();
            }
        }


        // IViewMode members
        /// <summary>
        /// This method is used by the application layer to set the Full Access Backdoor Data Access.
        /// </summary>
        protected internal virtual IDataAccess FullAccessProvider
        {
            set
            {
                fullAccessProvider = value;
                // Clearing the provider also turns off full access. Setting one does not turn it
                // on.
                if (fullAccessProvider == null)
                {
                    modeFullAccess = false;
                }
            }
        }

        /// <summary>
        /// This method is used to enable the controller to ignore if the QC flag has been set.
        /// </summary>
        public virtual bool ModeFullAccess
        {
            get
            {
                return modeFullAccess;
            }
            set
            {
                // Full access can only change while a provider is set. Without one, assignments
                // are ignored.
                if (fullAccessProvider != null)
                {
                    // only if enable
                    modeFullAccess = value;
                }
            }
        }


        // query conversion methods
        private string ConvertObjectType(IDataQuery dataQuery, string type)
        {
            // Every view-mode flag is reset on each conversion, so nothing from the last query
            // carries over.
            examinationViaStudy = false;
            examinationViaSeries = false;
            patientViaStudy = false;
            rootOnPatient = false;

            if ((this.nativeReposConnection is IDICOMQueryModels) && (((IDICOMQueryModels)this.nativeReposConnection).IsStudyRootModelActive))
                // patients are above studies
                patientViaStudy = true;

            string nativeObjectType = null;
            type = type.ToUpper(CultureInfo.InvariantCulture);
            // The input is upper-cased first, so every comparison below is against upper-case
            // literals.
            if (type.Equals("PATIENT"))
            {
                //query Patient only if PatientRoot Active
                if (patientViaStudy)
                {
                    // Under study root, patients come from study-level results and are regrouped
                    // later by ComposePatientsAboveStudyRootModel.
                    nativeObjectType = "STUDY";   //Break the Patient Root Model into Root and Study Model
                }
                else
                {
                    nativeObjectType = "PATIENT";
                }
                // rootOnPatient makes GetQueryResult attach the resulting patients to the DORLELIO
                // root.
                if (this.nativeReposConnection is IIntermediateQueryResult)
                {
                    rootOnPatient = true;
                }
            }
            else if (type.Equals("STUDY"))
            {
                nativeObjectType = "STUDY";
                if (patientViaStudy)
                {
                    rootOnPatient = true;
                }
            }
            else if (type.Equals("EXAMINATION"))
            {
                // The DICOM protocol has no examination level, so examinations are reached either
                // through series parents or through a study's pseudo child.
                if (this.nativeReposConnection is IIntermediateQueryResult)
                {
                    //If Series Root or Image Root Query then Use Series Root
                    nativeObjectType = "SERIES";
                    examinationViaSeries = true;
                }
                else
                {
                    //If Study Root or Patient Root Queries then Use Study Root
                    nativeObjectType = "STUDY";
                    examinationViaStudy = true;
                }
            }
            else if (type.EndsWith("SERIES"))
            {
                nativeObjectType = ConvertSeriesTypeToQuery(dataQuery, type);
            }
            else if ((type.EndsWith("IMAGE"))
                || (type.Equals("ENHANCEDSPECTROSCOPY"))  // ENH SPECTROSCOPY Missing
                || (type.Equals("PRESENTATIONSTATE"))
                || (type.Equals("SOFTCOPYPRESENTATIONSTATE"))
                || (type.Equals("SEGMENTATION"))
                || (type.StartsWith("SRDOCUMENT"))
                || (type.StartsWith("KOSDOCUMENT"))
                || (type.StartsWith("ECG"))
                || (type.ToUpper(CultureInfo.InvariantCulture).StartsWith("AMBULATORYECG"))
                || (type.ToUpper(CultureInfo.InvariantCulture).StartsWith("GENERALECG"))
                || (type.ToUpper(CultureInfo.InvariantCulture).StartsWith("HEMODYNAMIC"))
                || (type.ToUpper(CultureInfo.InvariantCulture).StartsWith("ONETWOLEADECG"))
                || (type.ToUpper(CultureInfo.InvariantCulture).StartsWith("RAWDATA"))
                || (type.ToUpper(CultureInfo.InvariantCulture).StartsWith("ENCAPSULATEDPDF"))
                || (type.ToUpper(CultureInfo.InvariantCulture).StartsWith("EMBEDDEDDOCUMENT"))
                || (type.ToUpper(CultureInfo.InvariantCulture).StartsWith("VOLUMESET"))
                || (type.ToUpper(CultureInfo.InvariantCulture).StartsWith("RTDOSE"))
                || (type.ToUpper(CultureInfo.InvariantCulture).StartsWith("RTPLAN"))
                || (type.ToUpper(CultureInfo.InvariantCulture).StartsWith("RTSTRUCTURESET"))
                || (type.ToUpper(CultureInfo.InvariantCulture).StartsWith("SPATIALREGISTRATION")))
            {
                nativeObjectType = ConvertImageTypeToQuery(dataQuery, type);
                if (this.nativeReposConnection is IIntermediateQueryResult)
                {
                    nativeObjectType = "IMAGE";
                }
            }
            else if ((type.EndsWith("FRAME")) || (type.EndsWith("ENHANCEDFRAME"))
                        || (type.EndsWith("VOXEL")) || (type.EndsWith("VolumeDefinition")))
            {
                throw new NotPresentException("Query not supported for ObjectType " + type);
            }
            // A type matching none of the branches returns null, which Init treats as unknown to
            // the native repository.
            return nativeObjectType;
        }

        private string ConvertSeriesTypeToQuery(IDataQuery dataQuery, string type)
        {
            string modality = null;
            string modality2 = null;
            string newType = "SERIES";
            // Plain and general series add no modality filter. SCSeries also skips the unknown
            // check, since it may have no modality.
            if (!type.Equals("SERIES") && !type.ToUpper(CultureInfo.InvariantCulture).Equals("GENERALSERIES"))
            {
                modality = DICOMSOPConstants.GetModalityValueFromSeries(type);
                if (string.Compare(type, "SCSERIES") != 0)
                {
                    if (modality != null)
                    {
                        // A value such as "A|B" becomes modality A and remainder B.
                        // ChangeQueryExpression ORs the remaining modalities.
                        int index = modality.IndexOf("|");
                        if (index != -1)
                        {
                            modality2 = modality.Substring(index + 1);
                            modality = modality.Substring(0, index);
                        }
                    }
                    else
                    {
                        throw new NotPresentException("Series ObjectType " + type + " Unknown in DORLELIO data repository");
                    }
                }
            }
            // Need to change either because of type change in view mode or to change SOPClass in case old native repository
            ChangeQueryExpression(dataQuery, modality, modality2, newType, null);
            return newType;
        }

        private string ConvertImageTypeToQuery(IDataQuery dataQuery, string type)
        {
            string modality = null;
            string modality2 = null;
            // The storage SOP class found here is also passed to ChangeQueryExpression, where it
            // adds SOP class alternatives to the filter.
            string sopClassUID = PIIMUtils.StorageSopClassForImageType(type);
            string newType = "IMAGE";
            if ((type.Equals("IMAGE")) || (type.Equals("SFIMAGE")) ||
                (type.Equals("MFIMAGE")))
            {
                // By default Image Pseudo Type that do not depend on modality info
            }
            else if (type.Equals("ENHANCEDSPECTROSCOPY"))  // ENH SPECTROSCOPY Missing
            {
                newType = "SPECTROSCOPY";
                modality = DICOMSOPConstants.GetModalityValueFromPiimObject(type);
            }
            else if (type.Equals("RAWDATA"))
                newType = "RAW DATA";
            else if (type.Equals("ENCAPSULATEDPDF"))
                newType = "ENCAP DOC";
            else if (type.Equals("RTDOSE"))
            {
                newType = "RT DOSE";
                modality = DICOMSOPConstants.GetModalityValueFromPiimObject(type);
            }
            else if (type.Equals("RTPLAN"))
            {
                newType = "RT PLAN";
                modality = DICOMSOPConstants.GetModalityValueFromPiimObject(type);
            }
            else if (type.Equals("RTSTRUCTURESET"))
            {
                newType = "RT STRUCTURE SET";
                modality = DICOMSOPConstants.GetModalityValueFromPiimObject(type);
            }
            else if (type.Equals("SPATIALREGISTRATION"))
            {
                newType = "REGISTRATION";
                modality = DICOMSOPConstants.GetModalityValueFromPiimObject(type);
            }
            else
            {
                modality = DICOMSOPConstants.GetModalityValueFromPiimObject(type);
                if (!string.IsNullOrEmpty(modality))
                {
                    int index = modality.IndexOf("|");
                    if (index != -1)
                    {
                        modality2 = modality.Substring(index + 1);
                        modality = modality.Substring(0, index);
                    }
                    if (modality.Equals("PR"))
                    {
                        newType = "PRESENTATION";
                    }
                    else if ((modality.Equals("HD")) || (modality.Equals("ECG")))
                    {
                        newType = "Waveform";
                    }
                    else if (modality.Equals("KO"))
                    {
                        newType = "KEY OBJECT DOC";
                    }
                    else if (modality.Equals("SR"))
                    {
                        newType = "SR DOCUMENT";
                    }
                }
                else
                {
                    // If there is neither a modality nor a SOP class, the type cannot be filtered.
                    // Null is returned, and Init then rejects the query.
                    if (string.IsNullOrEmpty(sopClassUID))
                    {
                        BaseLog.LogWarning(LogEvent.query, "Image ObjectType " + type + " Unknown in DORLELIO data repository");
                        return null;
                    }
                    else
                    {
                        // test on sopClassUID is more efficient
                        newType = null;
                    }
                }
            }
            // Need to change either because of type change in view mode or to change SOPClass in case old native repository
            ChangeQueryExpression(dataQuery, modality, modality2, newType, sopClassUID);
            return newType;
        }


        private void ChangeQueryExpression(IDataQuery dataQuery, string modality, string modality2, string type,
                                             string sopClassUID)
        {
            IDataQueryExpression expr = null;
            IString str = DataItemsFactoryUtil.CreateIString(null);
            if (modality != null)
            {
                str.Value = modality;
                expr = dataQueryExpressionFactory.Equals(0x00080060u, str);
                if (modality2 != null)
                {
                    modality = modality2;
                    int index = 0;
                    // This loop ORs each further modality after the first. For "B|C|D" it adds B,
                    // then C, then D, with the final pass using the whole remainder when no bar is
                    // left.
                    do
                    {
                        index = modality.IndexOf("|");
                        if (index != -1)
                        {
                            modality2 = modality.Substring(0, index);
                            modality = modality.Substring(index + 1);
                        }
                        else
                        {
                            modality2 = modality;
                        }
                        IString str2 = DataItemsFactoryUtil.CreateIString(null);
                        str2.Value = modality2;
                        IDataQueryExpression expr2 = dataQueryExpressionFactory.Equals(
                            0x00080060u, str2);
                        expr = dataQueryExpressionFactory.Or(expr, expr2);
                    }
                    while (index != -1);
                }
            }

            // Need to add an exclusion so we do not fetch PresentationsState as Images, and Images as Presentations
            // In the old Native repository images and presentations are the same object, so we have to think about
            // excluding one of this things depending are the sications
            else if ((String.Compare(type, "IMAGE", true) == 0) ||
                     (String.Compare(type, "ENHANCEDSPECTROSCOPY", true) == 0) ||//Added for Spectroscopy difference
                     (String.Compare(type, "SFImage", true) == 0) ||
                     (String.Compare(type, "MFImage", true) == 0))
            {
                modality = "PR";
                str.Value = modality;
                expr = dataQueryExpressionFactory.Equals(0x00080060u, str);
                expr = dataQueryExpressionFactory.Not(expr);
                string modality3 = "SR";
                IString str3 = DataItemsFactoryUtil.CreateIString(null);
                str3.Value = modality3;
                IDataQueryExpression expr3 = dataQueryExpressionFactory.Equals(0x00080060u, str3);
                expr3 = dataQueryExpressionFactory.Not(expr3);
                expr = dataQueryExpressionFactory.And(expr, expr3);
            }
            if (sopClassUID != null)
            {
                // Objects with no SOP Class UID are matched together with the modality filter. The
                // OR below also lets in any of the listed SOP classes.
                IDataQueryExpression exists = dataQueryExpressionFactory.Exists(0x00080016u);

                IDataQueryExpression notExists = dataQueryExpressionFactory.Not(exists);
                if (expr != null)
                {
                    expr = dataQueryExpressionFactory.And(expr, notExists);
                }
                else
                {
                    expr = notExists;
                }

                // SPECIAL CASE Includes a list of sopClassUID can use for Private Objects
                sopClassUID = sopClassUID + "|";
                int count = 0;
                while (true)
                {
                    int index = sopClassUID.IndexOf('|', count);
                    if (index < 0)
                        break;
                    string sopClass = sopClassUID.Substring(count, index - count);
                    count = index + 1;
                    IString str2 = DataItemsFactoryUtil.CreateIString(null);
                    str2.Value = sopClass;
                    IDataQueryExpression expr2 = dataQueryExpressionFactory.Equals(0x00080016u, str2);
                    // If expr is still null at this point, the first OR has a null left side.
                    expr = dataQueryExpressionFactory.Or(expr, expr2);
                }
            }
            AddExpression(dataQuery, expr);
        }

        /// <summary>
        /// Method <c>AddExpression</c> Adds a Query Sub-Expression to the DataQuery
        /// 
        /// Caveat: DataQuery.Expression.DataQueryExpression is the non-strict object.
        ///         Conversion needed using DataQueryExpressionFactory.
        /// </summary>
        /// <param name="dataQuery">The Data Query that is performed on the images</param> 
        /// <param name="exprToAdd">The expression to be added to the DataQuery</param>  
        private void AddExpression(IDataQuery dataQuery, IDataQueryExpression exprToAdd)
        {
            if (exprToAdd != null)
            {
                // get the data
                Expression tmpExpr = (Expression)dataQuery.Expression;

                IDataQueryExpression curExpr = tmpExpr.DataQueryExpression;
                IDataQueryExpression newExpr = null;
                // The new filter is ANDed with whatever the caller already supplied, so the
                // original conditions still apply.
                newExpr = dataQueryExpressionFactory.And(curExpr, exprToAdd);
                // convert to non-strict
                tmpExpr.DataQueryExpression = (IPkgDataQueryExpression)newExpr;
                if (LogEvent.queryRequest.isOn)
                    Log(LogEvent.queryRequest, dataQuery.ToString());
            }
        }


        // patientViaStudy private methods
        private IList ComposePatientsAboveStudyRootModel(IList studyRootCollection,
                                                   IDataRepositoryConnection dorlelioConnection, IDataDictionary dorlelioDictionary, IDataRepositoryConnection nativeConnection,
                                                   bool modeFullAccess, IDataAccess fullAccessProvider, string objectType)
        {
            if (readonlyPatientsStudyOnly == null)
            {
                readonlyPatientsStudyOnly = new Hashtable();
            }
            IList queryResult = studyRootCollection;
            for (int i = queryResult.Count, j = 0; j < i; j++)
            {
                IDataObject resultObj = (IDataObject)queryResult[j];
                // The study is found as the ancestor carrying Study Instance UID, 0020,000D. A
                // result with no such ancestor gets no patient.
                PMSDICOMPersistentDataObjectDecorator studyObject = (PMSDICOMPersistentDataObjectDecorator)DAIUtil.FindTagInHierarchy(resultObj, 0x0020000Du);
                // pure PatientRoot object must be persistent
                PMSDICOMPersistentDataObjectDecorator readonlyPatient = null;
                if (studyObject != null)
                {
                    bool saveShowAll = studyObject.ShowAllTags;
                    // Tag visibility is opened only long enough to read the patient attributes,
                    // then set back.
                    studyObject.ShowAllTags = true;
                    string patientID = DAIUtil.GetStringValue(studyObject, 0x00100020u);
                    string patientComposedName = DAIUtil.GetStringValue(studyObject, 0x00100010u);
                    // Patients are grouped by ID joined to name, so "12" with "Doe" becomes
                    // "12Doe". Concatenation never gives null, so "<NoID>" is never used, and a
                    // missing ID and name both give an empty key.
                    string registeredPatientID = patientID + patientComposedName;

                    if ((patientID == null) && (LogEvent.decorater.isOn))
                        BaseLog.LogInfo(LogEvent.decorater, "empty PatientID in " + studyObject);
                    if ((patientComposedName == null) && (LogEvent.decorater.isOn))
                        BaseLog.LogInfo(LogEvent.decorater, "empty PatientName in " + studyObject);
                    // in the very case the patient level is empty we agregate theses studies...
                    if (registeredPatientID == null)
                        registeredPatientID = "<NoID>";

                    studyObject.ShowAllTags = saveShowAll;

                    // ... with respect to this dummy parent
                    readonlyPatient = (PMSDICOMPersistentDataObjectDecorator)readonlyPatientsStudyOnly[registeredPatientID];
                    if (readonlyPatient == null)
                    {
                        // The patient decorator wraps the first study's native object, but its
                        // type is set to Patient and it hides tags outside that level.
                        readonlyPatient = new PMSDICOMPersistentDataObjectDecorator(dorlelioDictionary, (IPersistentDataObject)studyObject.Delegator);
                        readonlyPatient.FullAccessProvider = fullAccessProvider;
                        readonlyPatient.ModeFullAccess = modeFullAccess;
                        readonlyPatient.SetNativeConnection(nativeConnection);
                        readonlyPatient.Type = "Patient";
                        readonlyPatient.ShowAllTags = false;

                        readonlyPatient.AddChild(studyObject);

                        // Patient valid root must be the patient root...
                        try
                        {
                            IHierarchicalDataObject root = dorlelioConnection.Root;
                            // The patient is attached to the DORLELIO root only if that root is an
                            // IRootDataObject.
                            if (root is IRootDataObject)
                                readonlyPatient.Parent = root;
                        }
                        catch (NotPresentException nexc)
                        {
                            if (LogEvent.decorater.isOn)
                                BaseLog.LogInfo(LogEvent.decorater, "Invalid Parent in " + readonlyPatient, nexc);
                        }

                        studyObject.Parent = readonlyPatient;

                        // (cross query) (parent of study is patient)
                        // need .Delegator for the PMSDICOMPersistentDataObject in order for the pointers to work correctly
                        readonlyPatientsStudyOnly[registeredPatientID] = readonlyPatient;
                    }
                    else
                    {
                        // ... else parent had been created before
                        studyObject.Parent = readonlyPatient;
                        readonlyPatient.AddChild(studyObject);
                    }
                }
            }

            // For Patient queries each study is replaced by its patient, and each patient is
            // listed once across the whole evaluation.
            if ((objectType != null) && (0 == string.Compare("Patient", objectType, true)))
            {
                // get true Patient objects results
                if (objectTypeQueryResult == null)
                {
                    // Is null first time queried
                    objectTypeQueryResult = Factory.CreateIOrderedCollection();
                }
                IOrderedCollection tmpDataObjects = Factory.CreateIOrderedCollection();
                for (int i = queryResult.Count, j = 0; j < i; ++j)
                {
                    IHierarchicalDataObject resultObj = (IHierarchicalDataObject)queryResult[j];
                    try
                    {
                        resultObj = resultObj.Parent;   // Patient as parent of Study
                    }
                    catch (NotPresentException exc)
                    {
                        throw new FailException(exc.Message + " when getting Patient as parent of Study.", exc);
                    }
                    // only add object once
                    if (objectTypeQueryResult.IndexOf(resultObj) == -1)
                    {
                        objectTypeQueryResult.Add(resultObj);
                        tmpDataObjects.Add(resultObj);
                    }
                }
                queryResult = tmpDataObjects;
            }
            if (LogEvent.query.isOn)
            {
                Log(LogEvent.query, "Query result: "
                    + DataQueryUtil.GetStringResult(null, null, true, queryResult, 80));
            }
            return queryResult;
        }

        // expression methods
        private void ConvertExaminationTags(IList sortAttributes)
        {
            int size = 0;
            if (sortAttributes != null)
            {
                size = sortAttributes.Count;
            }
            for (int i = 0; i < size; i++)
            {
                IDataSortAttribute dataSortAttribute = (IDataSortAttribute)sortAttributes[i];
                uint tag = dataSortAttribute.Tag;
                uint examTag = DataQueryUtil.ConvertExaminationTag(tag);
                if (examTag != tag)
                {
                    dataSortAttribute.Tag = examTag;
                }
            }
        }

        private void ChangeQueryForPrivateObject(IDataQuery dataQuery, string[] sopClass)
        {
            IDataQueryExpression expr = null;
            for (int i = 0; i < sopClass.Length; i++)
            {
                IString str = DataItemsFactoryUtil.CreateIString(null);
                str.Value = sopClass[i];
                IDataQueryExpression expr2 = dataQueryExpressionFactory.Equals(
                              0x00080016u, str);
                // The SOP classes are ORed together. An empty array adds no expression.
                if (expr == null)
                {
                    expr = expr2;
                }
                else
                {
                    expr = dataQueryExpressionFactory.Or(expr, expr2);
                }
            }
            AddExpression(dataQuery, expr);
        }


        // in the case of study and patient, the application use object type as the querylevel. 

        private void SetActiveRootModel(string objectType, IDataQuery dataQuery, IList domain, IDICOMQueryModels queryModel)
        {
            // A Study query with no domain always uses the study root model.
            if (0 == String.Compare("STUDY", objectType, true))
            {
                if ((null == domain) || (0 == domain.Count))
                {
                    queryModel.ActiveRootModel = DicBasMN.SOPClassUID.StudyRootQueryRetrieveInformationModelFind_1_2_2_1;
                    return;
                }
            }

            //we were quering with no domain, we may need to switch model to have the exams. 
            IDataQueryExpression tmpExpr = dataQuery.Expression; // get the data
            IList requestedTags = ((IQueryExpression)tmpExpr).RequestedTags;
            int requestedLength = 0;
            if (requestedTags != null)
            {
                requestedLength = requestedTags.Count;
            }
            IDataObjectTypeDefinition studyObjectTypeDef = this.dorlelioDictionary.GetObjectTypeDefinition("Study");
            // The patient root model is the default. The study root model is chosen as soon as any
            // requested tag belongs to the Study definition.
            string rootModel = DicBasMN.SOPClassUID.PatientRootQueryRetrieveInformationModelFind_1_2_1_1;//default if most of the studytags are specified
            for (int i = 0; i < requestedLength; ++i)
            {
                string tagString = requestedTags[i].ToString();
                // Requested tags must print as decimal integers, or the parse throws
                // FormatException.
                uint tagUint = UInt32.Parse(tagString, CultureInfo.InvariantCulture);
                if (studyObjectTypeDef.HasAttributeDefinition(tagUint))
                {
                    rootModel = DicBasMN.SOPClassUID.StudyRootQueryRetrieveInformationModelFind_1_2_2_1;
                    break;
                }
            }
            queryModel.ActiveRootModel = rootModel;

        }

        private void Log(BaseLogEvent logEvent, string str)
        {
            if (logEvent.isOn)
            {
                StringBuilder strBuilder = new StringBuilder("PMSDICOMQueryController");
                strBuilder.Append(":");
                strBuilder.Append(str);
                BaseLog.LogInfo(logEvent, strBuilder.ToString());
            }
        }
    }
}
