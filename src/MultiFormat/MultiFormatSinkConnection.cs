/*
 * Serves as the repository sink connection for multiformat output: Init supplies the sink,
 * dictionary factory, access connection, broker context and configuration, and all storing and
 * pushing is then forwarded to a write controller that is created on first need through the
 * context broker. The data dictionary is likewise fetched from the factory only when first needed
 * and then cached. The create methods copy each incoming object into a new object built from this
 * connection's dictionary and broker context before storing it. PushObject keeps state across
 * calls so that frames following an image get the image's private value, the last series
 * identifier and a running frame number. Capacity, eject and volume-label queries are answered by
 * the access connection only when it implements the matching interface.
 */
namespace Zentevik.EvvaVex.Private.Connectivity.MultiFormat
{
    using System;
    using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
    using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
    using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
    using Zentevik.EvvaVex.Private.Connectivity.Interfaces.MultiFormat;
    using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Media;
    using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
    using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
    using Zentevik.EvvaVex.Private.Interfaces.Utilities;
    using Zentevik.EvvaVex.Public.Exceptions;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
    using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
    using Zentevik.EvvaVex.Public.Interfaces.Viewing.IPDC;
    using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;

    /*
    ** ---------------------------------------------------------------------------
    **  Class Type: MultiFormat
    ** ---------------------------------------------------------------------------
    */
    /// <summary>
    /// Repository sink connection for the multiformat repositories.
    /// </summary>
    public class MultiFormatSinkConnection : MarshalByRefObject, IMultiFormatConnection
    {
        /// <summary>
        /// Source of the data dictionary; SetupDataDictionary reads it only while dataDictionary is
        /// still null.
        /// </summary>
        private IGetDataDictionary dataDictionaryFactory = null;        
        /// <summary>
        /// Cached dictionary used by every factory method. It stays null until first use or until
        /// Dictionary is assigned, and it stays null if Init was given no factory.
        /// </summary>
        private IDataDictionary dataDictionary = null;

        /// <summary>
        /// Handed to the write controller when that controller is created; assigning
        /// ConfigurationData afterwards changes this field but not the reference the existing
        /// controller already received.
        /// </summary>
        private IDataObject configurationData;
        /// <summary>
        /// Passed to the controller in SetupController, so it has to be set through InParamsData
        /// before the first store, push or ControlModel assignment to reach that controller.
        /// </summary>
        private IDataObject performerInParamsData;

        /// <summary>
        /// Sink given to Init and forwarded unchanged to the write controller.
        /// </summary>
        private IDataSink multiFormatSink;

        /// <summary>
        /// Capacity, eject, media-load and volume-label members reach this connection only through
        /// interface checks, so a null or non-implementing connection gives each member's fallback
        /// result.
        /// </summary>
        private IDICOMConnection accessConnection;
      
        /// <summary>
        /// Broker that creates the write controller; it is null until Init runs, so Init must come
        /// before any store, push or ControlModel assignment.
        /// </summary>
        private IBroker contextBroker;

        /// <summary>
        /// Default context name, replaced by the value passed to Init; it is also given to the data
        /// item factory and to the controller.
        /// </summary>
        private string brokerContext = "MULTIFORMAT_TIFF";

        /// <summary>
        /// Created lazily by SetupWriteController and shared by every store and push method;
        /// CloseRepositoryConnection resets it to null, after which the next use creates a new one.
        /// </summary>
        internal IMultiFormatController writeController;

        /// <summary>
        /// Within this class it is only stored and returned through SessionID.
        /// </summary>
        protected string sessionStoreID;

        #region private fields for changing frameNickname and frameNumber attributes

        /// <summary>
        /// Value taken from the last pushed MFImage and copied into each following Frame; frames
        /// are altered only while this is non-null.
        /// </summary>
        private IDataObject privatePS = null;
        /// <summary>
        /// Identifier read from the last pushed Series and written into each altered Frame.
        /// </summary>
        private string imageSeriesUID = null;        
        /// <summary>
        /// Running frame counter: each MFImage resets it to 0 and each altered Frame increments it
        /// before use, so the first frame after an image gets 1.
        /// </summary>
        private uint newFrameNumber = 0;

        #endregion
        
