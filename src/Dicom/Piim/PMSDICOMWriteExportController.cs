using System;
using System.Collections;
using System.Text;

using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.InformationModels.Dicom;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using System.Collections.Generic;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer;
using StringComparer = System.StringComparer;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim
{
    ///
    /// <summary>
    /// Controller for transforming between normalized and composite information.
    /// This code is used with non-EvvaVex repositories. Thus the normalized
    /// objects are later converted to vendor specific objects as deduced from
    /// the OpenDataSinkConnection parameter nativeReposConnection when
    /// converting. At this time the native data sink is unknown.
    /// </summary>
    ///
    public class PMSDICOMWriteExportController : IDICOMPMSController, ISetConnectionUsageContext, IConfiguration,
                                                 IInParamsConfiguration, IDataStore, IDataSinkConnection,
                                                 IConverterController, ISetProgressListener
    {
        #region PUBLIC METHODS

        /// <summary>
        /// Initializes an instance of PMSDICOMWriteExportController.
        /// </summary>
        /// <param name="dorlelioLevel">parameter not used.</param>
        /// <param name="dorlelioConnection">The connection to be used for accessing normalized data</param>
        /// <param name="dataDictionary">The dictionary containing the normalized object information.</param>
        /// <param name="nativeLevel">parameter not used.</param>
        /// <param name="nativeConnection">The native repository connection to be used</param>
        /// <param name="config">Config DO used when creating normalized objects</param>
        public virtual void Init(IDataRepository dorlelioLevel, IDataRepositoryConnection dorlelioConnection, IDataDictionary dataDictionary,
                                 IDataRepository nativeLevel, IDataRepositoryConnection nativeConnection, IDataObject config)
        {
            dorlelioReposConnection = dorlelioConnection;
            nativeReposConnection = nativeConnection;
            dorlelioDataDictionary = dataDictionary;
            // The native dictionary is only available when the native connection provides one.
            dicomDataDictionary = (nativeReposConnection is IGetDataDictionary)
                                      ? ((IGetDataDictionary)nativeReposConnection).Dictionary
                                      : null;
            configurationData = config;
            contextBroker = Broker.GetBroker(((IBrokerContext)dorlelioLevel).BrokerContext);

            IDataDictionary natDataDict = null;
            if (nativeReposConnection is IGetDataDictionary)
            {
                natDataDict = ((IGetDataDictionary)nativeReposConnection).Dictionary;
            }
            dorlelioDicomCodec = new PMSDICOMCodec(dorlelioDataDictionary, natDataDict, nativeReposConnection);
            ((IConfiguration)dorlelioDicomCodec).ConfigurationData = configurationData;
        }



        /// <summary>
        /// Sets the import context. The import context is necessary when working
        /// with DorlelioMib repositories which need to use the same file access objects
        /// when creating a composite as they used when reading the objects.
        /// </summary>
        /// <param name="targetDataRepository">An instance of a repository (not typed).</param>
        /// <param name="targetDataRepositoryConnection">The connection to use to access the repository.</param>
        /// <param name="targetConfigData">The context in the repository.</param>
        public virtual void SetACPImportContext(IDataRepository targetDataRepository,
                                                IDataRepositoryConnection targetDataRepositoryConnection,
                                                IDataObject targetConfigData)
        {
            ((ISetConnectionUsageContext)dorlelioDicomCodec).SetACPImportContext(targetDataRepository, targetDataRepositoryConnection, targetConfigData);
        }

        /// <summary>
        /// If the new repository is a DorlelioMib repository then the file access object
        /// will be needed when reading objects from this DorlelioMib repository.
        /// </summary>
        /// <param name="sourceDataRepository">An instance of a repository (not typed).</param>
        /// <param name="sourceDataRepositoryConnection">The connection to use to access the repository.</param>
        /// <param name="sourceConfigData">The context in the repository.</param>
        public virtual void SetACPExportContext(IDataRepository sourceDataRepository,
                                                IDataRepositoryConnection sourceDataRepositoryConnection,
                                                IDataObject sourceConfigData)
        {
            ((ISetConnectionUsageContext)dorlelioDicomCodec).SetACPExportContext(sourceDataRepository, sourceDataRepositoryConnection, sourceConfigData);
        }
        /// <summary>
        /// Sets the "transfer in progress" flag, possibility for effective transfer.
        /// </summary>
        /// <value>"true" if a transfer is ongoing.</value>
        public virtual bool TransferInProgress
        {
            set { ((ISetConnectionUsageContext)dorlelioDicomCodec).TransferInProgress = value; }
        }

        /// <summary>
        /// Used for stateful inter-request context sent in with each request.
        /// </summary>
        /// <value>Data to send to all the transfer objects.</value>
        /// <exception cref="Zentevik.EvvaVex.Public.Exceptions.VerificationException"> thrown when the stored
        /// information is invalid.
        /// </exception>
        public virtual IDataObject ConfigurationData
        {
            get { return configurationData; }
            set
            {
                configurationData = value;
                ((IConfiguration)dorlelioDicomCodec).ConfigurationData = configurationData;
            }
        }

        /// <summary>
        /// Used for inter-request context information sent in with the current request. 
        /// </summary>
        /// <value>Data to send to all the transfer objects.</value>
        /// <exception cref="Zentevik.EvvaVex.Public.Exceptions.VerificationException">is thrown when the transfered
        /// information is invalid.
        /// </exception>
        public virtual IDataObject InParamsData
        {
            set
            {
                inParamsData = value;
                // Null is stored here, but it is not forwarded to the codec, which keeps its
                // previous value.
                if ((inParamsData != null) && (dorlelioDicomCodec is IInParamsConfiguration))
                {
                    ((IInParamsConfiguration)dorlelioDicomCodec).InParamsData = inParamsData;
                }
            }
            get
            {
                return inParamsData;
            }
        }

        /// <summary>
        /// Stores the given normalized object, including all its children,
        /// in the target.
        /// </summary>
        /// <param name="dataObject">The normalized object to store.</param>
        /// <param name="parent">The parent object in target.</param>
        /// <param name="persistentDataObject">The persistent normalized object stored in target.</param>
        ///
        public virtual void StoreObject(IDataObject dataObject, IPersistentDataObject parent,
                                        out IPersistentDataObject persistentDataObject)
        {
            persistentDataObject = null;
            try
            {
                // Success and a duplicate both hand back the given object as the persistent
                // object. On a duplicate, the exception is rethrown afterwards.
                StoreOneObject(dataObject, parent);
                persistentDataObject = (IPersistentDataObject)dataObject;
            }
            catch (OutAlreadyPresentException)
            {
                // still need to return the object which was given
                persistentDataObject = (IPersistentDataObject)dataObject;
                throw;
            }
        }

        public virtual void StoreObjects(IList dataObjectCltn, IPersistentDataObject parent,
                                          out IList objectCltn)
        {
            // Duplicates count as stored and their messages are joined, one per line, into a
            // single exception thrown after the whole list is processed. Any other exception
            // leaves storeIndex short of the count, and the finally block logs how many were
            // stored.
            IOrderedCollection stored = Factory.CreateIOrderedCollection();
            objectCltn = stored;
            int maxIndex = dataObjectCltn.Count;
            int storeIndex = 0;
            try
            {
                StringBuilder outOfRangeMsg = null;
                
                for (int i = 0; i < maxIndex; i++)
                {
                    IDataObject oneToStore = (IDataObject)dataObjectCltn[i];
                    
                    try
                    {
                        StoreOneObject(oneToStore, parent);
                        stored.Add(oneToStore);
                        storeIndex++;
                    }
                    catch (OutAlreadyPresentException ex)
                    {
                        stored.Add(oneToStore);
                        storeIndex++;
                        if (outOfRangeMsg == null)
                        {
                            outOfRangeMsg = new StringBuilder(ex.Message);
                        }
                        else
                        {
                            outOfRangeMsg.Append(Environment.NewLine + ex.Message);
                        }
                    }
                }
                if (outOfRangeMsg != null)
                {
                    throw new OutAlreadyPresentException(outOfRangeMsg.ToString());
                }
            }
            finally
            {
                if (storeIndex != maxIndex)
                {
                    Log.LogUserRecoverableError(LogEvent.dorlelioCreate,
                                                "Only " + storeIndex +
                                                " of " + maxIndex +
                                                " objects have been stored.");
                }
            }
        }

        /// <summary>
        /// Sets the ProgressListener of DataSinkObject.
        /// </summary>
        /// <value>ProgressListener</value>
        public virtual IProgressListener ProgressListener
        {
            set
            {
                // Trackers that do not support delayed progress are dropped, so single-frame
                // batches then run without progress notifications.
                tracker = null;

                if (value is ITransferProgressTracker)
                {
                    tracker = (ITransferProgressTracker)value;
                }
            }
        }
        #endregion //PUBLIC METHODS

        #region INTERNAL METHODS

        /// <summary>
        /// Sets the flag to indicate whether a Conversion from Multi Frame to Single Frame is required.
        /// </summary>
        /// <param name="isRequired">Flag to indicate whether the Conversion MultiFrame to SingleFrame is required</param>
        public virtual void ConversionRequired(bool isRequired)
        {
            mfConversionRequired = isRequired;
        }
        #endregion //INTERNAL METHODS

        #region PRIVATE METHODS

        private void StoreOneObject(IDataObject dataObject, IPersistentDataObject parent)
        {
            if (dataObject == null)
            {
                // A null object marks the end of a store sequence. It flushes whatever is still
                // collected, and any duplicate found during that flush is rethrown.
                TryPushToNative(null, DataSinkTransferControl.I_STORE);
                if (outAlreadyExceptionCaught != null)
                {
                    // whole dataobject[] has not been stored
                    throw outAlreadyExceptionCaught;
                }
                return;
            }
            
            if (rootForStore == null)
            {
                rootForStore = CreateTemporaryRoot();
            }
            AsNode parentNode = GetParentFromTree(parent);
            if (parentNode == null)
            {
                throw new NotPresentException("StoreObject: given parent not in repository.");
            }
            
            String parentType = parentNode.Object.Type;
            String objectType = dataObject.Type;
            IDataObjectTypeDefinition objectDef = null;
            // A null or "FOREIGN" type is checked as an Image when foreign objects are supported
            // in the configuration. Otherwise the type is looked up as given.
            if ((objectType == null) || (String.Compare(objectType, "FOREIGN", true) == 0))
            {
                if (Wall.RootGetBoolean("supportForeignObjects", false))
                {
                    objectDef = dorlelioDataDictionary.GetObjectTypeDefinition("Image");
                }
                else
                {
                    objectDef = dorlelioDataDictionary.GetObjectTypeDefinition(objectType);
                }
            }
            else
            {
                objectDef = dorlelioDataDictionary.GetObjectTypeDefinition(objectType);
            }
            
            // An object type without a declared parent must be stored directly under the temporary
            // root.
            IDataObjectTypeDefinition parentDef = objectDef.Parent;
            String parTypName;
            if (parentDef != null)
            {
                parTypName = parentDef.Name;
            }
            else
            {
                parTypName = rootForStore.Object.Type;
            }
            bool ok = (String.Compare(parTypName, parentType, true) == 0);
            
            /*   type ok, without type inheritance, check super of parent  */
            if (!ok &&
                (parTypName != null) && (parentType != null))
            {
                // First the super types of the declared parent type are compared with the actual
                // parent type by name. After that, the actual parent object is asked whether it is
                // a kind of the declared parent type.
                while ((!ok) && (parentDef != null))
                {
                    parentDef = parentDef.Super;
                    if (parentDef != null)
                    {
                        parTypName = parentDef.Name;
                        ok = (String.Compare(parTypName, parentType, true) == 0);
                    }
                }
            }
            
            /*   still not OK, check inheritance   */
            if ((!ok) && (parent != null))
            {
                parentDef = objectDef.Parent;
                ok = ((parentDef != null) &&
                        (((IDataObject)parent).IsKindOfType(parentDef.Name)));
            }
            
            /*   there is a problem       */
            if (!ok)
            {
                throw new FailException("StoreObject: object type '" + ((objectType == null)
                                                ? "<null>"
                                                : objectType) +
                                        "' not allowed for parent type '" + ((parentType == null)
                                                ? "<root>"
                                                : parentType) + "'.");
            }
            
            /*   Continue to insert the object in the tree of objects    
            using a truly normalized object.                       */
            
            IDataAttributeValue[] keys = null;
            uint[] keyAttrs = null;
            try
            {
                // Objects without key attributes get no duplicate check. A missing-key lookup is
                // ignored on purpose.
                keys = PIIMUtils.GetKeyAttributes(dataObject, ((IGetDataDictionary)dataObject).Dictionary,
                                                  out keyAttrs);
            }
            catch (NotPresentException) {}
            
            // Duplicates are detected only among the children already recorded under the same
            // parent node in this session.
            if ((keys != null) &&
                (ObjectAlreadyPresent(parentNode, keys, keyAttrs)))
            {
                StringBuilder keyTagAndValue = new StringBuilder("");
                for (int i = 0; i < keys.Length; i++)
                {
                    keyTagAndValue.Append(" " + keys[i].ToString());
                }
                throw new OutAlreadyPresentException("StoreObject: given '" + objectType +
                                                     "' with" + keyTagAndValue +
                                                     " already in repository.");
            }
            
            
            
            AsNode currentOnNat = new AsNode(dataObject);
            currentOnNat.Parent = parentNode;
            bool doneItself = (TryPushToNative(currentOnNat, DataSinkTransferControl.I_STORE) != null);
            if (outAlreadyExceptionCaught != null)
            {
                throw outAlreadyExceptionCaught;
            }
            
            // Objects consumed by the native push are not kept in the tree. Only objects still
            // needed as parents or collected for later conversion are added.
            if (doneItself == false)
            {
                parentNode.AddChild(currentOnNat);
            }
            if (LogEvent.dorlelioCreate.isOn)
            {
                Log.LogInfo(LogEvent.dorlelioCreate, objectType + "-object has been stored.");
            }
        }

        private AsNode ParentInTree(AsNode treeRoot, IDataObject anObject)
        {
            if (treeRoot.Object == anObject)
            {
                return treeRoot;
            }
            IList children = treeRoot.Children;
            if (children != null)
            {
                int count = children.Count;
                for (int i = 0; i < count; i++)
                {
                    AsNode node = (AsNode)children[i];
                    AsNode found = ParentInTree(node, anObject);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return null;
        }

        private AsNode GetParentFromTree(IPersistentDataObject anObject)
        {
            // A null parent or the repository root maps to the temporary root.
            if ((anObject == null) || (anObject == dorlelioReposConnection.Root))
            {
                return rootForStore;
            }
            else
            {
                // the parent has not been stored yet, according to the sequence number ?
                AsNode found = ParentInTree(rootForStore, anObject);
                // A parent that was not pushed in this session is a source object. It is loaded,
                // and its ancestor chain is recreated in the tree recursively up to the root, so
                // that later children can find it.
                if (found == null)
                {
                    //the "parent" given by the user is an object a the source.

                    anObject.Load();
                    IPersistentDataObject persistentParent = (IPersistentDataObject)((IHierarchicalDataObject)anObject).Parent;
                    AsNode parent = GetParentFromTree(persistentParent);

                    found = new AsNode(anObject);
                    found.Parent = parent;
                    parent.AddChild(found);
                }
                return found;
            }
        }

        private bool ObjectAlreadyPresent(AsNode parentObject, IDataAttributeValue[] attributes, uint[] attributesTags)
        {
            IList children = parentObject.Children;
            if (children != null)
            {
                int count = children.Count;
                for (int i = 0; i < count; i++)
                {
                    IDataObject oneChild = ((AsNode)children[i]).Object;
                    if (PIIMUtils.HasEqualAttributeValues(oneChild, attributes, attributesTags))
                    {
                        return true;
                    }
                }
            }
            return false;
        }



        /// <summary>
        /// Adds a DataObjects to the repository or removes all already stored dataObjects.
        /// As an example a dataObject with sequence number 4 is stored as shown here:
        /// Sequence number for parent object
        /// '0':  Provide the dataObject and a arbitrary value for transferControl, which is not used.
        /// Set transferControl to I_START
        /// '1':  Provide the dataObject with sequence number 1 set transferControl to I_CONTINUE
        /// '2':  Provide the dataObject with sequence number 2 set transferControl to I_CONTINUE
        /// '3':  Provide the dataObject with sequence number 3 set transferControl to I_CONTINUE
        /// '4':  Provide the dataObject with sequence number 4 set transferControl to
        /// I_LAST_OBJECT or I_SKIP_ON_I_LAST. The setting to I_SKIP_ON_I_LAST instructs the data sink to skip a
        /// object of type Image.
        /// In the case the controller do not abort you are still able to store the remaining dataObject.
        /// Even if some dataObjects do not fit into the repository.
        /// </summary>
        /// <param name="dataObject">The dataObject to store or null for a failed store.</param>
        /// <param name="parentSequenceNumber">The parents sequence wich is not 0 if the dataObject has a parent,
        /// which is stored already.</param>
        /// <param name="transferControl">Describes where the dataObject should be placed in the hierarchical tree.</param>
        public virtual void PushObject(IDataObject dataObject, int parentSequenceNumber, int transferControl)
        {
            // For CONTINUE or LAST, a null object flushes pending collections. LAST also ends the
            // transfer, so a new START is accepted afterwards.
            if (transferControl == DataSinkTransferControl.I_CONTINUE ||
                transferControl == DataSinkTransferControl.I_LAST_OBJECT)
            {
                if (dataObject == null)
                {
                    TryPushToNative(null, transferControl);
                    if (outAlreadyExceptionCaught != null)
                    {
                        throw outAlreadyExceptionCaught;
                    }
                    if (transferControl == DataSinkTransferControl.I_LAST_OBJECT)
                    {
                        createIndex = -1;
                    }
                    return;
                }
            }
            
            if (LogEvent.dorlelioCreate.isOn)
            {
                StringBuilder logMessage = new StringBuilder();
                if (dataObject is IPersistentDataObject)
                {
                    logMessage.Append("Pushing ");
                    logMessage.Append(((IPersistentDataObject)dataObject).ROID);
                }
                else
                {
                    logMessage.Append("Pushing DataObject of Type");
                    logMessage.Append(dataObject.Type);
                }
                logMessage.Append(", parent ");
                logMessage.Append(parentSequenceNumber);
                logMessage.Append(", ");
                logMessage.Append(TrfControlString(transferControl));
                Log.LogInfo(LogEvent.dorlelioCreate, logMessage.ToString());
            }
            /*   transfer control START means first object   */
            /* from parameters:                                 
                  dataObject Not null,
              transferControl =
                   I_START     parentSequenceNumber = 0;
                   I_STORE,    parentSequenceNumber = 0;
              a new transfer is started

              from parameters:
                  dataObject Not null,
              transferControl =
                   I_CONTINUE, parentSequenceNumber = used to find parent in table
                   I_LAST_OBJECT
                      parentSequenceNumber = used to find parent in table
              transfer continues
                                                 */
            
            
            if ((transferControl == DataSinkTransferControl.I_START) ||
                (transferControl == DataSinkTransferControl.I_STORE))
            {
                // A START or STORE must have parent 0 and no transfer in progress. Either
                // violation resets the transfer before it fails.
                if (parentSequenceNumber != 0)
                {
                    Reset(); //cleanup of continued transfer
                    throw new FailException("TransferControl " + TrfControlString(transferControl) +
                                            " and ParentSequenceNumber " + parentSequenceNumber +
                                            " do not match.");
                }
                if (createIndex != -1)
                {
                    Reset(); //cleanup of continued transfer
                    throw new FailException("Illegal " + TrfControlString(transferControl) + ", a transfer is already is in progress.");
                }
                // Sequence number 0 is the temporary root, and pushed objects get 1, 2, and so on.
                // The sequence number is incremented even when the object was consumed natively
                // and not put in the table, so numbering stays aligned with the caller's count.
                createIndex = 0;
                sequenceToDataTable = new Hashtable();
                AsNode treeRoot = CreateTemporaryRoot();
                sequenceToDataTable[createIndex] = treeRoot;
                createIndex++;
            }
            
            /*   find the current object and its parent in the table  */
            AsNode parentNode = (AsNode)sequenceToDataTable[parentSequenceNumber];
            if (parentNode == null)
            {
                Reset();
                StringBuilder logMessage = new StringBuilder();
                logMessage.Append("Illegal sequence for ");
                if (dataObject is IPersistentDataObject)
                {
                    logMessage.Append(((IPersistentDataObject)dataObject).ROID);
                }
                else
                {
                    logMessage.Append(dataObject.Type);
                }
                logMessage.Append(", parent seq.number ");
                logMessage.Append(parentSequenceNumber);
                logMessage.Append("has not been pushed yet.");
                throw new FailException(logMessage.ToString());
            }
            AsNode inNative = new AsNode(dataObject);
            inNative.Parent = parentNode;
            bool okInNat;
            try
            {
                okInNat = (TryPushToNative(inNative, transferControl) != null);
            }
            catch (VerificationException ex)
            {
                // if object is invalid skip it.
                Log.LogInfo(LogEvent.skipObject, "Skipping invalid object", ex);
                // An invalid object is skipped but still treated as handled, so it is not put in
                // the table. A later child referring to its number will fail with "Illegal
                // sequence".
                okInNat = true;
            }
            if (okInNat == false)
            {
                //has not been cloned to native repository ...
                parentNode.AddChild(inNative);
                sequenceToDataTable[createIndex] = inNative;
            }
            // STORE is a single-object transfer and ends the transfer right away.
            if (transferControl == DataSinkTransferControl.I_STORE)
            {
                createIndex = -1;
            }
            else
            {
                createIndex++;
            }
            // The duplicate is reported only after the sequence bookkeeping is done, so the
            // transfer can continue with the next object.
            if (outAlreadyExceptionCaught != null)
            {
                // whole OutParamsDO has not been stored
                throw outAlreadyExceptionCaught;
            }
        }


        public virtual void PushObjectWithBulk(IDataObject dataObject, int parentSequenceNumber, int transferControl,
                                               IBulkDataCluster dataCluster)
        {
            PushObject(dataObject, parentSequenceNumber, transferControl);
        }

        /// <summary>
        /// Adds multiple dataObjects one after the other to the repository.
        /// <see cref="PushObject">PushObject</see> related to the first element of
        /// <paramref name="dataObjects">dataObjects</paramref>.
        /// </summary>
        public virtual void PushObjects(IList dataObjects, int parentSequenceNumber, int transferControl)
        {
            int count = dataObjects.Count;
            for (int i = 0; i < count; i++)
            {
                PushObject((IDataObject)dataObjects[i], parentSequenceNumber, transferControl);
            }
        }

        public virtual void PushObjectsWithBulk(IList dataObjects, int parentSequenceNumber, int transferControl,
                                               IBulkDataCluster dataCluster)
        {
            PushObjects(dataObjects, parentSequenceNumber, transferControl);
        }

        public virtual void CloseSinkConnection()
        {
        }

        /// <summary>
        /// Creates a temporary root node holding a normalized "Root" object.
        /// </summary>
        private AsNode CreateTemporaryRoot()
        {
            IDataObject root = ((IDataObjectFactory)dorlelioReposConnection).CreateDataObject("Root");
            return new AsNode(root);
        }

        /// <summary>
        /// Ends the ongoing transfer.
        /// </summary>
        private void Reset()
        {
            createIndex = -1;
        }

        #endregion 

        #region PRIVATE

        private class AsNode
        {
            private IDataObject containedObject;
            private AsNode parent = null;
            private OrderedCollection children;
            protected internal AsNode(IDataObject objectIn)
            {
                containedObject = objectIn;
                children = new OrderedCollection();
            }
            protected internal virtual IDataObject Object  { get { return containedObject; } }
            protected internal virtual AsNode Parent
            {
                set { parent = value; }
                get { return (parent); }
            }
            protected internal virtual IList Children
            {
                get { return children; }
            }
            protected internal virtual void AddChild(AsNode child)
            {
                children.Add(child);
            }
            /// <summary>
            /// Check if the IDataObject instance is a series or above in patient hierarchy.
            /// </summary>
            protected internal virtual bool SeriesOrAbove
            {
                // Objects at series level or above end a collected group of single-frame images.
                get
                {
                    if (containedObject == null)
                    {
                        return false;
                    }

                    return containedObject.IsKindOfType("Series") || containedObject.IsKindOfType("Examination") || containedObject.IsKindOfType("Study") || containedObject.IsKindOfType("Patient");
                }
            }

        }

        private const uint SOP_CLASS_UID = 0x00080016;
        private const uint SOP_INSTANCE_UID = 0x00080018;
        private const uint SERIES_INSTANCE_UID = 0x0020000E;
        private const uint I_SLICE_SEQ_LIST = 0x200170AB;
        private const uint CONVERSION_SOP = 0x30011444;
        private const uint I_OPERATIONS_ID = 0x30011205;
        private const uint I_OPERATIONS_ENTITY_TITLE = 0x30011206;
        private const uint MAPPING_SETTINGS = 0x30011078;
        private const uint MAPPING_OVERALLMAPPING = 0x3001108A;
        private const uint MAPPING_RETURN_AS = 0x30011441;
        private const uint STORE_CLASS_INFO = 0x3001100E;
        private const uint ROLE = 0x300110BA;
        private const int MISSING_OBJECT = 5;
      
        private IDataObject configurationData;
        private IDataObject inParamsData;
        private IDataRepositoryConnection dorlelioReposConnection = null;
        private AsNode rootForStore = null;
        private IDataDictionary dorlelioDataDictionary;

       
        private IDataRepositoryConnection nativeReposConnection = null;
        private IDataDictionary dicomDataDictionary;
        private int createIndex = -1;       // index for table
        private Hashtable sequenceToDataTable = null;
        // maps sequence numbers to data objects. Only valid during an ongoing
        // transfer.
        private ICodec dorlelioDicomCodec;
        private IBroker contextBroker;

        private int nrOfFrames = 0;
        private ArrayList frameVector = null;

        private int nrOfVoxels = 0;
        private ArrayList voxelVector;

        private ArrayList mfImageObjects;
        private string previousSeriesUID;
        private ArrayList frameVectorList;
        private bool convertToXRayMultiFrame = false;
        private bool mfConversionRequired = true;

        //SF Objects 
        private Hashtable sfImageObjects = null;
        private int sfImageObjectsCount = 0;
        private IList pushedSFSOPInstanceUIDs = null;
        private AsNode sfImageNode;

        private IList supportedSOPs = null;

        private Dictionary<string, bool> sopClassToMFConversionHash = new Dictionary<string, bool>(StringComparer.Ordinal);
        private ITransferProgressTracker tracker = null;
        private uint nrOfSFImages = 0;
        private OutAlreadyPresentException outAlreadyExceptionCaught = null;

        
        private void AttachContextInfo(IContextAccess composite)
        {
            // The operation ID from the request parameters takes priority over the configured one.
            if ((inParamsData != null) && inParamsData.HasAttribute(I_OPERATIONS_ID))
            {
                int operationId = DAIUtil.GetUInt16Value(inParamsData, I_OPERATIONS_ID);
                composite[I_OPERATIONS_ID] = operationId;
            }
            else if (configurationData.HasAttribute(I_OPERATIONS_ID))
            {
                int operationId = DAIUtil.GetUInt16Value(configurationData, I_OPERATIONS_ID);
                composite[I_OPERATIONS_ID] = operationId;
            }
            if (configurationData.HasAttribute(I_OPERATIONS_ENTITY_TITLE))
            {
                string callers = DAIUtil.GetStringValue(configurationData, I_OPERATIONS_ENTITY_TITLE);
                composite[I_OPERATIONS_ENTITY_TITLE] = callers;
            }
        }
        
        private void FillNormalizedObjectsVector(AsNode oneObject, ArrayList normalizedObjects)
        {
            int tVectorIndex = 0;
            // For multi-frame data (not X-ray conversion), the frame node is skipped and the chain
            // starts at the multi-frame image or spectroscopy object.
            if (nrOfFrames > 0 && !convertToXRayMultiFrame)
            {
                oneObject = oneObject.Parent; // now oneObject is the MFImage or Spectro
            }
            
            int tdoVectSize;
            // Walks from the object up to, but not including, the Root node. So the vector holds
            // leaf-to-patient, for example [Image, Series, Study, Patient].
            do
            {
                tdoVectSize = normalizedObjects.Count;
                if (tVectorIndex >= tdoVectSize)
                {
                    normalizedObjects.Capacity = Math.Max(5, 2 * tdoVectSize);
                }
                normalizedObjects.Add(oneObject.Object);
                oneObject = oneObject.Parent;
                tVectorIndex++;
            }
            while (oneObject != null &&
                   (!oneObject.Object.Type.Equals("Root")));
            normalizedObjects.Capacity = tVectorIndex;
            
            int voxelVectorIndex = 0;
            
            if (voxelVector != null)
            {
                // Voxels go first. Frames are inserted after the voxels, at index
                // voxelVectorIndex, so the result reads [voxels, frames, object, ...].
                normalizedObjects.Insert(0, voxelVector);
                voxelVectorIndex = 1;
            }
            
            if (convertToXRayMultiFrame)
            {
                // The X-ray frame list is placed in front of everything, at index 0.
                normalizedObjects.Insert(0, frameVectorList);
            }
            
            if (frameVector != null && (frameVector.Count > 0))
            {
                // there are frames, must be inserted in front of object 
                // after its array of objects (if present).
                normalizedObjects.Insert(voxelVectorIndex, frameVector); // frames and frame-info
            }
        }

        /// <summary>
        /// Call each time you have finished building up an object,
        /// stores to native repository and initializes itself to ready to build
        /// up another object.
        /// </summary>
        /// <returns> The stored (normalized) objects.
        /// The complete DIR or SR object.
        /// The partially incomplete MFImage or Spectro object.
        /// The complete ssl of SF Images.
        /// The complete MFImage object if transferControl = I_LAST_OBJECT.
        /// null in the case when a Multi Frame Object is being built
        /// and the current object (containing one frame) is not to be stored yet.
        /// after processing it in the codec.
        /// </returns>
        /// <param name="dataObject">The current object to store to repository
        /// in the tree which is being built.</param>
        /// <param name="transferControl"><see cref="PushObject">PushObject</see>.</param>
        private IDataObject[] TryPushToNative(AsNode dataObject, int transferControl)
        {
            IDataObject currentObject = null;
            
            if (dataObject != null)
            {
                
                currentObject = dataObject.Object;
            }
            
            bool isLeafObject = false;
            bool isLastOfFrame = false;
            bool isLastLevelNSC = false;
            bool isLastOfPalett = false;
            bool isLastFromSlices = false;
            bool isLastOfSSLObjects = false;
            bool isLastSSLObject = false;
            bool storedDir = false;
            
            //First time the currentObject will be null, this function is called with null,when transfer control is I_START or I_STORE.
            outAlreadyExceptionCaught = null;
            if (currentObject != null)
            {
                isLeafObject = dorlelioDicomCodec.IsLeafObject(currentObject);
                
                if (isLeafObject)
                {
                    // The frame count is read only for the first frame of a multi-frame parent,
                    // while frameVector is still empty. Later frames rely on that count until
                    // PushToNative resets it.
                    if ((currentObject.IsKindOfType("Frame") ||
                         currentObject.IsKindOfType("SpectroscopyFrame") ||
                         currentObject.IsKindOfType("VolumeDefinition"))
                        && (frameVector == null || frameVector.Count == 0))
                    {
                        AsNode parent1 = dataObject.Parent;
                        if (parent1 != null)
                        {
                            IDataObject parent = parent1.Object;
                            if (MultiFrameUtils.IsMultiFrameImage(parent) ||
                                MultiFrameUtils.IsEnhancedSpectroscopy(parent))
                            {
                                nrOfFrames = MultiFrameUtils.GetNrOfFrames(parent, true); //after frame was moved into MFImage
                            }
                            if (currentObject.IsKindOfType("VolumeDefinition"))
                            {
                                bool isValid = false;
                                // Volume definitions take their count from the slice-sequence
                                // attribute of the parent instead. A missing value aborts with
                                // MISSING_OBJECT, because the frames could never be matched to a
                                // complete set.
                                nrOfFrames = DAIUtil.GetInt32Value(parent, I_SLICE_SEQ_LIST, ref isValid);
                                if (isValid == false)
                                {
                                    throw new FailException("Invalid / Incomplete data - Missing attributes", null,
                                                            MISSING_OBJECT);
                                }
                            }
                            
                        }
                    }
                }
                else if (currentObject.IsKindOfType("Voxel"))
                {
                    if (voxelVector == null)
                    {
                        AsNode parent1 = dataObject.Parent;
                        if (parent1 != null)
                        {
                            // Voxels sit two levels below the enhanced spectroscopy object, so the
                            // grandparent is inspected. This assumes the parent node itself has a
                            // parent.
                            if (MultiFrameUtils.IsEnhancedSpectroscopy(parent1.Parent.Object))
                            {
                                nrOfVoxels = MultiFrameUtils.GetNrOfVoxels(parent1.Parent.Object);
                            }
                        }
                    }
                }
                
                isLastOfFrame = false;
                if ((currentObject.IsKindOfType("Voxel")) && (nrOfVoxels > 0))
                {
                    isLastOfFrame = true;
                }
                
                isLastLevelNSC = false;
                if (isLeafObject && (nrOfFrames > 0))
                {
                    isLastLevelNSC = true;
                }
                if (isLastLevelNSC)
                {
                    if (frameVector == null)
                    {
                        frameVector = new ArrayList(nrOfFrames);
                    }
                    frameVector.Add(currentObject);
                    // In X-ray multi-frame mode, each full set of frames is copied into
                    // frameVectorList and the frame state is reset. That lets several multi-frame
                    // images of one series be collected before conversion.
                    if ((nrOfFrames == frameVector.Count) && convertToXRayMultiFrame)
                    {
                        if (frameVectorList == null)
                        {
                            frameVectorList = new ArrayList(1);
                        }
                        ArrayList newFrameVector = new ArrayList(frameVector);
                        frameVectorList.Add(newFrameVector);
                        frameVector.Clear();
                        nrOfFrames = 0;
                    }
                }
                if (isLastOfFrame)
                {
                    if (voxelVector == null)
                    {
                        voxelVector = new ArrayList(nrOfVoxels);
                    }
                    voxelVector.Add(currentObject);
                }
                
                
                // With conversion switched off, nrOfSFImages is 0. Because sfImageObjectsCount is
                // at least 1 after an add, the palette is then never treated as complete by count
                // alone.
                if (!mfConversionRequired)
                {
                    nrOfSFImages = 0;
                }
                string objSOPClassUID = DAIUtil.GetStringValue(currentObject, SOP_CLASS_UID);
                //First condition is to check whether the MFtoSF conversion is requested in the in-parameters.
                //The second condition is to verify whether the MFtoSF conversion  is applicabel for the current object.
                if (inParamsData != null && inParamsData.HasAttribute(CONVERSION_SOP))
                {
                    string conversionSOP = DAIUtil.GetStringValue(inParamsData, CONVERSION_SOP);
                    if (String.Compare(conversionSOP, "TRUE", true) == 0 && MustConvertToMultiFrame(currentObject) == true)
                    {
                        // Stored at native level as single image. Only the Converted Images (e.g. X-Ray Angio Image Storage) and
                        // not the original (e.g. XRay MF Image Storage can be stored at the normalized level.
                        if (MultiFrameUtils.IsMultiFrameImage(currentObject))
                        {
                            // This part of code is written to save the MultiFrame XR images at normalized level.
                            isLastFromSlices = mfConversionRequired;
                        }
                        else
                        {
                            // process the image normally
                            isLastOfSSLObjects = (mfConversionRequired && isLeafObject);
                        }
                    }
                }
                if (isLastFromSlices)
                {
                    string objSeriesUID = DAIUtil.GetStringValue(currentObject, SERIES_INSTANCE_UID);
                    convertToXRayMultiFrame = true;
                    ((PMSDICOMCodec)dorlelioDicomCodec).ConvertXRayMFImage = convertToXRayMultiFrame;
                    if (mfImageObjects == null)
                    {
                        mfImageObjects = new ArrayList(1);
                    }
                    // Multi-frame images are grouped per series. A missing UID, the first image,
                    // or an equal UID (compared case-insensitively) joins the current group. A
                    // different UID closes the group, and the current image starts a new one after
                    // the push.
                    if (String.IsNullOrEmpty(objSeriesUID) || String.IsNullOrEmpty(previousSeriesUID) ||
                        objSeriesUID.Equals(previousSeriesUID,
                                            StringComparison.CurrentCultureIgnoreCase))
                    {
                        mfImageObjects.Add(currentObject);
                        sfImageNode = dataObject;
                    }
                    else
                    {
                        isLastSSLObject = true;
                        isLastFromSlices =
                            false; // One MF Image is complete for conversion, still some more need to be added.
                    }
                    previousSeriesUID = objSeriesUID;
                }
                if (isLastOfSSLObjects)
                {
                    string objInstanceUID = DAIUtil.GetStringValue(currentObject, SOP_INSTANCE_UID);
                    if (pushedSFSOPInstanceUIDs == null)
                    {
                        pushedSFSOPInstanceUIDs = new OrderedCollection();
                    }
                    else
                    {
                        // A SOP instance UID already collected in this batch is returned as if it
                        // were stored, and is not added twice. The check is skipped for the first
                        // image because the list is created then.
                        if (DAIUtil.ContainsString(pushedSFSOPInstanceUIDs, objInstanceUID))
                        {
                            // if images are sent again from sender (Bug in sender) ignore all duplicates
                            IDataObject[] normalized0 = new IDataObject[1];
                            normalized0[0] = currentObject;
                            return normalized0;
                        }
                    }
                    pushedSFSOPInstanceUIDs.Add(objInstanceUID);
                    
                    if (sfImageObjects == null)
                    {
                        sfImageObjects = new Hashtable();
                        
                        // The tracker is told once, when the first single-frame image arrives,
                        // that progress reporting is delayed until the batch is converted.
                        if (tracker != null)
                        {
                            tracker.DelayPush(true);
                        }
                    }
                    if (sfImageObjects.ContainsKey(objSOPClassUID))
                    {
                        ((ArrayList)sfImageObjects[objSOPClassUID]).Add(currentObject);
                    }
                    else
                    {
                        ArrayList images = new ArrayList();
                        images.Add(currentObject);
                        sfImageObjects.Add(objSOPClassUID, images);
                    }
                    sfImageObjectsCount++;
                    
                    sfImageNode = dataObject;
                    
                    // Returning the object here, without a push, keeps it in the collection until
                    // the count matches.
                    isLastOfPalett = (sfImageObjectsCount == nrOfSFImages);
                    if (!isLastOfPalett)
                    {
                        IDataObject[] normalized = new IDataObject[1];
                        normalized[0] = currentObject;
                        return normalized; // wait to post SSL after all is done
                    }
                }
                else if (mfConversionRequired)
                {
                    // A non-collected leaf arriving while single-frame images are pending first
                    // flushes those images through the last collected node.
                    if (isLeafObject && sfImageObjects != null)
                    {
                        PushToNative(sfImageNode, currentObject, isLeafObject, transferControl);
                    }
                }
            }
            
            /*   push unless the object is still being collected   */
            bool pushNow = true;
            // Decides whether the current object is still being collected. Pushing is held back
            // while frames of a multi-frame image are incomplete, while voxels are outstanding,
            // and while single-frame or multi-frame slices are being gathered. In that case the
            // push only happens when the last single-frame image of the batch has arrived.
            if ((!isLeafObject || isLastLevelNSC || isLastOfSSLObjects || isLastFromSlices) &&
                // not all frames of the multi frame object collected
                (!isLastLevelNSC || frameVector.Count <= 0 || nrOfFrames != frameVector.Count ||
                 ((!((IDataObject)frameVector[0]).IsKindOfType("Frame") || convertToXRayMultiFrame) &&
                  (!((IDataObject)frameVector[0]).IsKindOfType("VolumeDefinition") ||
                   frameVector.Count <= 0 || nrOfFrames != frameVector.Count))) &&
                (!isLastOfFrame || voxelVector.Count != nrOfVoxels) && //not collected all fragments (voxels)
                (isLeafObject || sfImageObjects == null) && // not a non-leaf with SSL present
                (isLeafObject || mfImageObjects == null || isLastFromSlices) && // not a non-leaf with MF slices present
                (dataObject != null || mfImageObjects == null)) // not the end of a transfer with MF slices present
            {
                // SF present and complete
                pushNow = isLastOfPalett && (sfImageObjects != null);
            }
            if (pushNow)
            {
                // A series-level or higher object, a null end-of-transfer call, or the last
                // single-frame image all push the collected single-frame node rather than the
                // current one. That push must have been preceded by collected images, otherwise
                // sfImageNode is null and NotPresentException is thrown.
                storedDir = ((dataObject != null) && dataObject.SeriesOrAbove);
                if ((dataObject == null) || (storedDir) || isLastOfPalett)
                {
                    if (sfImageNode == null)
                    {
                        Log.LogNonRecoverableError(LogEvent.unknown, "sfImageNode is not initialized");
                        throw new NotPresentException("sfImageNode is not initialized");
                    }
                    dataObject = sfImageNode;
                }
                
                IDataObject[] normalized = PushToNative(dataObject, currentObject, isLeafObject, transferControl);
                
                // When a new series UID ended the previous multi-frame set, the current slice
                // starts the next set. The result is dropped, so the caller keeps the node in the
                // tree for the next conversion.
                if (!isLastFromSlices)
                {
                    if (isLastSSLObject)
                    {
                        mfImageObjects = new ArrayList();
                        mfImageObjects.Add(currentObject);
                        sfImageNode = dataObject;
                        convertToXRayMultiFrame = true;
                        normalized = null;
                    }
                }
                // A series-or-above object was already written as part of the composite, so null
                // is returned. The caller then still adds it to the local tree.
                if (storedDir)
                {
                    return null; // dir contains all already ..
                }
                return normalized;
            }
            return null;
        }

        /// <summary>
        /// Covert to composite and stores the passed normalized object
        /// </summary>
        /// <param name="dataObject">The current dataobject in the tree</param>
        /// <param name="currentObject">The dataobject to store</param>
        /// <param name="isLeafObject">True if dataobject is in leaf level</param>
        /// <param name="transferControl">The transfercontrol value</param>
        /// <returns>The stored dataobject(form SSL objects it is the dataobject of the last SL object)</returns>
        private IDataObject[] PushToNative(AsNode dataObject, IDataObject currentObject, bool isLeafObject,
                                           int transferControl)
        {
            IDataObject[] normalizedResult = null;
            StringBuilder sb = null;
            IDataObject lastSSLObject = null;
            try
            {
                ArrayList normalizedObjects = new ArrayList(5);
                FillNormalizedObjectsVector(dataObject, normalizedObjects);
                IDictionaryEnumerator tsfDO_IDX_Enum = null;
                if (sfImageObjects != null)
                {
                    if (tracker != null)
                    {
                        tracker.DelayedPushStart(sfImageObjectsCount);
                    }
                    tsfDO_IDX_Enum = sfImageObjects.GetEnumerator();
                    tsfDO_IDX_Enum.MoveNext();
                }
                while (true) // loop for SSLs
                {
                    if (sfImageObjects != null)
                    {
                        // Slot 0 of the normalized vector is replaced by one SOP-class group of
                        // collected single-frame images per pass. So each SOP class yields its own
                        // conversion call.
                        normalizedObjects[0] = tsfDO_IDX_Enum.Value;
                    }
                    if (mfImageObjects != null)
                    {
                        // The first pass converts the collected multi-frame slices. For an X-ray
                        // leaf, a second pass follows with conversion switched off and a rebuilt
                        // vector, so the last slice is stored on its own as well.
                        if (lastSSLObject == null)
                        {
                            normalizedObjects[1] = mfImageObjects;
                            if (isLeafObject && convertToXRayMultiFrame)
                            {
                                // store last XR slice as mf after all slices are stored
                                lastSSLObject = currentObject;
                            }
                        }
                        else
                        {
                            normalizedObjects.Clear();
                            convertToXRayMultiFrame = false;
                            
                            normalizedObjects = new ArrayList(5);
                            FillNormalizedObjectsVector(dataObject, normalizedObjects);
                            lastSSLObject = null;
                        }
                    }
                    if (supportedSOPs == null)
                    {
                        InitSupportedSOPs();
                    }
                    ((PMSDICOMCodec)dorlelioDicomCodec).SupportedSOPs = supportedSOPs;
                    //use the data access layer of the native level repo
                    normalizedResult = dorlelioDicomCodec.NormalizedToComposite(normalizedObjects, (IDataObjectFactory)nativeReposConnection);
                    // A single composite that is already present does not stop the loop. The
                    // exception is remembered and the rest of the composites are still stored.
                    // Callers rethrow it after the push.
                    for (int i = 0; (normalizedResult != null) && (i < normalizedResult.Length); i++)
                    {
                        IDataObject composite = normalizedResult[i];
                        if (composite != null)
                        {
                            //Build up context information
                            if (composite is IContextAccess)
                            {
                                AttachContextInfo((IContextAccess)composite);
                            }
                            try
                            {
                                //Put it in the repository
                                IPersistentDataObject newPersistentObject;
                                
                                IDataStore s = nativeReposConnection as IDataStore;
                                if (s != null)
                                {
                                    s.StoreObject(composite, null, out newPersistentObject);
                                }
                                else
                                {
                                    ((IDataSinkConnection)nativeReposConnection).PushObject(composite, 0, transferControl);
                                }
                            }
                            catch (OutAlreadyPresentException ex)
                            {
                                if (outAlreadyExceptionCaught == null)
                                {
                                    outAlreadyExceptionCaught = ex;
                                }
                                else
                                {
                                    // Messages after the first are concatenated into a builder.
                                    // The finally block wraps them in a new exception that keeps
                                    // the first one as its inner exception.
                                    if (sb == null)
                                    {
                                        sb = new StringBuilder(outAlreadyExceptionCaught.Message);
                                    }
                                    sb.Append(ex.Message);
                                }
                            }
                        }
                    }
                    if (sfImageObjects != null) // loop for SSL
                    {
                        if (tsfDO_IDX_Enum.MoveNext())
                        {
                            continue;
                        }
                    }
                    
                    if (lastSSLObject == null)
                    {
                        break;
                    }
                }
                if (sfImageObjects != null)
                {
                    if (tracker != null)
                    {
                        tracker.DelayedPushDone();
                    }
                }
            }
            finally
            {
                // All collection state is cleared here even when conversion throws. Without this,
                // frames or images from a failed object would leak into the next one.
                nrOfVoxels = 0;
                voxelVector = null;
                nrOfFrames = 0;
                frameVector = null;
                frameVectorList = null;
                sfImageObjects = null;
                sfImageObjectsCount = 0;
                mfImageObjects = null;
                sfImageNode = null;
                convertToXRayMultiFrame = false;
                if (sb != null)
                {
                    outAlreadyExceptionCaught = new OutAlreadyPresentException(sb.ToString(), outAlreadyExceptionCaught);
                }
            }
            return normalizedResult;
        }

        /// <summary>
        /// This method returns if the MFImage needs to be converted to SFImages.
        /// </summary>
        /// <param name="dataObject">The DataObject which is likely to be converted from MF to SF</param>
        /// <returns>"True" if the DataObject should be converted to SF, "False" otherwise </returns>
        private bool MustConvertToMultiFrame(IDataObject dataObject)
        {
            // Code optimization for conversion to SF related settings.
            string sopClassUID = DAIUtil.GetStringValue(dataObject, SOP_CLASS_UID);
            bool returnValue = false;
            if (!String.IsNullOrEmpty(sopClassUID))
            {
                bool valueForSOPClass = false;
                if (sopClassToMFConversionHash.TryGetValue(sopClassUID, out valueForSOPClass))
                {
                    returnValue = valueForSOPClass;
                }
                else
                {
                    returnValue = MustConvertToMultiFrame(sopClassUID, dataObject.Type);
                    sopClassToMFConversionHash[sopClassUID] = returnValue;
                }
            }
            return returnValue;
        }

        private bool MustConvertToMultiFrame(string sopClassUID, String objectType)
        {
            bool retVal = false;
            IDataObject transferSetting = 
                (IDataObject)ConfigUtil.GetConfigAttributeValue(configurationData,MAPPING_SETTINGS,false);
            if (transferSetting == null)
            {
                if (LogEvent.repository.isOn)
                {
                    Log.LogInfo(LogEvent.repository, "Store settings not configured in Config Repository");
                }
            }
            else
            {
                TransferSettings converter = new TransferSettings(transferSetting);
                // Conversion applies only when an overall mapping is configured for this type and
                // SOP class, and the target class is one of the supported SOPs. An empty return-as
                // value means the class is kept as it is.
                string mapping = converter.GetStringValue(objectType, sopClassUID,
                                                          MAPPING_OVERALLMAPPING);
                if (mapping != null && !(mapping.Equals("")))
                {
                    String convertTo = converter.GetStringValue(objectType, sopClassUID,
                                                                MAPPING_RETURN_AS);
                    if(convertTo==null || convertTo.Equals(""))
                    {
                        convertTo = sopClassUID;
                    }
                    if (supportedSOPs == null)
                    {
                        InitSupportedSOPs();
                    }
                    if ((supportedSOPs != null) && supportedSOPs.Contains(convertTo))
                    {
                        retVal = true;
                    }
                }
            }
            return retVal;
        }

        private void InitSupportedSOPs()
        {
            // Explicitly configured store classes or roles take precedence. Next, a media
            // repository accepts all SOPs. Otherwise the classes accepted by the association are
            // used. If none of these apply, the list stays null, so it is looked up again on every
            // later call.
            if (configurationData.HasAttribute(STORE_CLASS_INFO) ||
                configurationData.HasAttribute(ROLE))
            {
                supportedSOPs = ConfigUtil.AllSopsInPairs(configurationData, ROLE,
                                                          STORE_CLASS_INFO);
            }
            else if (configurationData.IsKindOfType("DICOMMediaRepository"))
            {
                //for dicomMR store all sops. for dcom the selection was done earlier and nothing needs to be done here.
                supportedSOPs = DICOMSOPConstants.dicomAllACPSOPs;
            }
            else if (nativeReposConnection is IGetAcceptedAssociation)
            {
                // OpenAcpDataSinkConnection only knows of an IConnection if it can ask for the
                // accepted/associated sopclasses.
                supportedSOPs = ((IGetAcceptedAssociation)nativeReposConnection).AssociatedSOPs;
            }
        }

        private string TrfControlString(int transferControl)
        {
            switch (transferControl)
            {
                case DataSinkTransferControl.I_CONTINUE:
                    return "CONTINUE";
                case DataSinkTransferControl.I_START:
                    return "START";
                case DataSinkTransferControl.I_LAST_OBJECT:
                    return "STOP";
                case DataSinkTransferControl.I_STORE:
                    return "STARTSTOP";
                default:
                    return "<unknown transfer control>";
            }
        }

        #endregion //PRIVATE
    }
}
