using System;
using System.Text;
using System.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer;

using DIDTag = Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess.Tag;


namespace Zentevik.EvvaVex.Private.Connectivity.Repository.Performer
{
    /// <summary>
    /// This class is used to resolve UIDs into ROIDs for datasets that are lagging behind.
    /// </summary>
    internal sealed class UIDToROIDResolver : ISetProgressListener
    {
        #region private init
        
        private UIDToROIDResolver() // shouldn't be used;
        {
        }
        
        #endregion


        #region public init
        
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="connectionToUse">The connection to use to resolve and store datasets.</param>
        /// <param name="configEnabled">Whether to enable the resolve UID to ROID feature or not.</param>
        /// <exception cref="FailException">The connection supports none of the store interfaces.</exception>
        public UIDToROIDResolver(IDataRepositoryConnection connectionToUse, bool configEnabled)
        {
            bool isPlainOrAnnotateConstructionConnection = false;

            // Annotate construction counts only when both interfaces are present. With only one of
            // them, the connection is treated as unsupported for annotation.
            if (connectionToUse is IDataStoreAnnotateConstruction && connectionToUse is IDataAnnotateConstruction)
            {
                isPlainOrAnnotateConstructionConnection = true;
                hasAnnotateConstructionInterface = true;
                dataStoreAnnotateConstructionConnection = (IDataStoreAnnotateConstruction)connectionToUse;
                dataAnnotateConstructionConnection = (IDataAnnotateConstruction)connectionToUse;

                if (LogEvent.PMSUIDToROIDSolving.isOn)
                {
                    StringBuilder strBuilder = new StringBuilder();

                    strBuilder.Append("Supplied connection supports ")
                        .Append("IDataStoreAnnotateConstruction and ")
                        .Append("IDataAnnotateConstruction");

                    Log.LogInfo(LogEvent.PMSUIDToROIDSolving, strBuilder.ToString());
                }
            }

            // This check is independent of the one above. A connection may support both the plain
            // and the annotate store paths.
            if (connectionToUse is IDataStore)
            {
                isPlainOrAnnotateConstructionConnection = true;
                dataStoreConnection = (IDataStore)connectionToUse;

                if (LogEvent.PMSUIDToROIDSolving.isOn)
                {
                    string plainConnection = "Supplied connection supports IDataStore";

                    Log.LogInfo(LogEvent.PMSUIDToROIDSolving, plainConnection);
                }
            }

            // At least one store path must be available. Otherwise construction fails and no
            // resolver instance exists.
            if (!isPlainOrAnnotateConstructionConnection)
            {
                StringBuilder strBuilder = new StringBuilder();
                strBuilder.Append("Supplied connection does not support: ").Append("IDataStore or ")
                    .Append("IDataStoreAnnotateConstruction and: ")
                    .Append("IDataAnnotateConstruction");

                Log.LogInfo(LogEvent.PMSUIDToROIDSolving, strBuilder.ToString());
                throw new FailException(strBuilder.ToString());
            }
            
            // Resolving through the repository needs both this interface and the config flag.
            // Without the interface, this block is skipped and the field keeps the config flag.
            this.resolveUIDsToROIDsEnabled = configEnabled;
            if (connectionToUse is IDataDICOMUIDToROID)
            {
                if (configEnabled)
                {
                    this.resolveUIDsToROIDsEnabled = true;
                    dataDICOMUIDToROIDConnection = (IDataDICOMUIDToROID)connectionToUse;

                    if (LogEvent.PMSUIDToROIDSolving.isOn)
                    {
                        StringBuilder strBuilder = new StringBuilder();

                        strBuilder.Append("Supplied connection supports ")
                            .Append("IDataDICOMUIDToROID");

                        Log.LogInfo(LogEvent.PMSUIDToROIDSolving,
                                    strBuilder.ToString());
                    }
                }
                else
                {
                    this.resolveUIDsToROIDsEnabled = false;

                    if (LogEvent.PMSUIDToROIDSolving.isOn)
                    {
                        StringBuilder strBuilder = new StringBuilder();

                        strBuilder.Append("Supplied connection supports ")
                            .Append("IDataDICOMUIDToROID")
                            .Append(" but it's use is not enabled");

                        Log.LogInfo(LogEvent.PMSUIDToROIDSolving,
                                    strBuilder.ToString());
                    }
                }
            }
            
            // The queue is created last, after all validation. A constructor that throws leaves
            // nothing partly set up.
            this.toBeResolvedObjects = new ArrayList();
        }
        #endregion

        #region public methods

        /// <summary>
        /// Store a dataObject.
        /// </summary>
        /// <param name="dataObject">The dataObject to store.</param>
        /// <param name="parent"></param>
        /// <param name="persistentDataObject">The dataObject to store as IPersistentDataObject.</param>
        public void StoreObject(IDataObject dataObject, IPersistentDataObject parent,
                                ref IPersistentDataObject persistentDataObject)
        {
            // The plain path needs no extra interface check. CheckConnection only rejects annotate
            // use without the annotate interfaces.
            this.CheckConnection(false);

            this.dataStoreConnection.StoreObject(dataObject, parent, out persistentDataObject);

            // A null result means nothing was stored. The object is neither queued nor mapped, and
            // only a warning is logged.
            if (persistentDataObject != null)
            {
                if (LogEvent.PMSUIDToROIDSolving.isOn)
                {
                    StringBuilder strBuilder = new StringBuilder();

                    strBuilder.Append("Data object stored with ").Append("storeObject for roid: ")
                        .Append(persistentDataObject.ROID);

                    Log.LogInfo(LogEvent.PMSUIDToROIDSolving, strBuilder.ToString());
                }

                if (this.resolveUIDsToROIDsEnabled)
                {
                    // Queued before it is mapped, but both happen before resolving starts. Objects
                    // stored later in the same batch can still be found by references held in
                    // earlier ones.
                    if (this.MustBeResolved(persistentDataObject))
                    {
                        this.toBeResolvedObjects.Add(persistentDataObject);
                    }

                    // Every stored object is mapped, not only queued ones, because queued objects
                    // may refer to plain images.
                    this.AddToUidToRoidMap(persistentDataObject);
                }
            }
            else
            {
                Log.LogWarning(LogEvent.PMSUIDToROIDSolving, dataObject.Type + " can not be stored.");
            }
        }