        /*
        ** -----------------------------------------------------------------------
        **  Method:      Constructor
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Constructor
        /// </summary>
        public MultiFormatSinkConnection()
        {
            if (LogEvent.repositoryConnection.isOn)
            {
                Log.LogInfo(LogEvent.repositoryConnection, "MultiFormatSinkConnection()");
            }
        }

        /// <summary>
        /// Must run before the store and push methods, because SetupController needs the broker
        /// resolved here. Calling it again swaps the collaborators for later calls but leaves an
        /// existing write controller and cached dictionary in place.
        /// </summary>
        public virtual void Init(IDataSink sink, IGetDataDictionary factory, IDICOMConnection accessLevel,
            string newBrokerContext, IDataObject config)
        {           
            multiFormatSink = sink;

            dataDictionaryFactory = factory;

            accessConnection = accessLevel;

            configurationData = config;

            brokerContext = newBrokerContext;
            // The broker for the new context is resolved once here; the controller alias is looked
            // up in it later.
            contextBroker = Broker.GetBroker(newBrokerContext);            
        }
        /// <summary>
        /// Gets the File Name Object Collection.
        /// </summary>
        /// <c>4/19/2007</c>
        public virtual System.Collections.IList FileNameObjectCollection
        {
            get
            {
                // Null until a store, push or ControlModel assignment has created the controller,
                // and null again after the connection is closed.
                if (writeController == null)
                {
                    return null;
                }
                
                return writeController.FileNameObjectCollection;
            }
        }

        /// <summary>
        /// Gets and sets the In Params Data.
        /// </summary>
        /// <c>4/19/2007</c>
        public virtual IDataObject InParamsData
        {
            get
            {                
                return performerInParamsData;
            }
            set
            {
                performerInParamsData = value;
            }
        }

        /*
        ** -----------------------------------------------------------------------
        **  Method:      AdminCapacity
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Returns the total capacity available for the administrative area of 
        /// DICOM File.
        /// </summary>
        public virtual long AdminCapacity
        {
            get
            {
                // The is-check is also false for a null connection, so after
                // CloseRepositoryConnection this and the other capacity and free-space getters
                // throw FailException.
                if (!(accessConnection is IDataRepositoryAdmin))
                {
                    throw new FailException("Cannot determine Admin Capacity");
                }
                return ((IDataRepositoryAdmin)accessConnection).AdminCapacity;
            }
        }



        /*
        ** -----------------------------------------------------------------------
        **  Method:      BulkCapacity
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Gets total capacity available for the Bulk area of the DICOM File.
        /// </summary>
        public virtual long BulkCapacity
        {
            get
            {
                if (!(accessConnection is IDataRepositoryAdmin))
                {
                    throw new FailException("Cannot determine Bulk Capacity");
                }
                return ((IDataRepositoryAdmin)accessConnection).BulkCapacity;
            }
        }


        /*
        ** -----------------------------------------------------------------------
        **  Method:      AdminFree
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Gets the amount of space available to be used for the Administrative 
        /// data for a DICOM File
        /// </summary>
        public virtual float AdminFree
        {
            get
            {
                if (!(accessConnection is IDataRepositoryAdmin))
                {
                    throw new FailException("Cannot determine Admin Free");
                }
                return ((IDataRepositoryAdmin)accessConnection).AdminFree;
            }
        }


        /*
        ** -----------------------------------------------------------------------
        **  Method:      BulkFree
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Returns the amount of space available to be used for the bulk (image) 
        /// data of a DICOM File.
        /// </summary>
        public virtual float BulkFree
        {
            get
            {
                if (!(accessConnection is IDataRepositoryAdmin))
                {
                    throw new FailException("Cannot determine Bulk Free");
                }
                return ((IDataRepositoryAdmin)accessConnection).BulkFree;
            }
        }

        /// <summary>
        /// Gets the root object; a multiformat sink has none.
        /// </summary>
        public virtual IHierarchicalDataObject Root
        {
            get
            {
                return null;
            }
        }

        /*
        ** -----------------------------------------------------------------------
        **  Method:      CloseRepositoryConnection
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Closes the repository connection.
        /// </summary>
        public virtual void CloseRepositoryConnection()
        {
            // Only the references are dropped; the frame-renumbering fields keep their values, and
            // a later store or push creates a fresh controller that receives a null access
            // connection.
            accessConnection = null;
            writeController = null;
        }

        /// <summary>
        /// Builds a new object of the same type from this connection's dictionary and broker
        /// context, copies the caller's content into it and stores the copy rather than the
        /// caller's object. The created object must implement IPkgDataObject, or the cast throws
        /// InvalidCastException.
        /// </summary>
        public virtual void CreateObject(IDataObject dataObject,
                                         IPersistentDataObject parent,
                                         out IPersistentDataObject objectPersistentData)
        {
            IDataObject o = CreateDataObject(dataObject.Type);

            ((IPkgDataObject)o).CopyFrom(dataObject);

            StoreObject(o, parent, out objectPersistentData);
        }

        /// <summary>
        /// Same copy-then-store steps as CreateObject, but all copies are gathered first and handed
        /// to StoreObjects in one call, in the list's order. An empty list still reaches
        /// StoreObjects, which creates the write controller; a null list throws on Count, and an
        /// element that is not an IDataObject fails the cast.
        /// </summary>
        public virtual void CreateObjects(System.Collections.IList dataObjectCltn,
                                          IPersistentDataObject parent,
                                          out System.Collections.IList objectCltn)
        {
            int count = dataObjectCltn.Count;

            OrderedCollection newObjects = new OrderedCollection(count);

            for (int i = 0; i < count; i++)
            {
                IDataObject source = (IDataObject)dataObjectCltn[i];

                IDataObject o = CreateDataObject(source.Type);

                ((IPkgDataObject)o).CopyFrom(source);

                newObjects.Add(o);
            }

            StoreObjects(newObjects, parent, out objectCltn);
        }

        /*
        ** -----------------------------------------------------------------------
        **  Method:      CreateObjectWithBulk
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Stores Data object sepcified to multi format and stores the bulk 
        /// data vector and its associated lengths.
        /// </summary>
        public virtual void CreateObjectWithBulk(IDataObject dataObject,
                                                  IPersistentDataObject parent,
                                                  IBulkDataCluster bulkDataCluster,
                                                  out IPersistentDataObject objectPersistentData)
        {
            // Goes through the same copy-then-store path as CreateObject.
            CreateObject(dataObject, parent, out objectPersistentData);
        }
        /*
        ** -----------------------------------------------------------------------
        **  Method:      CreateObjectsWithBulk
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Stores Data objects and bulk data vector (as one blob) and its 
        /// associated lengths.
        /// </summary>
        public virtual void CreateObjectsWithBulk(System.Collections.IList dataObjectCltn,
                                                  IPersistentDataObject parent,
                                                  IBulkDataCluster bulkDataCluster,
                                                  out System.Collections.IList objectCltn)
        {

            // Goes through the same gather-then-store path as CreateObjects.
            CreateObjects(dataObjectCltn, parent, out objectCltn);
        }


        /*
        ** -----------------------------------------------------------------------
        **  Method:      CreateDataObject
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Create an Data Object of the specified type
        /// </summary>
        public virtual IDataObject CreateDataObject(string type)
        {
           
            // Lazy load: if no factory was given, the dictionary stays null and is passed on as
            // null.
            if (dataDictionary == null)
            {
                SetupDataDictionary();
            }

            return DataItemsFactoryUtil.CreateDataObject(type, dataDictionary, brokerContext);
        }


        /*
        ** -----------------------------------------------------------------------
        **  Method:      CreateDataAttribute
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Create an Data Attribute 
        /// </summary>
        public virtual IDataAttribute CreateDataAttribute(uint tag,
                                                          int dorlelioRepresentation,
                                                          int dicomRepresentation, 
                                                          string objectType)
        {
            // Same lazy dictionary load as CreateDataObject, so attribute creation also works
            // before any object has been created.
            if (dataDictionary == null)
            {
                SetupDataDictionary();
            }

            return DataItemsFactoryUtil.CreateDataAttribute(tag,
                                                            dorlelioRepresentation,
                                                            dicomRepresentation,
                                                            objectType, 
                                                            dataDictionary, 
                                                            brokerContext);
        }


        /*
        ** -----------------------------------------------------------------------
        **  Method:      CreateDataAttributeValue
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Create an Data Attribute Value
        /// </summary>
        public virtual IDataAttributeValue CreateDataAttributeValue(int dorlelioRepresentation,
                                                                    uint tag,
                                                                    string objectType)
        {
            if (dataDictionary == null)
            {
                SetupDataDictionary();
            }

            return DataItemsFactoryUtil.CreateDataAttributeValue(dorlelioRepresentation, tag, objectType, 
                                                                 dataDictionary, brokerContext);
        }


        /*
        ** -----------------------------------------------------------------------
        **  Method:      StoreObject
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Store the Data Object 
        /// </summary>
        public virtual void StoreObject(IDataObject dataObject,
                                        IPersistentDataObject parent,
                                        out IPersistentDataObject objectPersistentData)
        {
            // The first store creates the controller; the controller must implement IDataStore, or
            // the cast below throws InvalidCastException.
            if (writeController == null)
            {
                SetupWriteController();
            }

            ((IDataStore)writeController).StoreObject(dataObject, parent, out objectPersistentData);
        }


        /*
        ** -----------------------------------------------------------------------
        **  Method:      StoreObjects
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Store the Data Objects
        /// </summary>
        public virtual void StoreObjects(System.Collections.IList dataObjectCltn,
                                                IPersistentDataObject parent,
                                                out System.Collections.IList objectCltn)
        {
            if (writeController == null)
            {
                SetupWriteController();
            }

            ((IDataStore)writeController).StoreObjects(dataObjectCltn, parent, out objectCltn);
        }



        /*
        ** -----------------------------------------------------------------------
        **  Method:      PushObject
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Push the Data Object to the storage repository
        /// </summary>
        public virtual void PushObject(IDataObject dataObject,
                                       int parentSequenceNumber, int transferControl)
        {
            // The first push creates the controller, which must implement IDataSinkConnection for
            // the cast below.
            if (writeController == null)
            {
                SetupWriteController();
            }
            // for changing frameNickname and frameNumber tags
            if ((dataObject != null) && (privatePS != null) && (dataObject.IsKindOfType("Frame")))
            {
                // Runs before the push, so the frame reaches the controller already modified: it
                // gets the value captured from the preceding MFImage, the identifier captured from
                // the preceding Series and the next frame number. Example: pushing an MFImage and
                // then three Frames stamps those frames with 1, 2 and 3; a second MFImage resets
                // the count, so its frames start at 1 again.
                DAIUtil.SetDataObjectValue(dataObject, 0x20019000u, privatePS);
                DAIUtil.SetStringValue(dataObject, 0x0020000Eu, imageSeriesUID);
                // Incremented before it is written, so numbering starts at 1 after the reset to 0.
                newFrameNumber++;
                DAIUtil.SetUInt32Value(dataObject, 0x2001107Cu, newFrameNumber);
            }
            ((IDataSinkConnection)writeController).PushObject(dataObject, parentSequenceNumber, transferControl);
            // for changing frameNickname and frameNumber tags
            if ((dataObject != null) && (dataObject.IsKindOfType("MFImage")))
            {
                // Captured after the push, so the MFImage itself is passed on as given and only
                // the Frames that follow it are altered.
                privatePS = DAIUtil.GetDataObjectValue(dataObject, 0x20019000u);
                // Restarts numbering for the frames of this image.
                newFrameNumber = 0;
            }

            if ((dataObject != null) && (dataObject.IsKindOfType("Series")))            
            {
                // Read after the push; the value stays in effect for every later altered Frame
                // until another Series is pushed, and it is null if no Series has been pushed yet.
                imageSeriesUID = DAIUtil.GetStringValue(dataObject, 0x0020000Eu);
            }
        }


        /*
        ** -----------------------------------------------------------------------
        **  Method:      PushObjectWithBulk
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Push data object with Bulk to multi format        
        /// </summary>   
        public virtual void PushObjectWithBulk(IDataObject dataObject, int parentSequenceNumber,
                                               int transferControl, IBulkDataCluster bulkDataCluster)
        {

            // Unlike PushObject, objects pushed here are passed on without frame renumbering and
            // do not update the captured image or series values.
            if (writeController == null)
            {
                SetupWriteController();
            }
     
            ((IDataSinkConnection)writeController).PushObjectWithBulk(dataObject, parentSequenceNumber, transferControl, bulkDataCluster);
        }


        /*
        ** -----------------------------------------------------------------------
        **  Method:      PushObjects
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Push the Data Object to the storage repository
        /// </summary>
        public virtual void PushObjects(System.Collections.IList dataObjects,
                                        int parentSequenceNumber,
                                        int transferControl)
        {
            // List pushes also bypass the per-object frame handling of PushObject; the items reach
            // the controller as given.
            if (writeController == null)
            {
                SetupWriteController();
            }

            ((IDataSinkConnection)writeController).PushObjects(dataObjects, parentSequenceNumber, transferControl);
        }


        /*
        ** -----------------------------------------------------------------------
        **  Method:      PushObjectsWithBulk
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Push data objects with Bulk to multi format
        /// </summary>
        public virtual void PushObjectsWithBulk(System.Collections.IList dataObjects, int parentSequenceNumber,
                                                 int transferControl, IBulkDataCluster bulkDataCluster)
        {
            // Bulk list pushes likewise go straight to the controller without frame renumbering.
            if (writeController == null)
            {
                SetupWriteController();
            }

            ((IDataSinkConnection)writeController).PushObjectsWithBulk(dataObjects, parentSequenceNumber, transferControl, bulkDataCluster);
        }

    
        /*
        ** -----------------------------------------------------------------------
        **  Method:      CloseSinkConnection
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Closing MultiFormat Data Sink Connection. 
        /// </summary>
        public virtual void CloseSinkConnection()
        {
            // Closing the sink and closing the repository take the same path: both drop the access
            // connection and the write controller.
            CloseRepositoryConnection();
        }

        /*
        ** -----------------------------------------------------------------------
        **  Method:      DataDictionaryIdVersion
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// The Data Dictionary Version.
        /// </summary>
        public virtual string DataDictionaryIdVersion
        {
            get 
            {
                // Reads the cached dictionary without the lazy load used by Dictionary, so
                // dataDictionary must already have been set by an earlier factory call, a read of
                // Dictionary or an assignment; the issuer and modality getters below share this
                // requirement.
                return dataDictionary.DataDictionaryIdVersion;
            }
        }


        /*
        ** -----------------------------------------------------------------------
        **  Method:      DataDictionaryIdIssuer
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// The Data Dictionary Id Issuer
        /// </summary>
        public virtual string DataDictionaryIdIssuer
        {
            get 
            {
                return dataDictionary.DataDictionaryIdIssuer;
            }
        }


        /*
        ** -----------------------------------------------------------------------
        **  Method:      DataDictionaryIdModality
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// The Data Dictionary ID Modality
        /// </summary>
        public virtual string DataDictionaryIdModality
        {
            get 
            {
                return dataDictionary.DataDictionaryIdModality;
            }
        }


        /*
        ** -----------------------------------------------------------------------
        **  Method:      Dictionary
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Gets/Sets the Data Dictionary Information Model
        /// </summary>
        public virtual IDataDictionary Dictionary
        {
            get 
            {
                // Loads from the factory on first read. Assigning a value beforehand keeps the
                // factory from being consulted, and assigning null makes the next read load from
                // the factory again.
                if (dataDictionary == null)
                {
                    SetupDataDictionary();
                }
                return dataDictionary;
            }
            set 
            {
                dataDictionary = value;
            }
        }


        /*
        ** -----------------------------------------------------------------------
        **  Method:      CanEject
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Determines if the connection to the object can be ejected
        /// </summary>
        public virtual bool CanEject()
        {
            // The short-circuit keeps the cast from running on a null or non-ejectable connection;
            // the result is false in those cases.
            return accessConnection is IEject && ((IEject)accessConnection).CanEject();
        }


        /*
        ** -----------------------------------------------------------------------
        **  Method:      Eject
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Releases connection to the object
        /// </summary>
        public virtual void Eject()
        {
            // Does nothing when the connection cannot eject, including after the connection is
            // closed.
            if (accessConnection is IEject)
            {
                ((IEject)accessConnection).Eject();
            }
        }


        /*
        ** -----------------------------------------------------------------------
        **  Method:      MediaLoad
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Load the disk in the CD\DVD drive on the local machine.
        /// </summary>
        public virtual void MediaLoad()
        {
            // Same silent no-op as Eject when the connection lacks IEject.
            if (accessConnection is IEject)
            {
                ((IEject)accessConnection).MediaLoad(); 
            }
        }


        /*
        ** -----------------------------------------------------------------------
        **  Method:      ConfigurationData
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Gets/Sets the Configuration Data
        /// </summary>
        public virtual IDataObject ConfigurationData
        {
            get 
            {
                return configurationData;
            }
            set 
            {
                configurationData = value;
            }
        }
    
        /*
        ** -----------------------------------------------------------------------
        **  Method:      VolumeLabel
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Gets the Volume Label
        /// </summary>
        public virtual string VolumeLabel
        {
            get 
            {
                if (accessConnection is IGetVolumeLabel)
                {
                    return ((IGetVolumeLabel)accessConnection).VolumeLabel;
                }
                else
                {
                    // Fallback text, also returned after the connection is closed.
                    return "<unknown>";
                }
            }
        }


        /*
        ** -----------------------------------------------------------------------
        **  Method:      Name
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Getting/Setting Name is meaningless in the case of MultiFormat.
        /// </summary>
        public virtual string Name
        {
            get 
            {
                return null;
            }
            // An assigned value is discarded, so the getter keeps returning null.
            set 
            {

            }
        }


        /*
        ** -----------------------------------------------------------------------
        **  Method:      ControlModel
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Gets/Sets the control model
        /// </summary>
        public virtual IDataObject ControlModel
        {
            get 
            {
                // Reading does not create the controller, so null comes back until a store, push
                // or ControlModel assignment has run.
                if (writeController == null)
                {
                    return null;
                }
                else
                {
                    return ((IInitialize)writeController).ControlModel;
                }
            }
            set
            {
                // Assigning does create the controller (an existing one is reused), so the model
                // lands on the same controller that later stores and pushes use. This needs Init
                // first, and the model is applied after the controller's own Init has run.
                SetupWriteController();
                ((IInitialize)writeController).ControlModel = value;
            }
        }

        /*
        ** -----------------------------------------------------------------------
        **  Method:      SetupDataDictionary()
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Setup the data dictionary
        /// </summary>
        private void SetupDataDictionary()
        {
          
            // The factory's Dictionary is read once; a null result leaves the field null, so the
            // next caller tries again.
            if (dataDictionary == null && dataDictionaryFactory != null)
            {
                dataDictionary = dataDictionaryFactory.Dictionary;
            }
        }


        /*
        ** -----------------------------------------------------------------------
        **  Method:      SetupController()
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Setup the controller 
        /// </summary>
        private IMultiFormatController SetupController(string brokerAlias)
        {
            if (LogEvent.repositoryConnection.isOn)
            {
                Log.LogInfo(LogEvent.repositoryConnection, "MultiFormatSinkConnection: activating " + brokerAlias);
            }

            // The alias is resolved in the broker for this connection's context; the instance must
            // implement IMultiFormatController, or the cast throws InvalidCastException.
            IMultiFormatController controller = (IMultiFormatController)contextBroker.CreateInstance(brokerAlias);
            // Passes this connection as well, so the controller holds a reference back to it; the
            // configuration and performer parameters are the references held at this moment.
            controller.Init(multiFormatSink, 
                            this, 
                            accessConnection,
                            brokerContext,
                            configurationData,
                            performerInParamsData);
            return controller;
        }

        /// <summary>
        /// Setup the controller 
        /// </summary>
        private void SetupWriteController()
        {
            // The guard ensures that repeated calls from the push methods and the ControlModel
            // setter create only one controller per connection until it is closed.
            if (writeController == null)
            {
                writeController = SetupController("writeController");
            }
        }
        /// <summary>
        /// Sets or Gets the Session ID
        /// </summary>
        public virtual string SessionID
        {
            get 
            {
                return sessionStoreID;
            }
            set
            {
                sessionStoreID = value;
            }
        }
    }
}