        /// <summary>
        /// Store a collection of dataObjects.
        /// </summary>
        /// <param name="dataObjectCltn">The collection of dataObjects to store.</param>
        /// <param name="parent"></param>
        /// <param name="objectCltn">The collection of dataObjects to store as IPersistentDataObjects.</param>
        public void StoreObjects(IList dataObjectCltn, IPersistentDataObject parent, 
                                 ref IList objectCltn)
        {
            this.CheckConnection(false);

            // The caller's list may be supplied or null. When null, a new ordered collection is
            // created and handed back through the ref parameter.
            object tmpObjCltn = objectCltn;
            IOrderedCollection orderedColl = null;

            if (tmpObjCltn == null)
            { 
                orderedColl = Factory.CreateIOrderedCollection();
                objectCltn = orderedColl;
            }
            else if (tmpObjCltn is IOrderedCollection)
            {
                orderedColl = (IOrderedCollection)tmpObjCltn;
                tmpObjCltn = null;
            }
            else
            {
                StringBuilder strBuilder = new StringBuilder();
                strBuilder.Append("The supplied collection can not be updated, because ")
                    .Append("it does not implement IOrderedCollection.");

                throw new FailException(strBuilder.ToString());
            }

            StringBuilder msgBuilder = null;
            int cltnCount = dataObjectCltn.Count;

            // Each item is stored on its own. An "already present" failure is recorded and the
            // loop continues, so the remaining items are still stored.
            for (int cnt = 0; cnt < cltnCount; ++cnt)
            {
                IPersistentDataObject  tmpPersistentDataObject = null;

                try
                {
                    this.StoreObject((IDataObject)dataObjectCltn[cnt],
                        parent, ref tmpPersistentDataObject);

                    if (tmpPersistentDataObject != null)
                    {
                        // Only successfully stored objects are added, so the output can be shorter
                        // than the input list.
                        orderedColl.Add(tmpPersistentDataObject);
                    }
                }
                catch (OutAlreadyPresentException outAlreadyPresentExc)
                {
                    if (msgBuilder == null)
                    {
                        msgBuilder = new StringBuilder(outAlreadyPresentExc.Message);
                    }
                    else
                    {
                        msgBuilder.Append(SystemConstants.eol + 
                            outAlreadyPresentExc.Message);
                    }
                }
            }
            // All duplicate messages are reported together, one per line, after the whole batch
            // has been tried. Items that did store are already in the output collection and the
            // map.
            if (msgBuilder != null)
            {
                throw new OutAlreadyPresentException(msgBuilder.ToString());
            }
        }

        /// <summary>
        /// Store a dataObject under Annotate Construction.
        /// </summary>
        /// <param name="dataObject">The dataObject to store.</param>
        /// <param name="parent"></param>
        /// <param name="persistentDataObject">The dataObject to store as IPersistentDataObject.</param>
        public void StoreObjectAnnotateUnderConstruction(IDataObject dataObject,
                                                         IPersistentDataObject parent, 
                                                         ref IPersistentDataObject persistentDataObject)
        {
            // Fails when the connection lacks the annotate interfaces, before any store is
            // attempted.
            this.CheckConnection(true);

            this.dataStoreAnnotateConstructionConnection.
                StoreObjectAnnotateUnderConstruction(dataObject, parent, ref persistentDataObject);

            // Same bookkeeping as the plain store path: queue it if it needs resolving, then map
            // its UIDs.
            if (persistentDataObject != null)
            {
                if (LogEvent.PMSUIDToROIDSolving.isOn)
                {
                    StringBuilder strBuilder = new StringBuilder();

                    strBuilder.Append("Data object stored with ").
                        Append("storeObjectAnnotateUnderConstruction ").Append(" for roid: ")
                        .Append(persistentDataObject.ROID);

                    Log.LogInfo(LogEvent.PMSUIDToROIDSolving, strBuilder.ToString());
                }

                if (this.resolveUIDsToROIDsEnabled)
                {
                    if (this.MustBeResolved(persistentDataObject))
                    {
                        this.toBeResolvedObjects.Add(persistentDataObject);
                    }

                    this.AddToUidToRoidMap(persistentDataObject);
                }
            }
            else
            {
                Log.LogWarning(LogEvent.PMSUIDToROIDSolving, dataObject.Type + " can not be stored.");
            }
        }

        /// <summary>
        /// Store a collection of dataObjects under Annotate Construction.
        /// </summary>
        /// <param name="dataObjectCltn">The collection of dataObjects to store.</param>
        /// <param name="parent"></param>
        /// <param name="objectCltn">The collection of dataObjects to store as IPersistentDataObjects.</param>
        public void StoreObjectsAnnotateUnderConstruction(IList dataObjectCltn, 
                                                          IPersistentDataObject parent,
                                                          ref IList objectCltn)
        {
            this.CheckConnection(true);

            object tmpObjCltn = objectCltn;
            IOrderedCollection orderedColl = null;

            // Same collection handling as StoreObjects: a null list is replaced by a new ordered
            // collection, and any other type is rejected up front.
            if (tmpObjCltn == null)
            {
                orderedColl = Factory.CreateIOrderedCollection();
                objectCltn = orderedColl;
            }
            else if (tmpObjCltn is IOrderedCollection)
            {
                orderedColl = (IOrderedCollection)tmpObjCltn;
                tmpObjCltn = null;
            }
            else
            {
                StringBuilder strBuilder = new StringBuilder();
                strBuilder.Append("The supplied collection can not be updated, because ")
                    .Append("it does not implement IOrderedCollection.");

                throw new FailException(strBuilder.ToString());
            }

            StringBuilder msgBuilder = null;
            int cltnCount = dataObjectCltn.Count;

            // Duplicates are collected here the same way, so one duplicate item does not abort the
            // batch.
            for (int cnt = 0; cnt < cltnCount; ++cnt)
            {
                IPersistentDataObject tmpPersistentDataObject = null;

                try
                {
                    this.StoreObjectAnnotateUnderConstruction((IDataObject)dataObjectCltn[cnt],
                        parent, ref tmpPersistentDataObject);
                    if (tmpPersistentDataObject != null)
                    {
                        orderedColl.Add(tmpPersistentDataObject);
                    }
                }
                catch (OutAlreadyPresentException outAlreadyPresentExc)
                {
                    if (msgBuilder == null)
                    {
                        msgBuilder = new StringBuilder(outAlreadyPresentExc.Message);
                    }
                    else
                    {
                        msgBuilder.Append(SystemConstants.eol +
                                outAlreadyPresentExc.Message);
                    }
                }
            }
            if (msgBuilder != null)
            {
                throw new OutAlreadyPresentException(msgBuilder.ToString());
            }
        }

        /// <summary>
        /// Resolve the UIDs in the dataObjects to the corresponding ROIDs.
        /// </summary>
        /// <exception cref="FailException">Thrown if the resolving generates errors.</exception>
        public void ResolveUIDsToROIDs()
        {
            // Failures are collected rather than thrown at once, so every queued object gets its
            // attempt. Only the first failure is rethrown, wrapped, after the whole list has been
            // processed.
            Exception firstError = null;
            // The count is taken once, before the loop, and used only as the progress denominator.
            // With 4 objects the reported values are 0, 0.25, 0.5 and 0.75.
            int cntLst = this.toBeResolvedObjects.Count;

            // The loop bound reads Count on every pass, while the progress uses the cached cntLst.
            for (int cnt = 0; cnt < this.toBeResolvedObjects.Count; cnt++)
            {
                IDataObject dataObject = (IDataObject)this.toBeResolvedObjects[cnt];
                try
                {
                    this.ResolveDataObject(dataObject, ref firstError);
                }
                catch (Exception e)
                {
                    // A throw from one object is recorded and the loop moves on to the next
                    // object, so one bad object does not stop the rest.
                    this.HandleError("Resolve UID to ROID", dataObject, e, ref firstError);
                }

                if (this.progressListener != null)
                {
                    this.progressListener.ReportProgress((float)cnt / (float)cntLst);
                }
            }

            // When an error is thrown here, the queue is not cleared. The same objects stay queued
            // for a later call.
            if (firstError != null)
            {
                throw new FailException("Resolve UIDs to ROIDs failed", firstError);
            }

            // The queue is emptied only after a run with no recorded error.
            if (this.toBeResolvedObjects != null && toBeResolvedObjects.Count > 0)
            {
                this.toBeResolvedObjects.Clear();
            }
        }

        #endregion

        #region internal methods
        
        /// <summary> 
        /// Testing purposes. 
        /// </summary>
        internal void Reset()
        {
            // Clears the queued objects and the map, and drops every connection. The instance
            // cannot store again until it is rebuilt.
            if (this.toBeResolvedObjects != null)
                this.toBeResolvedObjects.Clear();

            if (this.uidToRoidMap != null)
                this.uidToRoidMap.Clear();

            this.dataStoreConnection = null;
            this.dataStoreAnnotateConstructionConnection = null;
            this.dataAnnotateConstructionConnection = null;
            this.dataDICOMUIDToROIDConnection = null;
        }

        #endregion

        #region private methods

        /// <summary>
        /// Return whether the stored object needs to be resolved getting called
        /// on resolveUIDsToRoIDs.
        /// </summary>
        /// <param name="dataObject">Data object to check.</param>
        /// <returns>Whether the stored object needs to be resolved.</returns>
        private bool MustBeResolved(IDataObject dataObject)
        {
            // Only these kinds carry references that are resolved later. Every other stored object
            // goes into the UID map only, so others can find it.
            return (this.IsPresentationState(dataObject) || this.IsVolumeSet(dataObject) ||
                    this.IsSeries(dataObject) || this.IsSRDocument(dataObject) ||
                    this.IsKOSDocument(dataObject));
        }

        /// <summary>
        /// Returns true for tags whose items may themselves contain the same sequence, so the walk
        /// descends into nested content of any depth.
        /// </summary>
        private bool IsRecursive(uint tag)
        {
            for (int cnt = 0; cnt < UIDToROIDResolver.recursiveTags.Length; cnt++)
            {
                if (UIDToROIDResolver.recursiveTags[cnt] == tag)
                {
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region private fields
        /// <summary>tags of the presentationState nested structures</summary>
        private static readonly uint[] presentationStateTags =
            {
                0x00283110, // 2634000
                0x0070005A, // 7340122
                0x00700001, // 7340033
                0x00700060, // 7340128
                0x2001106A, // 536940650
                0x2001106F, // 536940655
                0x20011069, // 536940649
                0x20011068, // 536940648
                0x2001106B, // 536940651
                0x20011079, // 536940665
                0x20011065  // 536940645
            };

        /// <summary>
        /// Tags of the SRDocument nested sequences.
        /// </summary>
        private static readonly uint[] SRDocumentTags =
            {
                0x0040A360, // 4236128
                0x0040A525, // 4236581
                0x0040A375, // 4236149
                0x0040A385  // 4236165
            };

        /// <summary>Tags for recursive resolving.</summary>
        private static readonly uint[] recursiveTags =
            {
                0x0040A730, // 4237104
            };
        #endregion

        #region public property



        /// <summary> Sets the ProgressListener. </summary>
        /// <value> The ProgressListener. </value>
        public IProgressListener ProgressListener
        {
            set { this.progressListener = value; }
        }
        #endregion


        #region private methods
        
        /// <summary>
        /// handle resolve for individual data objects.
        /// </summary>
        /// <param name="dataObject">The dataObject.</param>
        /// <param name="firstError">The first error.</param>
        private void ResolveDataObject(IDataObject dataObject, ref Exception firstError)
        {
            bool hasBeenResolved = false;
            int retryCount = 0;

            // Each pass resolves the references again and then saves. A WrongVersionException
            // reloads the object and loops, so the next pass starts from the repository's current
            // copy, with at most maxNRSaveRetries (10) attempts. Any other outcome ends the loop:
            // a save that succeeds, a save that fails another way, or nothing to resolve.
            while (!hasBeenResolved && retryCount < UIDToROIDResolver.maxNRSaveRetries)
            {
                // SRDocument is tested before KOSDocument, then PresentationState, VolumeSet and
                // Series. An object matching more than one kind is handled only by the first
                // branch that matches.
                if (this.IsSRDocument(dataObject))
                {
                    hasBeenResolved = this.ResolveSRorKOSDocument(dataObject, ref firstError);
                }
                else if (this.IsKOSDocument(dataObject))
                {
                    hasBeenResolved = this.ResolveSRorKOSDocument(dataObject,ref firstError);
                }
                else if (this.IsPresentationState(dataObject))
                {
                    hasBeenResolved = this.ResolvePresentationState(dataObject, ref firstError);
                }
                else if (this.IsVolumeSet(dataObject))
                {
                    hasBeenResolved = this.ResolveVolumeSet(dataObject, ref firstError); 
                }
                else if (this.IsSeries(dataObject))
                {
                    // A series has no nested sequence to walk, so its SOP reference sequence is
                    // read straight from the object itself.
                    hasBeenResolved = this.ResolveSOPReferences(dataObject, 0x00081140, 
                                                                ref firstError);
                }

                // Save only when at least one reference was written. If nothing matched, the
                // object is left untouched and no save is attempted.
                if (hasBeenResolved)
                {
                    try
                    {
                        ((IPersistentDataObject)dataObject).Save();
                    }
                    catch (WrongVersionException wrongVersionExc)
                    {
                        // Clearing the flag keeps the while loop going. ForceLoad below replaces
                        // the stale copy, so the next pass writes the ROIDs onto the fresh version
                        // before saving again.
                        hasBeenResolved = false;
                        retryCount++;

                        if (LogEvent.imageTransfer.isOn)
                        {
                            Log.LogInfo(LogEvent.imageTransfer, 
                                        "WrongVersion exception caught, retry attempt " +
                                        retryCount, wrongVersionExc); 
                        }

                        ((IPersistentDataObject)dataObject).ForceLoad();
                    }
                    catch (OutAlreadyPresentException outAlreadyPresentExc)
                    {
                        // something went wrong: the ROID was not added because it was already
                        // present.
                        Log.LogStackTrace(LogEvent.PMSUIDToROIDSolvingDebug, outAlreadyPresentExc);
                    }
                    catch (NotEnoughResourcesException notEnougResourcesExc)
                    {
                        Log.LogStackTrace(LogEvent.PMSUIDToROIDSolvingDebug, notEnougResourcesExc);
                    }
                    catch (InProtectedException inProtectedExc)
                    {
                        // protected records are not updated.
                        // log it but don't take action.
                        Log.LogStackTrace(LogEvent.PMSUIDToROIDSolvingDebug, inProtectedExc);
                    }
                    catch (Exception e)
                    {
                        // Unexpected save failures are logged and remembered in firstError.
                        // hasBeenResolved stays true, so the loop ends without a retry.
                        this.HandleError("UID to ROID resolving, save object", dataObject, e, ref firstError);
                    }
                }
                else
                {
                    // Nothing was resolved in this pass, for example because no referenced object
                    // has been stored yet. Marking it done ends the loop without saving.
                    hasBeenResolved = true;
                }
            }
        }

        /// <summary>
        /// Returns whether the dataObject is an SRDocument or not
        /// </summary>
        /// <param name="dataObject">dataObject to check</param>
        /// <returns>whether the dataObject is an SRDocument or not</returns>
        private bool IsSRDocument(IDataObject dataObject)
        {
            return (dataObject.IsKindOfType("SRDocument"));
        }

        /// <summary>
        /// Returns whether the dataObject is an KOSDocument or not
        /// </summary>
        /// <param name="dataObject">dataObject to check</param>
        /// <returns>whether the dataObject is an KOSDocument or not</returns>
        private bool IsKOSDocument(IDataObject dataObject)
        {
            return (dataObject.IsKindOfType("KOSDocument"));
        }

        /// <summary>
        /// Returns whether the dataObject is an PresentationState or not
        /// </summary>
        /// <param name="dataObject">dataObject to check</param>
        /// <returns>whether the dataObject is an PresentationState or not</returns>
        private bool IsPresentationState(IDataObject dataObject)
        {
            return (dataObject.IsKindOfType("PresentationState"));
        }

        /// <summary>
        /// Returns whether the dataObject is an VolumeSet or not
        /// </summary>
        /// <param name="dataObject">dataObject to check</param>
        /// <returns>whether the dataObject is an VolumeSet or not</returns>
        private bool IsVolumeSet(IDataObject dataObject)
        {
            return (dataObject.IsKindOfType("VolumeSet"));
        }

        /// <summary>
        /// Returns whether the dataObject is an Series or not
        /// </summary>
        /// <param name="dataObject">dataObject to check</param>
        /// <returns>whether the dataObject is an Series or not</returns>
        private bool IsSeries(IDataObject dataObject)
        {
            // A Series type qualifies, as does any object that has a series instance UID. In both
            // cases the object must also carry the SOP reference sequence, or there is nothing to
            // resolve.
            try
            {
                // if type is definitely Series then reference must be resolved.
                return (dataObject.IsKindOfType("Series") ||
                    // otherwise the object must carry a series instance UID (0020,000E)
                    dataObject.HasAttribute(0x0020000E)) &&
                    dataObject.HasAttribute(0x00081140);
            }
            catch (Exception e)
            {
                string errStr = "UIDToROIDResolver.IsSeries check failed, objecttype: " + dataObject.Type;

                // show me if this happens any time
                Log.LogFailed(LogEvent.PMSUIDToROIDSolving, errStr, e);
                // Rethrown as FailException. When reached from MustBeResolved, the store call that
                // just succeeded then fails to its caller.
                throw new FailException(errStr, e);
            }
        }


        /// <summary>
        /// Adding the roid and uids to the list of uids and roids.
        /// </summary>
        /// <param name="storedObject">The stored object to fill the list with.</param>
        private void AddToUidToRoidMap(IPersistentDataObject storedObject)
        {
            // The map is created lazily on the first store with resolving enabled, so it stays
            // null when resolving is off.
            if (this.uidToRoidMap == null)
            {
                // The initial capacity only presizes the table. It grows past this when more UIDs
                // are added.
                this.uidToRoidMap = new Hashtable(1535);
            }

            // The uidToRoidMap holds more than the SOPInstanceUIDs.

            // SOPInstanceUID
            this.AddToUidToRoidMap(storedObject, 0x00080018); 
            // SeriesInstanceUID
            if (((IDataObject)storedObject).IsKindOfType("Series"))
                this.AddToUidToRoidMap(storedObject, 0x0020000E); 
            // StudyInstanceUID
            if (((IDataObject)storedObject).IsKindOfType("Study"))
                this.AddToUidToRoidMap(storedObject,0x0020000D);                      
        }

        /// <summary>
        /// Adding the roid and uid of <paramref name="tag"/> to the list of uids and roids.
        /// </summary>
        /// <param name="storedObject">The stored object to fill the list with.</param>
        /// <param name="tag">The tag in the object to store in the list.</param>
        private void AddToUidToRoidMap(IPersistentDataObject storedObject, uint tag)
        {
            string uidSt = null;

            if (((IDataObject)storedObject).HasAttribute(tag))
            {
                uidSt = DAIUtil.GetStringValue((IDataObject)storedObject, tag);
            }

            // Objects without this UID attribute, or with no string value for it, are skipped
            // silently.
            if (uidSt == null)
                return;

            string tmpRoid = storedObject.ROID;
            
            if (tmpRoid != null)
            {
                // The indexer overwrites any existing entry. If two stored objects share a UID,
                // the last one stored wins.
                uidToRoidMap[uidSt] = tmpRoid;
            }
            else
            {
                StringBuilder strBuilder = new StringBuilder();
                strBuilder.Append("Stored Object with tag: ").Append(DIDTag.ToString(tag)).
                    Append(" has no ROID.");

                Log.LogWarning(LogEvent.PMSUIDToROIDSolving, strBuilder.ToString());
            }
        }

        /// <summary>
        /// Resolve the UIDs of the SRDocument.
        /// </summary>
        /// <param name="srdocument">The SRDocument.</param>
        /// <param name="firstError">The first error found.</param>
        /// <returns>Whether the srdocument has been resolved.</returns>
        private bool ResolveSRorKOSDocument(IDataObject srdocument,
                                            ref Exception firstError)
        {
            bool hasBeenResolved = false;

            // SR and KOS documents are resolved the same way. The flag is false because these
            // references carry no series UID to resolve at this level.
            if (this.ResolveSOPReferencesForDataObjectArray(srdocument, 0x0040A730,
                                                            0x00081199, false, ref firstError))
            {
                hasBeenResolved = true;
            }

            // Each call is made regardless of the earlier results, so every sequence is resolved.
            // The document counts as changed if any call succeeded.
            if (this.ResolveSOPReferencesForDataObjectArray(srdocument, 0x0040A370, 0x00081110, 
                                                            false, ref firstError))
            {
                hasBeenResolved = true;
            }

            // Also resolve the study instance UID of each referenced request.
            IDataObject[] doCollection = 
                DAIUtil.GetDataObjectArrayValue(srdocument, 0x0040A370);

            if (doCollection != null)
                for (int cnt = 0; cnt < doCollection.Length; ++cnt)
                {
                    // A study reference is looked up by its UID alone, so no class tag is passed
                    // (0) and the object type "Study" is given instead.
                    if (this.ResolveReference(doCollection[cnt], 
                                              0x0020000D, 
                                              0,
                                              "Study", 
                                              ref firstError))
                    {
                        hasBeenResolved = true;
                    }
                }

            // Each item of these nested sequences can carry both SOP references with series UIDs
            // and a study UID. Both kinds are resolved per item.
            for (int cnt = 0; cnt < SRDocumentTags.Length; cnt++)
            {
                doCollection = DAIUtil.GetDataObjectArrayValue(srdocument, 
                                                               SRDocumentTags[cnt]);

                if (doCollection != null)
                    for (int cnt2 = 0; cnt2 < doCollection.Length; ++cnt2)
                    {
                        if (this.ResolveSOPReferencesForDataObjectArray(doCollection[cnt2],
                                0x00081115, 0x00081199, true, ref firstError))
                        {
                            hasBeenResolved = true;
                        }

                        if (this.ResolveReference(doCollection[cnt2], 
                                                  0x0020000D, 
                                                  0,
                                                  "Study", 
                                                  ref firstError))
                        {
                            hasBeenResolved = true;
                        }
                    }
            }

            return hasBeenResolved;
        }

        /// <summary>
        /// Resolve the UIDs of the PresentationState.
        /// </summary>
        /// <param name="presentationState">The PresentationState.</param>
        /// <param name="firstError">The first error found.</param>
        /// <returns>Whether the presentationState has been resolved.</returns>
        private bool ResolvePresentationState(IDataObject presentationState,
                                              ref Exception firstError)
        {
            bool hasBeenResolved = false;

            // Only this first sequence resolves the series UID of each item. The vendor sequence
            // and the listed tags below resolve SOP references only.
            if (this.ResolveSOPReferencesForDataObjectArray(presentationState, 
                0x00081115, 0x00081140, true, ref firstError))
            {
                hasBeenResolved = true;
            }

            if (this.ResolveSOPReferencesForDataObjectArray(presentationState,
                0x2001106F, 0x20011073, false, ref firstError))
            {
                hasBeenResolved = true;
            }

            // Every tag in presentationStateTags is tried. A tag missing from the object yields
            // null and is skipped.
            for (int cnt = 0; cnt < presentationStateTags.Length; cnt++)
            {
                uint tag = presentationStateTags[cnt];

                if (this.ResolveSOPReferencesForDataObjectArray(presentationState, tag,
                                                                0x00081140, false, ref firstError))
                {
                    hasBeenResolved = true;
                }
            }

            return hasBeenResolved;
        }

        /// <summary>
        /// Resolve the UIDs of the VolumeSet.
        /// </summary>
        /// <param name="volumeset">The volumeset.</param>
        /// <param name="firstError">The first error found.</param>
        /// <returns>Whether the volumeset has been resolved.</returns>
        private bool ResolveVolumeSet(IDataObject volumeset,
                                      ref Exception firstError)
        {
            bool hasBeenResolved = false;
            IDataObject[] doCollection = null;

            // A volume set without this sequence has nothing to resolve and is reported as
            // unchanged.
            doCollection = DAIUtil.GetDataObjectArrayValue(volumeset, 
                0x200170A7);

            if (doCollection == null)
            {
                return false;
            }

            for (int cnt = 0; cnt < doCollection.Length; cnt++)
            {
                if (this.ResolveSOPReferencesForDataObjectArray(doCollection[cnt], 0x00081115,
                                                                0x00081140, true, ref firstError))
                {
                    hasBeenResolved = true;
                }
            }

            return hasBeenResolved;
        }

        /// <summary>
        /// Resolve the sopReferences for <paramref name="tmpDataObject"/>.
        /// </summary>
        /// <param name="tmpDataObject">The dataObject to resolve.</param>
        /// <param name="tag">The array DataObject tag.</param>
        /// <param name="sopReferencesTag">The sop references tag.</param>
        /// <param name="mustResolveSeriesUID">
        /// Whether the data object must resolve series UID.
        /// </param>
        /// <param name="firstError">The first error found.</param>
        /// <returns>Whether the dataObjectArrays have been resolved.</returns>
        private bool ResolveSOPReferencesForDataObjectArray(IDataObject tmpDataObject,
                                                            uint tag,
                                                            uint sopReferencesTag,
                                                            bool mustResolveSeriesUID, 
                                                            ref Exception firstError)
        {
            IDataObject[] tmpDataObjects = DAIUtil.GetDataObjectArrayValue(tmpDataObject, tag);

            // A missing sequence counts as nothing resolved. This is not an error.
            if (tmpDataObjects == null)
            {
                return false;
            }

            int dataObjectsCount = tmpDataObjects.Length;
            bool hasBeenResolved = false;

            for (int cnt = 0; cnt < dataObjectsCount; cnt++)
            {
                // The series UID of the item is resolved before its SOP references, so a single
                // item can gain both kinds of ROID.
                if (mustResolveSeriesUID &&
                    this.ResolveReference(tmpDataObjects[cnt],
                                          0x0020000E, 
                                          0, 
                                          "Series", 
                                          ref firstError))
                {
                    hasBeenResolved = true;
                }

                // For a recursive tag, the same sequence is looked up inside the item and walked
                // with the same reference tag. The series flag is dropped at the deeper levels.
                if ((this.IsRecursive(tag)) &&
                    this.ResolveSOPReferencesForDataObjectArray(tmpDataObjects[cnt], tag,
                    sopReferencesTag, false, ref firstError))
                {
                    hasBeenResolved = true;
                }

                if (this.ResolveSOPReferences(tmpDataObjects[cnt], sopReferencesTag,
                                              ref firstError))
                {
                    hasBeenResolved = true;
                }
            }
            return hasBeenResolved;
        }

        /// <summary>
        /// Resolve the SopReferences for <paramref name="tmpDataObject"/>.
        /// </summary>
        /// <param name="tmpDataObject">The dataObject to resolve.</param>
        /// <param name="tag">The sop reference tag.</param>
        /// <param name="firstError">The first error found.</param>
        /// <returns>Whether the dataObjects have been resolved.</returns>
        private bool ResolveSOPReferences(IDataObject tmpDataObject, uint tag,
                                          ref Exception firstError)
        {
            IDataObject[] tmpDataObjects = DAIUtil.GetDataObjectArrayValue(tmpDataObject, tag);

            if (tmpDataObjects == null)
            {
                return false;
            }

            int dataObjectsCount = tmpDataObjects.Length;
            bool hasBeenResolved = false;

            for (int cnt = 0; cnt < dataObjectsCount; cnt++)
            {
                // Each SOP reference item is resolved by its instance UID. Its class UID is used
                // only if the repository lookup is needed.
                if (this.ResolveReference(tmpDataObjects[cnt],
                                          0x00081155,
                                          0x00081150,
                                          null,
                                          ref firstError))
                {
                    hasBeenResolved = true;
                }
            }
            return hasBeenResolved;
        }

        /// <summary>
        /// Resolves the reference of a dataObject.
        /// </summary>
        /// <param name="tmpDataObject">The data object to resolve.</param>
        /// <param name="sopInstanceUidTag">The sop instance UID tag of the dataObject.</param>
        /// <param name="sopClassUidTag">The sop class UID tag of the dataObject.</param>
        /// <param name="objectType">The dataObject type.</param>
        /// <param name="firstError">The first error found.</param>
        /// <returns>Whether the reference has been resolved.</returns>
        private bool ResolveReference(IDataObject tmpDataObject,
                                      uint sopInstanceUidTag, uint sopClassUidTag,
                                      string objectType, ref Exception firstError)
        {
            string sopInstanceUidStr = this.GetSOPInstanceUID(tmpDataObject, sopInstanceUidTag);

            // Without a UID there is nothing to look up. GetSOPInstanceUID has already logged a
            // warning.
            if (sopInstanceUidStr == null)
            {
                return false;
            }

            // A one-element array lets ResolveViaDataDICOMUIDToROIDConnection return the ROID
            // beside the class UID it returns as its value.
            string[] roid = new string[1];
            string sopClassUidStr = null;

            // first find the referenced roid in the local 
            // hashtable.
            roid[0] = (string)this.uidToRoidMap[sopInstanceUidStr];
            
            // (local lookup is much faster than calling the database for each reference).
            if (roid[0] == null)
            {
                //get the referenced roid from the dataDICOMUIDToROID.
                if (this.dataDICOMUIDToROIDConnection != null)
                {
                    sopClassUidStr = this.ResolveViaDataDICOMUIDToROIDConnection(tmpDataObject, 
                                                                                 sopInstanceUidStr, 
                                                                                 sopClassUidTag, 
                                                                                 objectType, 
                                                                                 roid);
                }
                else
                {
                    if (LogEvent.PMSUIDToROIDSolving.isOn)
                    {
                        string tmpStr = "Not resolving via interface: SOPInstanceUID: " + 
                                                      sopInstanceUidStr + " has no roid.";

                        Log.LogInfo(LogEvent.PMSUIDToROIDSolving, tmpStr);
                    }
                }
            }

            bool hasBeenResolved = false;

            // if roid == null then referenced object is not in the repository yet (waiting for the object 
            // to arrive eg series is waiting for instance).
            if (roid[0] != null)
            {
                try
                {
                    // referenced_roid is a constraint applied to the beforementioned properties
                    ((IDataObjectWriteAccess)tmpDataObject).SetDataROID(0x10011002, 0x0011, -1, roid);
                    
                    hasBeenResolved = true;
                    
                    if (LogEvent.PMSUIDToROIDSolving.isOn)
                    {
                        Log.LogInfo(LogEvent.PMSUIDToROIDSolving,
                                    this.CreateMsgResolveReferencedRoid(roid[0], 
                                                                        sopInstanceUidStr,
                                                                        sopClassUidStr,
                                                                        sopClassUidTag));
                    }
                }
                catch (InConstraintException inConstExc)
                {
                    // This can happen when the referenced ROID is not an attribute 
                    // for this type of data object.
                    this.HandleError("Object probably does not have PIIM_REFERENCED_ROID attribute, Set DataROID", 
                                     tmpDataObject, inConstExc);
                }
                catch (Exception e)
                {
                    this.HandleError("Set DataROID", tmpDataObject, 
                                     e, ref firstError);
                }
            }
            else
            {
                if (LogEvent.PMSUIDToROIDSolving.isOn)
                {
                    Log.LogInfo(LogEvent.PMSUIDToROIDSolving,
                                CreateMsgResolveReferencedRoid(null, sopInstanceUidStr,
                                                               sopClassUidStr,
                                                               sopClassUidTag));
                }
            }


            return hasBeenResolved;
        }

        /// <summary>
        /// Gets the SOP Instance UID of the dataObject.
        /// </summary>
        /// <param name="tmpDataObject">The dataObject.</param>
        /// <param name="sopInstanceUidTag">The SOP Instance UID tag.</param>
        /// <returns>The SOP Instance UID.</returns>
        private string GetSOPInstanceUID(IDataObject tmpDataObject, uint sopInstanceUidTag)
        {
            string sopInstanceUidStr = DAIUtil.GetStringValue(tmpDataObject, sopInstanceUidTag);

            if (sopInstanceUidStr == null)
            {
                StringBuilder strBuilder = new StringBuilder();

                strBuilder.Append("No SOP Instance UID [").
                    Append(DIDTag.ToString(sopInstanceUidTag)).
                    Append("] contained in data object: ").Append(tmpDataObject.ToString());

                Log.LogWarning(LogEvent.PMSUIDToROIDSolving, strBuilder.ToString());
            }

            return sopInstanceUidStr;
        }

        /// <summary>
        /// Resolve via the dataDICOMUIDToROIDConnection.
        /// </summary>
        /// <param name="tmpDataObject">The data object the SOP relates to.</param>
        /// <param name="sopInstanceUidStr">The SOP Instance UID.</param>
        /// <param name="sopClassUidTag">The sop class UID tag.</param>
        /// <param name="objectType">The object type of the dataObject.</param>
        /// <param name="roid">The roid.</param>
        /// <returns>The SOP class UID.</returns>
        private string ResolveViaDataDICOMUIDToROIDConnection(IDataObject tmpDataObject,
            string sopInstanceUidStr, uint sopClassUidTag, string objectType, string[] roid)
        {
            string sopClassUidStr = null;

            try
            {
                IHierarchicalDataObject rootDataObject = 
                    ((IDataRepositoryConnection)this.dataDICOMUIDToROIDConnection).Root;

                // A non-zero class tag means lookup by class UID and instance UID. Zero means
                // lookup by object type, as used for study and series UIDs.
                if (sopClassUidTag != 0)
                {
                    sopClassUidStr = DAIUtil.GetStringValue(tmpDataObject, sopClassUidTag);

                    roid[0] = 
                        this.dataDICOMUIDToROIDConnection.
                        DicomUidToROIDRestrictedDomain(sopClassUidStr, 
                                                       sopInstanceUidStr,
                                                       rootDataObject);
                }
                else
                {
                    // A null type is only warned about. The lookup is still attempted with it.
                    if (objectType == null)
                    {
                        StringBuilder strBuilder = new StringBuilder();

                        strBuilder.Append("Resolving via interface: ").Append(" Object type: ").
                            Append("null").Append(" SOPInstanceUID: ").Append(sopInstanceUidStr);

                        Log.LogWarning(LogEvent.PMSUIDToROIDSolving, strBuilder.ToString());
                    }

                    roid[0] = this.dataDICOMUIDToROIDConnection.
                        DicomObjectTypeUidToROIDRestrictedDomain(objectType, sopInstanceUidStr,
                                                                 rootDataObject);
                }
            }
            catch (NotPresentException notPresentExc)
            {
                // this is ok, the referenced object may not be present yet.
                if (LogEvent.PMSUIDToROIDSolving.isOn)
                {
                    StringBuilder strBuilder = new StringBuilder();

                    strBuilder.Append("Resolving via interface: ").Append(" SOPInstanceUID: ").Append(sopInstanceUidStr)
                        .Append(" and SOPClassUID: ").Append(sopClassUidStr).Append(" have no roid");

                    Log.LogInfo(LogEvent.PMSUIDToROIDSolving, 
                                strBuilder.ToString(), notPresentExc);
                }
            }

            // The class UID is returned only so it can be logged. It is null in the object-type
            // path.
            return sopClassUidStr;
        }

        #region checker methods

        /// <summary>
        /// Check the correct DataRepository connection for the desired actions.
        /// </summary>
        /// <param name="onAnnotate">
        /// Whether this performer works on annotation or not (normal).
        /// Not on both.
        /// </param>
        private void CheckConnection(bool onAnnotate)
        {
            // Only annotate use without the annotate interfaces is rejected here. Plain use is not
            // checked at this point.
            if (!this.hasAnnotateConstructionInterface)
            {
                if (onAnnotate)
                {                    
                    StringBuilder strBuilder = new StringBuilder();

                    // Either both are supported or none is supported.
                    strBuilder.Append("Supplied connection does support: ")
                        .Append("IDataStoreAnnotateConstruction and: ")
                        .Append("IDataAnnotateConstruction ")
                        .Append("although it is not used with annotation or ")
                        .Append("IDataStore ").Append("although it is used with annotation");

                    FailException failException = new FailException(strBuilder.ToString());
                    Log.LogUserRecoverableError(LogEvent.PMSUIDToROIDSolving,
                        failException.Message, failException); failException.AlreadyLogged = true;
                    throw failException;
                }
            }
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// Get a string with the referenced Roid and the sop instance UID.
        /// </summary>
        /// <param name="referencedRoid">The referenced Roid.</param>
        /// <param name="sopInstanceUidStr">The SOP instance UID.</param>
        /// <param name="sopClassUidStr">The SOP class UID.</param>
        /// <param name="sopClassUidTag">The SOP class UID tag.</param>
        /// <returns>The message created as string.</returns>
        private string CreateMsgResolveReferencedRoid(string referencedRoid, 
            string sopInstanceUidStr,
            string sopClassUidStr,
            uint sopClassUidTag)
        {
            StringBuilder strBuilder = new StringBuilder();

            strBuilder.Append("Referenced roid ");

            if (referencedRoid == null)
            {
                strBuilder.Append("not ");
            }
            else
            {
                strBuilder.Append("[").Append(referencedRoid).Append("] ");
            }

            strBuilder.Append("resolved for SOPInstanceUID [").Append(sopInstanceUidStr)
                .Append("] and SOPClassUID [");

            // Class tag 0 means the lookup does not use a class UID, so the message says "Not
            // applicable." instead of "Not found.".
            if (sopClassUidTag != 0)
            {
                if (sopClassUidStr != null)
                {
                    strBuilder.Append(sopClassUidStr);
                }
                else
                {
                    strBuilder.Append("Not found.");
                }
            }
            else
            {
                strBuilder.Append("Not applicable.");
            }

            strBuilder.Append("]");

            return strBuilder.ToString();
        }

        /// <summary>
        /// Printing UID to ROID solving error messages.
        /// </summary>
        /// <param name="action">The action which is doing the resolving.</param>
        /// <param name="dataObject">The dataObject to resolve.</param>
        /// <param name="exception">The exception.</param>
        /// <param name="firstError">The first error found.</param>
        private void HandleError(string action, IDataObject dataObject, Exception exception, 
                                 ref Exception firstError)
        {
            this.HandleError(action, dataObject, exception);

            // Keeps only the earliest failure. Later ones are logged but do not replace it, so the
            // exception thrown at the end points to the first cause.
            if (firstError == null)
            {
                firstError = exception;
            }
        }

        /// <summary>
        /// Printing UID to ROID solving error messages.
        /// </summary>
        /// <param name="action">The action which is doing the resolving.</param>
        /// <param name="dataObject">The dataObject to resolve.</param>
        /// <param name="exception">The exception.</param>
        private void HandleError(string action, IDataObject dataObject, Exception exception)
        {
            // Placeholder used when the object is not persistent or reading its ROID throws.
            string roidStr = "<??>";

            if (dataObject is IPersistentDataObject)
            {
                try
                {
                    roidStr = ((IPersistentDataObject)dataObject).ROID;
                }
                catch (Exception)
                {
                    // getting the ROID is to support in-debug printing not for how
                    // the system works. Therefor no further exception has to be given
                    // to the user
                }

            }

            StringBuilder strBuilder = new StringBuilder(256);

            strBuilder.Append(action);
            strBuilder.Append("failed for ");
            // The ROID is passed through patient anonymization before it reaches the log.
            strBuilder.Append(PatientAnonymization.AnonymizePatientInfoForDeployment(roidStr));
            strBuilder.Append('(');
            strBuilder.Append(dataObject.Type);
            strBuilder.Append(')');

            if (exception != null)
            {
                strBuilder.Append(" Exception: ");
                strBuilder.Append(exception.Message);
            }

            Log.LogInfo(LogEvent.PMSUIDToROIDSolving, strBuilder.ToString(),
                        exception);
        }
        #endregion

        #endregion

        #region Declaration
        /// <summary>The maximum retries to fix WrongVersionException.</summary>
        private const int maxNRSaveRetries = 10;
        
        /// <summary>The SOP class UID tag value meaning not applicable.</summary>
        private const uint SOPClassUIDNotApplicable = 0x0;

        #region private fields

        /// <summary>
        /// Whether resolving UIDs to ROIDs is enabled.
        /// </summary>
        private bool resolveUIDsToROIDsEnabled = true;
        /// <summary>
        /// The to be resolved objects.
        /// </summary>
        private IList toBeResolvedObjects;

        /// <summary>
        /// Has Annotate Construction Interface.
        /// </summary>
        private bool hasAnnotateConstructionInterface;

        /// <summary>
        /// The data store connection to use.
        /// </summary>
        private IDataStore dataStoreConnection;

        /// <summary>
        /// The data store annotate construction connection to use.
        /// </summary>
        private IDataStoreAnnotateConstruction dataStoreAnnotateConstructionConnection;

        /// <summary>
        /// The data annotate construction connection to use.
        /// </summary>
        private IDataAnnotateConstruction dataAnnotateConstructionConnection;

        /// <summary>
        /// The data DICOM uid to ROID connection to use.
        /// </summary>
        private IDataDICOMUIDToROID dataDICOMUIDToROIDConnection;

        /// <summary> 
        /// Map of all uids to roid.
        /// </summary>
        private Hashtable uidToRoidMap;

        /// <summary>
        ///  The listener for resolving progress update. Can be null. </summary>
        /// <seealso cref="IProgressListener"/>
        private IProgressListener progressListener;
        #endregion


        #endregion
    }
}
