namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim {
    using System;
    using System.Text;
    using System.Collections;
    using System.Globalization;
    using System.Collections.Generic;

    using Zentevik.EvvaVex.Private.Interfaces.Process;
    using Zentevik.EvvaVex.Private.Interfaces.Dicom;
    using Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim;
    using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
    using Zentevik.EvvaVex.Private.Interfaces.Utilities;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
    using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
    using Zentevik.EvvaVex.Public.Exceptions;

    using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit;
    using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;

    using Zentevik.EvvaVex.Public.InformationModels.Dicom;

    using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;
    using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
    using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;

    using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
    using Zentevik.EvvaVex.Private.Base.Utilities;
    using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
    using Zentevik.EvvaVex.Private.Base.Utilities.Config;
    using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
    using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
    using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
    using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
    using Zentevik.EvvaVex.Private.Base.Utilities.Repository;

    using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim;
    using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Utilities;
    using Zentevik.EvvaVex.Private.Connectivity.Utilities;

    /// <summary>
    /// A transformer of a composite/normalized object
    /// from DICOM/PIIM realm to a PIIM/DICOM realm.
    /// </summary>
    public class PMSDICOMCodec : ICodec, IConfiguration, IInParamsConfiguration, ISetConnectionUsageContext, IBrokerContext {

        /// <summary>
        /// Tag of the sequence in which FindAndMoveMPPSTags stores the single MPPS object it builds
        /// for a series. A series that already carries this tag never gets a second one, and the
        /// composite's MPPS attributes are then discarded instead.
        /// </summary>
        private const uint mppsPrivateSeqTag = 0x1001101Au;

        /// <summary>
        /// Export filter built by InitializeFilterConverter when the store settings hold filter
        /// definitions. It stays null otherwise, and filterConverterInitialized keeps the
        /// definition lookup from running again for this instance.
        /// </summary>
        private IMultipleConversion filterConverter;
        private IList supportedSOPs;
        private IDataDictionary dataDictForNormalized;
        private IDataDictionary dataDictForComposite;
        /// <summary>
        /// Native connection whose session ID is copied into converter context data.
        /// ExportExternalConvertDICOMComposite hands it to external converters as their data object
        /// factory, and GetTargetConfiguredSOPs checks whether it exposes an accepted association.
        /// </summary>
        internal IDataRepositoryConnection nativeRepositoryConnection;
        /// <summary>
        /// The last object IsLeafObject confirmed as a plain leaf. NormalizedToComposite skips the
        /// leaf check when its first object is this same instance, and IsLeafObject clears it
        /// whenever it returns for any other kind of object.
        /// </summary>
        private IDataObject latestSeenLeaf;
        private IConversion piim2DicomConvertor;
        private IConversion dicom2PiimConvertor;
        private Broker contextBroker;
        private IDataObject configurationData;
        private IDataObject storeSettings;
        private IDataObject retrieveSettings;
        private TransferSettings storeTransferSettings;
        private TransferSettings retrieveTransferSettings;
        private IDataObjectVerifier retrieveVerifier;
        private bool retrieveRejectInvalidObjectsStop;
        private IDataObjectVerifier storeVerifier;
        private bool storeRejectInvalidObjectsStop;
        private IDataObjectVerifier filterVerifier;
        private IDataRepository importContextTargetDataRepository;
        private IDataRepositoryConnection importContextTargetDataRepositoryConnection;
        private IDataObject importContextTargetConfigData;
        private IDataRepository exportContextSourceDataRepository;
        private IDataRepositoryConnection exportContextSourceDataRepositoryConnection;
        private IDataObject exportContextSourceConfigData;
        private IDataDictionary sourceDataDictionaryForPMGFilter;
        private bool pmgFilteringIgnoreLeftovers;
        internal IDataObject mergedSeriesAttributes;
        /// <summary>
        /// Per-level caches indexed by position in the hierarchy, with 0 for the leaf and higher
        /// indices further up, each allocated with 10 slots. The composite and original-normalized
        /// arrays serve NormalizedToComposite, and cachedNormalizedObjects serves
        /// CompositeToNormalized. Slot i is reused while the next object at level i matches on key
        /// attributes, so consecutive leaves below the same parents do not rebuild those parents.
        /// </summary>
        private IDataObject[] cachedCompositeObjects;
        private IDataObject[] cachedNormalizedObjects;
        private IDataObject[] cachedNormalizedOriginalObjects;
        /// <summary>
        /// Frame and volume codecs are created on first need and keep the import flag they were
        /// given at creation, even if the import context changes later.
        /// </summary>
        private IFrameCodec frameCodec;
        private IFrameCodec volumeCodec;
        private IReferenceConversion referenceConverter;
        /// <summary>
        /// Stream windows chained by SetFramePixelData across the frames of one multi-frame object:
        /// predecessor is the window of the previous frame, successor the window already prepared
        /// for the next frame.
        /// </summary>
        private IBulkDataWindowStream predecessor;
        private IBulkDataWindowStream successor;
        private bool isConverterConfigured;
        /// <summary>
        /// Set true once an export has run an SF-to-MF conversion, and never reset. Every later
        /// presentation-state, SR or KOS export through this instance therefore takes the SF-to-MF
        /// reference conversion path.
        /// </summary>
        private bool isSF2MFTransfer;
        private bool convertXRayMFImage;
        /// <summary>
        /// Mandatoriness per object type name and tag, filled by GetAttributeMandatoriness so that
        /// FilterConfiguredAttributesOutOfComposite does not walk the definitions again for a type
        /// and tag it has already seen.
        /// </summary>
        private Dictionary<string, IDictionary<uint, int>> filterAttrDefsForObjTypes;
        /// <summary>
        /// Tags of the MPPS type definition. They are read once from the dictionary and reused for
        /// every later import into a PIIM repository.
        /// </summary>
        private IList<uint> mppsObjDefTags;
        private IDataObject inParamsData;
        /// <summary>
        /// External converter class ID and class ID array, read from the store settings on export
        /// or from the retrieve settings on import. Both directions share these fields and read
        /// them only while still null, so whichever direction runs first fixes them for this
        /// instance.
        /// </summary>
        private string externalConverterCOMCLSID;
        private string[] externalConverterArray;
        /// <summary>
        /// Shared switch telling the plug-in creators whether to reuse a cached instance. It is
        /// reassigned from the settings before most converter lookups, so its value comes from the
        /// most recent read, whichever setting that was.
        /// </summary>
        private bool createPlugInOnce;
        /// <summary>
        /// SOP class UID of the leaf most recently extracted in CompositeToNormalized. A cached
        /// ancestor is rebuilt when the next composite carries a different SOP class, compared
        /// case-insensitively.
        /// </summary>
        private string cachedSopClassUID;
        private bool allowAnonymizeInitialized;
        private bool filterConverterInitialized;
        private AnonymizeController anonymizeController;
        /// <summary>
        /// SOP class UIDs for which export anonymization refuses to run. NormalizedToComposite
        /// throws a VerificationException for any resulting composite whose SOP class is on this
        /// list.
        /// </summary>
        private string[] restrictSopsList;
        /// <summary>
        /// Keys of missing-attribute warnings already logged during import. Each attribute,
        /// normalized-object and composite-name combination is therefore warned about once per
        /// codec instance, since the dictionary is never cleared.
        /// </summary>
        private Dictionary<string, bool> messageTracker;

        /// <summary></summary>
        private string brokerContext = "DORLELIO_DICOM";
        /// <summary></summary>
        private bool verifyComposites = true;
        /// <summary></summary>
        private bool optimizeNormalizeAttributeByRef = true;

        /// <summary></summary>
        private bool convertDICOMPixelDataToPixelData = true;

        /// <summary></summary>
        private bool isPSOrSROnlyTransfer = true;

        /// <summary></summary>
        private bool preferStreamOverRandom = Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping.Wall.RootGetBoolean("PMSDICOMCodec","preferStreamOverRandomDefault",false);

        /// <summary>
        /// Plug-in cache keyed by class ID string and shared by the private-SOP converters, the
        /// external converters and the MF/SF converters. A class ID used for two kinds of converter
        /// therefore shares one entry, and the cast on retrieval must fit the kind being asked for.
        /// </summary>
        private Hashtable cachedConverterPlugins = new Hashtable(10);


        /// <summary>
        /// Constructs a DICOM codec according to the specified arguments.
        /// <method>
        /// Obtains a valid broker context, stores the DataDictionary for PIIM "normalized"
        /// , and instantiates the two converters needed for data transfomation.
        /// </method>
        /// </summary>
        /// <param name="aDataDictForNormalized"></param>
        public PMSDICOMCodec(IDataDictionary aDataDictForNormalized) {
            // The broker is fetched for the default context. This constructor leaves the composite
            // dictionary and the native connection null. With no composite dictionary
            // InitializeVerifier returns null, so no store or retrieve verification runs for an
            // instance built this way.
            this.contextBroker = Broker.GetBroker(this.brokerContext);
            this.dataDictForNormalized = aDataDictForNormalized;
            // Both converters get the normalized dictionary. The export converter's dictionary for
            // ID resolution is set separately by SetACPExportContext.
            this.piim2DicomConvertor = new PIIM2DICOMConvertor();
            ((ISetDictionary) this.piim2DicomConvertor).Dictionary = this.dataDictForNormalized;
            this.dicom2PiimConvertor = new DICOM2PIIMConvertor();
            ((ISetDictionary) this.dicom2PiimConvertor).Dictionary = this.dataDictForNormalized;
        }

        /// <summary>
        /// Constructs a DICOM codec according to the specified arguments.
        /// <method>
        /// Delegates to the primary constructor using default dictionaries.
        /// </method>
        /// </summary>
        public PMSDICOMCodec() : this(DAIDictionaryUtil.PIIMDictionary,
                                      DAIDictionaryUtil.DICOMDictionary,
                                      null) {
        }


        /// <summary>
        /// Constructs a DICOM codec according to the specified arguments.
        /// <method>
        /// Obtains the broker context, stores the supplied DataDictionaries for PIIM "normalized"
        /// and DICOM "composite" and the native repository connection,
        /// and instantiates the normalized/composite and the composite/normalized converters.
        /// </method>
        /// </summary>
        /// <param name="aDataDictForNormalized"></param>
        /// <param name="aDataDictForComposite"></param>
        /// <param name="theNativeRepositoryConnection"></param>
        public PMSDICOMCodec(IDataDictionary aDataDictForNormalized,
                             IDataDictionary aDataDictForComposite,
                             IDataRepositoryConnection theNativeRepositoryConnection) {
            // Same setup as the one-argument constructor, plus the composite dictionary. That
            // dictionary is used for verification, anonymization, filtering mandatoriness and the
            // type reassignment of exported composites.
            this.contextBroker = Broker.GetBroker(this.brokerContext);
            this.dataDictForNormalized = aDataDictForNormalized;
            this.dataDictForComposite  = aDataDictForComposite;
            this.nativeRepositoryConnection = theNativeRepositoryConnection;
            this.piim2DicomConvertor           = new PIIM2DICOMConvertor();
            ((ISetDictionary) this.piim2DicomConvertor).Dictionary = dataDictForNormalized;
            this.dicom2PiimConvertor           = new DICOM2PIIMConvertor();
            ((ISetDictionary) this.dicom2PiimConvertor).Dictionary = dataDictForNormalized;
        }


        /// <summary></summary>
        public virtual bool ConvertXRayMFImage {
            // Selects the X-ray path. NormalizedToComposite then treats entry 1 as frame data and
            // uses ConvertXASFToBIGComposite when a plug-in is configured, and
            // ConvertSFToMFComposite collects frame data from tag 0x2001107D instead of
            // 0x7FE00010.
            set { convertXRayMFImage = value; }
        }

        /// <summary>
        /// Configure this property to determine if a composite involved has to be verified.
        /// </summary>
        public virtual bool VerifyComposites {
            // When false, neither direction runs a verifier. When true, an object that fails
            // verification is rejected with a FailException or a VerificationException, depending
            // on the configured reject action.
            set { verifyComposites = value; }
        }


        /// <summary>
        /// Configure this property to determine if the normalization process has to create
        /// new attributes copying existing values or has to reference existing attributes.
        /// </summary>
        public virtual bool OptimizeNormalizeAttributeByRef {
            // The public CompositeToNormalized overload that takes a factory sets this to false,
            // and it stays false for later calls until it is set again.
            set { optimizeNormalizeAttributeByRef = value; }
        }


        /// <summary>
        /// Determines whether DICOM pixel data is converted to PIIM pixel data.
        /// </summary>
        public virtual bool ConvertPixelData {
            // Passed on to the composite-to-normalized converter for every leaf except enhanced
            // spectroscopy. For that leaf the converter keeps whatever value it was last given.
            set { convertDICOMPixelDataToPixelData = value; }
        }

        /// <summary>
        /// Get or set the Broker context
        /// </summary>
        public virtual string BrokerContext {
            get { return brokerContext; }
            set {
                brokerContext = value;
                // Only the broker is refetched. Objects already created through the previous
                // broker, such as verifiers, the reference converter and the codecs, are kept.
                this.contextBroker = Broker.GetBroker(this.brokerContext);
            }
        }


        /// <summary>
        /// Get or set the transfer configuration information; the store and retrieve settings are taken from it.
        /// </summary>
        public virtual IDataObject ConfigurationData {
            get { return this.configurationData; }
            set {
                this.configurationData = value;
                if (configurationData != null) {
                    // The store and retrieve settings are read from two fixed configuration tags.
                    // A settings object that is absent is stored as null, but the TransferSettings
                    // built earlier for it stays. Setting ConfigurationData to null changes
                    // neither. Filter converter, anonymization and any built verifier are not
                    // rebuilt here.
                    this.storeSettings = (IDataObject)ConfigUtil.GetConfigAttributeValue(configurationData, 0x30011078u, false);
                    if (storeSettings != null) {
                        storeTransferSettings = new TransferSettings(storeSettings);
                    }
                    this.retrieveSettings = (IDataObject)ConfigUtil.GetConfigAttributeValue(configurationData, 0x30011079u, false);
                    if (retrieveSettings != null) {
                        retrieveTransferSettings = new TransferSettings(retrieveSettings);
                    }
                }
            }
        }


        /// <summary>      
        /// Set context information to use for composite/normalized transformation with DICOM realm UIDS.
        /// A target repository connection is required.
        /// </summary>
        public virtual void SetACPImportContext(IDataRepository              targetDataRepository,
                                                IDataRepositoryConnection    targetDataRepositoryConnection,
                                                IDataObject                  targetConfigData) {
            // A non-null target connection switches CompositeToNormalized into transfer (import)
            // mode. Bulk-data support, restoring presentation-state references, MPPS handling, the
            // codecs' import flag, missing-attribute warnings and the strict handling of unknown
            // SOP classes all depend on it.
            this.importContextTargetDataRepository = targetDataRepository;
            this.importContextTargetDataRepositoryConnection = targetDataRepositoryConnection;
            this.importContextTargetConfigData = targetConfigData;
        }


        /// <summary>
        /// Set context information to use for normalized/composite transformation with DICOM realm UIDS.
        /// A source repository connection is required.
        /// </summary>
        public virtual void SetACPExportContext(IDataRepository              sourceDataRepository,
                                                IDataRepositoryConnection    sourceDataRepositoryConnection,
                                                IDataObject                  sourceConfigData) {
            // If the source repository exposes its dictionary, that dictionary becomes the one for
            // PMG filtering and for the export converter's ID resolution. A repository without one
            // leaves any earlier dictionary in place.
            this.exportContextSourceDataRepository = sourceDataRepository;
            this.exportContextSourceDataRepositoryConnection = sourceDataRepositoryConnection;
            this.exportContextSourceConfigData = sourceConfigData;
            if (exportContextSourceDataRepository is IGetDataDictionary) {
                this.sourceDataDictionaryForPMGFilter = ((IGetDataDictionary) exportContextSourceDataRepository).Dictionary;
            }
            if (sourceDataDictionaryForPMGFilter != null && piim2DicomConvertor != null) {
                //Set the PIIM/DICOM dictionary map "for id resolution"
                ((PIIM2DICOMConvertor) piim2DicomConvertor).DictionaryForId = sourceDataDictionaryForPMGFilter;
            }
        }


        /// <summary>
        /// 
        /// </summary>
        public virtual bool TransferInProgress {
            set {}
        }


        /// <summary>
        /// Converts the given DICOM/PIIM composite into a PIIM/DICOM normalized vector of IDataObjects.
        /// The data object factory broker context has to be supplied for proper normalized leafs creation.
        /// </summary>
        public virtual IList CompositeToNormalized(IDataObject   compositeObject,
                                                   string        brokerAliasForNormalized) {
            // The composite's patient ID is handed to the reference converter before the
            // conversion runs. The other public overload does not do this.
            GetReferenceConverter().ActivePatientID =  DAIUtil.GetStringValue(compositeObject, 0x00100020u);
            return CompositeToNormalized(compositeObject, null, brokerAliasForNormalized);
        }


        /// <summary>
        /// Converts the given DICOM/PIIM composite into a PIIM/DICOM normalized vector of IDataObjects.
        /// The data object factory has to be supplied for proper normalized leafs creation.
        /// </summary>
        public virtual IList CompositeToNormalized(IDataObject         compositeObject,
                                                   IDataObjectFactory  dataObjectFactory) {
            // A caller-supplied factory forces attributes to be copied rather than shared by
            // reference (see HaveAttributeInObject). No broker alias is passed, so
            // ExtractFromComposite and the MPPS step create their objects through the factory.
            if (dataObjectFactory != null) {
                OptimizeNormalizeAttributeByRef = false;
            }
            return CompositeToNormalized(compositeObject, dataObjectFactory, null);
        }


        /// <summary>
        /// Set a list of SOPs(sop classes UIDs)'s that are supported
        /// by the destination application entity (e.g. the image archive).
        /// </summary>
        public IList SupportedSOPs {
            // Used twice on export. ConvertPrivateSop looks for unsupported-SOP handlers only when
            // the SOP class is missing from this list. The final check fails the export with code
            // 4098 when a resulting SOP class is missing here but present in the target's
            // configured SOP list. Null disables both.
            set { this.supportedSOPs = value; }
        }


        /// <summary>
        /// Converts the given PIIM/DICOM normalized objects into
        /// DICOM/PIIM composite objects.
        /// <method>
        /// Check for conversion of single frame into multi frame.
        /// Copy the persistent parts of the normalized objects into one composite,
        /// convert it, apply the configured filtering, private SOP conversion,
        /// reference conversion, anonymization, verification and external conversions.
        /// </method>
        /// </summary>
        /// <param name="normalizedObjects"></param>
        /// <param name="dataObjectFactory"></param>
        /// <returns> Returns IDataObject array containing the converted object(s).
        /// </returns>
        public virtual IDataObject[] NormalizedToComposite(IList normalizedObjects, IDataObjectFactory dataObjectFactory) {
            // An empty list yields null rather than an exception. Entry 1 is read right below, so
            // input is expected to hold at least two entries.
            if (normalizedObjects.Count == 0) {
                return null;
            }

            bool isSF2MFComposite = false;
            // Input is either a leaf-first list of objects (leaf at 0, ancestors after it) or
            // frame data whose first entry is itself a list. When entry 1 is a list whose first
            // object is a spectroscopy frame, the frame data sits one position further in
            // (loopOffset 1), as it also does on the X-ray path.
            bool nestedArray  = normalizedObjects[0] is IList;
            bool mfSpectrAvailable = false;
            IList mfSpectrMetaData = null;
            IDataObject singleNormalizedSpectrumFrame = null;
            if (normalizedObjects[1] is IList) {
                mfSpectrMetaData = (IList) normalizedObjects[1];
                singleNormalizedSpectrumFrame = (IDataObject) mfSpectrMetaData[0];
                mfSpectrAvailable = singleNormalizedSpectrumFrame.IsKindOfType("SpectroscopyFrame");
            }

            int loopOffset = 0;
            if (mfSpectrAvailable || convertXRayMFImage) {
                loopOffset = 1;
            }
            int i;
            // Nested-type attributes are added throughout the input, nested lists included, before
            // anything is copied into the composite.
            for (i = 0; i < normalizedObjects.Count; i++) {
                CheckForAddingNestedTypeAttribute(normalizedObjects[i]);
            }

            IDataObject lNormalizedLeafObject      = null;
            IDataObject[] requestedCompositeObject = null;
            IDataObject firstNormalizedObject      = null;
            // Context value for the normalized-to-composite converter: 0 by default, 1 for nested
            // Frame lists, and 2 when a single/multi-frame plug-in handles the nested list.
            int twoStepMFtoSFprocessing = 0;

            if (nestedArray) {
                mfSpectrMetaData = (IList) normalizedObjects[loopOffset];
                singleNormalizedSpectrumFrame = (IDataObject) mfSpectrMetaData[0];
            }
            string mf2sfConvertorCOMCLSID = null;
            // For nested input, the plug-in class ID and the reuse flag are looked up by the first
            // frame's type and SOP class. Finding a plug-in drops the composite caches, so no
            // ancestor composite from an earlier call is reused in this one.
            if (storeSettings != null) {
                if (nestedArray) {
                    string frameSopClassUID = DAIUtil.GetStringValue(singleNormalizedSpectrumFrame, 0x00080016u);
                    mf2sfConvertorCOMCLSID = storeTransferSettings.GetStringValue(singleNormalizedSpectrumFrame.Type, frameSopClassUID, 0x3001108Au);
                    createPlugInOnce = storeTransferSettings.GetBooleanValue(singleNormalizedSpectrumFrame.Type, frameSopClassUID, 0x30011489u);
                    if (mf2sfConvertorCOMCLSID != null) {
                        cachedNormalizedOriginalObjects = null;
                        cachedCompositeObjects = null;
                    }
                }
            }
            if (!nestedArray) {
                firstNormalizedObject = (IDataObject) normalizedObjects[0];
            }
            // Leaves and nested frame lists are composed into one composite; any other input is,
            // like an unknown nested list, no object for composition (code 2).
            if (nestedArray || latestSeenLeaf == firstNormalizedObject || IsLeafObject(firstNormalizedObject)) {
                // The composite starts empty and is filled from the top of the hierarchy down. The
                // loop runs from the last (root) entry to index 0, so the leaf's attributes are
                // copied after its ancestors'.
                lNormalizedLeafObject = dataObjectFactory.CreateDataObject(null);
                for (i = normalizedObjects.Count - 1; i >= 0; i--) {
                    // Entries above the leaf, or above loopOffset for nested input, are ancestors
                    // and go through the composite cache. The leaf position, and for nested input
                    // every index up to loopOffset, falls to the branches below.
                    if (i > (nestedArray ? loopOffset : 0)) {
                        IDataObject normalizedObject = (IDataObject) normalizedObjects[i];
                        if (LogEvent.dorlelioDicomCodec.isOn) {
                            Log.LogInfo(LogEvent.dorlelioDicomCodec, "Copying N-" + normalizedObject.Type + " into Composite.");
                        }
                        IDataObject cachedCompositeObject = dataObjectFactory.CreateDataObject(null);
                        // MoveAllAttributes empties what it moves, so a copy of the cached composite is moved into the
                        // leaf: the cache keeps its attributes for the next leaf below the same parents.
                        ((IPkgDataObject) cachedCompositeObject).CopyFrom(GetCachedCompositeObject(i, normalizedObject, dataObjectFactory));
                        DAIUpdateUtil.MoveAllAttributes(cachedCompositeObject, lNormalizedLeafObject, false);
                    } else if (nestedArray) {
                        // Nested input is frame or volume data, so the PS/SR-only flag is cleared
                        // for good. The first frame's type then picks the path: Frame or
                        // SpectroscopyFrame goes to the frame codec, VolumeDefinition to the
                        // volume codec, otherwise a configured plug-in is used, and without one
                        // the transfer fails with code 2.
                        isPSOrSROnlyTransfer = false;
                        // Two-step conversion for converting normalized single frame to multi-frame etc.
                        if (singleNormalizedSpectrumFrame.IsKindOfType("Frame") || singleNormalizedSpectrumFrame.IsKindOfType("SpectroscopyFrame")) {
                            if (frameCodec == null) {
                                frameCodec = new DORLELIOFrameCodec();
                                ((IImportContext) frameCodec).ImportContext = importContextTargetDataRepositoryConnection != null;
                            }
                            frameCodec.FramesToComposite(normalizedObjects, lNormalizedLeafObject);
                        } else if (singleNormalizedSpectrumFrame.IsKindOfType("VolumeDefinition")) {
                            if (volumeCodec == null) {
                                volumeCodec = new DORLELIOVolumeCodec();
                                ((IImportContext) volumeCodec).ImportContext = importContextTargetDataRepositoryConnection != null;
                            }
                            volumeCodec.FramesToComposite(normalizedObjects, lNormalizedLeafObject);
                        } else if (mf2sfConvertorCOMCLSID != null) {
                            twoStepMFtoSFprocessing = 2;
                            // On the X-ray path the helper consumes indices 0 and 1 together. i is
                            // stepped down one extra time so the loop ends without visiting index
                            // 0 again. Example: at i = 1 the helper runs, i becomes 0, the loop
                            // decrement makes it -1, and the loop stops.
                            if (convertXRayMFImage) {
                                lNormalizedLeafObject = ConvertXASFToBIGComposite(lNormalizedLeafObject, normalizedObjects);
                                i--;
                            } else {
                                // Reached only with loopOffset 0, because a spectroscopy frame
                                // list has already gone to the frame codec. The single-frame list
                                // at index 0 is nested into the composite.
                                lNormalizedLeafObject = ConvertSFToBIGComposite(lNormalizedLeafObject, normalizedObjects);
                            }
                        } else {
                            string errorComment = "Unknown object for composition";
                            Log.LogNonRecoverableError(LogEvent.dorlelioDicomCodec, errorComment);
                            ThrowFailException(errorComment, 2);
                        }
                    } else {
                        IDataObject normalizedObject = (IDataObject) normalizedObjects[i];
                        // Leaf step: any nested mixed-series object is moved out of the caller's
                        // leaf into the composite first, then the leaf's attributes are copied. An
                        // Image leaf clears the PS/SR-only flag.
                        CheckForMixedSeriesAttributes(normalizedObject, lNormalizedLeafObject);
                        if (normalizedObject.IsKindOfType("Image")) {
                            isPSOrSROnlyTransfer = false;
                        }
                        if (LogEvent.dorlelioDicomCodec.isOn) {
                            Log.LogInfo(LogEvent.dorlelioDicomCodec, "Copying N-" + normalizedObject.Type + " into Composite.");
                        }

                        ((IPkgDataObject) lNormalizedLeafObject).CopyFrom(normalizedObject);
                    }
                }

                // Frame-list input marks the converter context as 1 even though no plug-in ran.
                if (nestedArray && singleNormalizedSpectrumFrame.IsKindOfType("Frame")) {
                    twoStepMFtoSFprocessing = 1;
                }
                if (lNormalizedLeafObject != null) {
                    ((ISetConverterContext) piim2DicomConvertor).ConverterContext = twoStepMFtoSFprocessing;
                    // Conversion is skipped when the configuration is a PIIM file repository, or
                    // when the composite carries the private SOP class UID compared here. The same
                    // SOP class check later skips verification.
                    bool isPiimFileRepository = configurationData != null && configurationData.IsKindOfType("PIIMFileRepository");
                    string sopClass = DAIUtil.GetStringValue(lNormalizedLeafObject, 0x00080016u);
                    isSF2MFComposite = sopClass != null && sopClass.Equals("1.3.46.670589.2.2.1.1");
                    if (!isSF2MFComposite && !isPiimFileRepository) {
                        // convert normalized object to composite
                        SetContext(piim2DicomConvertor);
                        lNormalizedLeafObject = piim2DicomConvertor.Convert(lNormalizedLeafObject);
                    }

                }
                // A null result from the factory or from the conversion fails with code 2.
                if (lNormalizedLeafObject == null) {
                    ThrowFailException("Failure converting PIIM-compliant-composite to DICOM data object.", 2);
                }
                // Export filtering: the filter converter is set up on first use. When it returns
                // no object, the whole call returns null and nothing is stored. Otherwise only its
                // first output continues.
                if (storeSettings != null) { // Export DICOM Filtering
                    if (!filterConverterInitialized) {
                        this.InitializeFilterConverter();
                    }
                    if (filterConverter != null) {
                        IDataObject [] filteredComposites = filterConverter.Convert(lNormalizedLeafObject);
                        if (filteredComposites != null && filteredComposites.Length > 0) {
                            lNormalizedLeafObject = filteredComposites[0];
                        } else {
                            return null;
                        }
                    }
                }

                // SF-to-MF plug-in path. The composite is converted, and each input single frame's
                // SOP instance UID is mapped to the new multi-frame instance UID, which in turn is
                // mapped to its SOP class. Later reference conversions can then redirect
                // references to the frames. Private SOP conversion is not attempted on this path.
                if (mf2sfConvertorCOMCLSID != null) {
                    isSF2MFTransfer = true;
                    lNormalizedLeafObject = ConvertSFToMFComposite(lNormalizedLeafObject, mf2sfConvertorCOMCLSID, dataObjectFactory, singleNormalizedSpectrumFrame.Type);
                    //create a composites array to pass on to anonymization
                    requestedCompositeObject = new IDataObject[1];
                    requestedCompositeObject[0] = lNormalizedLeafObject;
                    if (lNormalizedLeafObject == null) {
                        ThrowFailException("Failure doing SF to MF Conversion ", 2);
                    }
                    string multiFrameImageSopInstanceUid = DAIUtil.GetStringValue(lNormalizedLeafObject, 0x00080018u);
                    string multiFrameImageSopClassUid = DAIUtil.GetStringValue(lNormalizedLeafObject, 0x00080016u);
                    ArrayList normalizedSFImages = (ArrayList) normalizedObjects[loopOffset];
                    for (ushort sfImageNr = 0; sfImageNr < normalizedSFImages.Count; sfImageNr++) {
                        string sopInstanceUID = DAIUtil.GetStringValue((IDataObject) normalizedSFImages[sfImageNr], 0x00080018u);
                        GetReferenceConverter().SetSOPInstanceUIDMappingForSFReference(sopInstanceUID, multiFrameImageSopInstanceUid);
                        GetReferenceConverter().SetmfSOPInstance2mfSOPClassMapping(multiFrameImageSopInstanceUid, multiFrameImageSopClassUid);
                    }
                } else {
                    //verify whether this object require any conversion to private SOP or not
                    string sopClassUID = DAIUtil.GetStringValue(lNormalizedLeafObject, 0x00080016u);
                    // Private SOP conversion runs only when store transfer settings exist. If it
                    // reports a conversion but produced nothing, null is returned and the
                    // composite is dropped.
                    if (sopClassUID != null && storeTransferSettings != null) {
                        bool mandatoryAttSuccessFlag = false;
                        string objectType = ((ISopTypeMapping) dataDictForNormalized).SopClassUIDToDataObjectType(sopClassUID);
                        requestedCompositeObject = ConvertPrivateSop(lNormalizedLeafObject, sopClassUID, objectType, out mandatoryAttSuccessFlag);
                        if (mandatoryAttSuccessFlag && requestedCompositeObject == null) {
                            return null;
                        }
                    }
                }
                //In case there is no matching SOP found, it would be handled gracefully by using basic composite object
                if (requestedCompositeObject == null) {
                    requestedCompositeObject = new IDataObject[1];
                    requestedCompositeObject[0] = lNormalizedLeafObject;
                }
                // After conversion, each composite's Type is reset from the composite dictionary
                // by its SOP class when the dictionary knows that class. Composites that are not
                // IPkgDataObject, judged by the first one only, keep their type.
                if (requestedCompositeObject[0] is IPkgDataObject) {
                    for (int dataobjNr = 0; dataobjNr < requestedCompositeObject.Length; dataobjNr++) {
                        //In case of custom SOP classes, the dictionary might have been updated with the new entry so obtaining
                        //with the same SOP class UID
                        string sopClassUID = DAIUtil.GetStringValue(requestedCompositeObject[dataobjNr], 0x00080016u);
                        if (sopClassUID != null) {
                            string objectType = ((ISopTypeMapping) dataDictForComposite).SopClassUIDToDataObjectType(sopClassUID);
                            if (objectType != null) {
                                ((IPkgDataObject) requestedCompositeObject[dataobjNr]).Type = objectType;
                            }
                        }
                    }
                }      
                // The plug-in configuration for presentation-state reference conversion is
                // consulted only until an image or frame input has been seen by this instance. The
                // answer is kept in a field.
                if (isPSOrSROnlyTransfer && storeSettings != null) {
                    isConverterConfigured = storeTransferSettings.IsConverterConfigured(0x3001108Au);
                }
                //Image Reference Conversion SF to MF within Presentation state object
                if (storeSettings != null && firstNormalizedObject != null) {
                    // Presentation states, SR and KOS documents have their single-frame references
                    // rewritten to multi-frame ones when this instance has done an SF-to-MF
                    // conversion, now or in an earlier call. The same happens when only such
                    // documents have passed so far and a plug-in is configured.
                    if (firstNormalizedObject.IsKindOfType("PresentationState") ||
                        firstNormalizedObject.IsKindOfType("SRDocument") ||
                        firstNormalizedObject.IsKindOfType("KOSDocument")) {
                        if (isSF2MFTransfer || (isPSOrSROnlyTransfer && isConverterConfigured)) {
                            //while export the PS/SR reference could be SF-SF or SF-MF(2-step). We need to convert SF-SF ref to SF-MF case.
                            bool flag =  false;
                            requestedCompositeObject[0] =
                                GetReferenceConverter().ConvertSFReference2MFReference(requestedCompositeObject[0],
                                                                                       storeSettings,
                                                                                       dataDictForNormalized,
                                                                                       exportContextSourceDataRepositoryConnection, ref flag);
                            // When the reference converter reports a change for a presentation
                            // state, a copy of the normalized presentation state is attached to
                            // the composite under 0x20019001. On import,
                            // ConvertMFReferencesInPSToSF reads this same tag back and restores
                            // its attributes.
                            if (flag && firstNormalizedObject.IsKindOfType("PresentationState")) {
                                IDataObject normalizedCopy = dataObjectFactory.CreateDataObject(null);
                                ((IPkgDataObject) normalizedCopy).CopyFrom(((IDataObject) normalizedObjects[0]));
                                DAIUtil.SetDataObjectValue(requestedCompositeObject[0], 0x20019001u, normalizedCopy);
                            }
                        }
                    }
                }

                //Anonymization
                if (!allowAnonymizeInitialized) InitializeAnonymize();
                if (anonymizeController != null) {
                    for (int count = 0; count < requestedCompositeObject.Length; count++) {
                        // For each composite, a SOP class on the restricted list aborts with a
                        // VerificationException. Otherwise the repository's anonymization settings
                        // from the store settings are used, falling back to the local system's.
                        string compositeType = DAIUtil.GetStringValue(requestedCompositeObject[count], 0x00080016u);
                        if (restrictSopsList != null && ((IList) restrictSopsList).Contains(compositeType)) {
                            throw new VerificationException("Anonymization cannot be performed for '" + lNormalizedLeafObject.Type + "'\n Skipping the store for this composite..");
                        }
                        IDataObject anonRepSettings = this.GetRepositoryDicomAnonSettings(storeSettings);
                        if (anonRepSettings == null)                            
                            anonRepSettings = GetSystemDicomAnonSettings();
                        requestedCompositeObject[count] = anonymizeController.AnonymizeComposite(compositeType, anonRepSettings,
                                                                                                 configurationData,
                                                                                                 requestedCompositeObject[count]);
                    }
                }
                
                // Perform the configured value/attribute conversions on the internal/external composite
                if (storeSettings != null) {
                    // Value conversions and filtering run on every composite after anonymization.
                    for (int count = 0; count < requestedCompositeObject.Length; count++) {
                        requestedCompositeObject[count] = ConvertOrFilterAttributes(requestedCompositeObject[count], storeSettings, true);
                    }
                }
            } else {
                ThrowFailException("Unknown object for composition", 2);
            }

            // Verification applies to every resulting composite except the private SF-to-MF one.
            // The verifier is built on first need. A null verifier also means verification is off,
            // so the settings are read again on each call for as long as that holds.
            if(verifyComposites && !isSF2MFComposite) {
                if(storeVerifier == null) {
                    InitializeStoreVerifier();
                }
                if(storeVerifier != null) {
                    for(int count = 0; count < requestedCompositeObject.Length; count++) {
                        if(!storeVerifier.VerifyDataObject(requestedCompositeObject[count])) {
                            StringBuilder errorMsg = new StringBuilder();
                            errorMsg.Append("Composite data object can not be verified: ")
                                    .Append(lNormalizedLeafObject.Type)
                                    .Append(" going from normalized -> composite");
                            // The configured reject action decides how the failure surfaces: STOP
                            // gives a FailException with code 2, and anything else gives a
                            // VerificationException.
                            if(storeRejectInvalidObjectsStop) {
                                // Fail the conversion; transfer will fail
                                ThrowFailException(errorMsg.ToString(), 2);
                            } else {
                                throw new VerificationException(errorMsg.ToString());
                            }
                        }
                    }
                }
            }
            
            //Perform external convert
            if (storeSettings != null) {
                // The class ID and the ID array are read from the store settings only if not yet
                // known, since an earlier import may already have filled them. The reuse flag is
                // read again on every call.
                if(externalConverterCOMCLSID == null) {
                    externalConverterCOMCLSID = ConfigUtil.GetConfigStringValue(storeSettings, 0x30011003u, false);
                }
                if(externalConverterArray == null) {
                    externalConverterArray = DAIUtil.GetStringArrayValue(storeSettings, 0x30011453u);
                }
                createPlugInOnce = ConfigUtil.GetConfigBooleanValue(storeSettings, 0x30011489u, false);
                // Having both a single class ID and an array is a configuration error. The message
                // lists every array entry followed by the single ID.
                if (externalConverterArray != null && externalConverterCOMCLSID != null) {
                    StringBuilder failMsg = new StringBuilder();
                    failMsg.Append("'");
                    foreach (string strData in externalConverterArray) {
                        failMsg.Append(strData).Append(", ");
                    }
                    failMsg.Append("'").Append(", ").Append(externalConverterCOMCLSID);
                    throw new FailException("StoreSettings should contain either ConverterComclsid or ConverterComclsidArray, not both, " + failMsg);
                }
                // With an array, every composite passes through each converter in order, each
                // converter receiving the previous one's output.
                if (externalConverterArray != null) {
                    for (int noComposites = 0; noComposites < requestedCompositeObject.Length; noComposites++) {
                        for (int count = 0; count < externalConverterArray.Length; count++) {
                            requestedCompositeObject[noComposites] =
                                ExportExternalConvertDICOMComposite(requestedCompositeObject[noComposites], externalConverterArray[count]);
                        }
                    }
                } else if (externalConverterCOMCLSID != null) {
                    for (int noComposites = 0; noComposites < requestedCompositeObject.Length; noComposites++) {
                        requestedCompositeObject[noComposites] = ExportExternalConvertDICOMComposite(requestedCompositeObject[noComposites], externalConverterCOMCLSID);
                    }
                }
            }

            // Export converters may return null. Such entries are skipped here and stay null in
            // the returned array.
            foreach (IDataObject requestedObject in requestedCompositeObject) {
                if (requestedObject != null){
                    string compositeObjectStr = DAIUtil.GetStringValue(requestedObject, 0x00080016u);
                    // A SOP class the target does not accept but that appears in its configured
                    // SOP list fails with code 4098. A class missing from both lists passes, and
                    // so does every class when supportedSOPs is null.
                    if(this.supportedSOPs != null && !supportedSOPs.Contains(compositeObjectStr)){                       
                        IList sops = GetTargetConfiguredSOPs();
                        if(sops != null && sops.Contains(compositeObjectStr)){
                            ThrowFailException("Target supports the SOP Class in configuration,but not associated check the configuration",
                                4098);
                        }
                    }	
                }
            }
            return requestedCompositeObject;
        }


        /// <summary>        
        /// Check for composite/creation Filter defintions.  If defined create the Filter object to use later on        
        /// </summary>        
        private void InitializeFilterConverter() {            
            // Filter definitions in the store settings decide whether an ExportFilterConverter is
            // used at all.
            IDataObject filterDefs = DAIUtil.GetDataObjectValue(this.storeSettings, 0x300114E0u); 

            if (filterDefs != null) {
                filterConverter = new ExportFilterConverter();
                IContextData cxt = filterConverter as IContextData;
                if (cxt != null) {
                    // Create data object with information from configurationData for PmgFilter
                    IDataObject dataObject = DataItemsFactoryUtil.CreateIDataObject((Broker) null);
                    dataObject.InitFrom(inParamsData);
                    DAIUpdateUtil.MoveAllAttributes(configurationData, dataObject, false);
                    ISessionID session = nativeRepositoryConnection as ISessionID;
                    if (session != null) {
                        string sessionId = session.SessionID;
                        if (!string.IsNullOrEmpty(sessionId)) {
                            DAIUtil.SetStringValue(dataObject, 0x4001650Au, sessionId);
                        }
                    }

                    cxt.ContextData = dataObject;

                }
            }           
            // Marked done even without definitions, so the lookup runs once per instance.
            filterConverterInitialized = true;
        }


        /// <summary>
        /// Converts the composite into a private SOP when a converter is configured for it
        /// or when the target does not support its SOP class.
        /// </summary>
        /// <param name="composite"></param>
        /// <param name="sopClass"></param>
        /// <param name="objectType"></param>
        /// <param name="converted"></param>
        /// <returns></returns>
        private IDataObject[] ConvertPrivateSop(IDataObject composite, string sopClass, string objectType, out bool converted) {
            converted = false;
            // A converter configured in the store settings for this SOP class is tried first,
            // through CheckAndConvert.
            IDataObject[] compositeObjects = null;
            //First check for whether the generic processing can be done
            converted = CheckAndConvert(composite, sopClass, objectType, out compositeObjects);

            //Ensure the current sopclass is not supported by the target, also supported list is not null
            if (!converted && this.supportedSOPs != null && !this.supportedSOPs.Contains(sopClass)) {
                IList sops = GetTargetConfiguredSOPs();
                if (sops != null && !sops.Contains(sopClass)) {
                    IDataObject[] unsupportedSopHandlers = DAIUtil.GetDataObjectArrayValue(storeSettings, 0x300114DBu);
                    //If not supported iterate through the defined handlers for conversions
                    if (unsupportedSopHandlers != null) {
                        // Handlers are tried in order, and the first whose converter accepts the
                        // composite wins. Its output replaces the composite, and the old instance
                        // UID is mapped to the new ones. Empty output (null, or a null first
                        // entry) returns null with converted still true, which makes
                        // NormalizedToComposite drop the composite.
                        for (int count = 0; count < unsupportedSopHandlers.Length; count++) {
                            IMultipleConversion converter;
                            if (CanConvert(composite, sopClass, unsupportedSopHandlers[count], out converter)) {
                                converted = true;
                                if (converter == null) {
                                    throw new FailException("Converter can not be created");
                                }
                                string oldSopInstanceUID = DAIUtil.GetStringValue(composite, 0x00080018u);
                                compositeObjects = converter.Convert(composite);
                                if (compositeObjects != null && compositeObjects[0] != null) {
                                    UpdateReferences(compositeObjects, oldSopInstanceUID);
                                    break;
                                }
                                return null;
                            }
                        }
                    }
                }
            }
            return compositeObjects;
        }

        /// <summary>
        /// Update the Old to new Sop Instance UID mapping in the resolver for further use
        /// while converting any presentation state objects
        /// </summary>
        private void UpdateReferences(IDataObject[] compositeObjects, string oldSopInstanceUID) {
            // Each output composite registers an old-to-new instance UID mapping and a
            // new-instance-to-SOP-class mapping. With two outputs, both new UIDs are mapped from
            // the same old UID. A null entry fails with AbsorbedException, after the entries
            // before it have already been registered.
            for (int count = 0; compositeObjects != null && count < compositeObjects.Length; count++) {
                IDataObject compositeObject = compositeObjects[count];
                if (compositeObject != null) {
                    string newSopInstanceUID = DAIUtil.GetStringValue(compositeObject, 0x00080018u);
                    string sopClassUID = DAIUtil.GetStringValue(compositeObject, 0x00080016u);

                    GetReferenceConverter().SetOld2NewSopInstanceMapping(oldSopInstanceUID, newSopInstanceUID);
                    GetReferenceConverter().SetNewSOPInstance2NewSOPClassMapping(newSopInstanceUID, sopClassUID);
                } else {
                    StringBuilder errorMsg = new StringBuilder();
                    errorMsg.Append("Converter: ");
                    errorMsg.Append(" returned null value in export context");
                    throw new AbsorbedException(errorMsg.ToString());
                }

            }
        }


        /// <summary>
        /// Retrieves a setting for the Local System from its current Configuration
        /// </summary>
        /// <param name="tag"> the tag of the setting to retrieve</param>
        private string GetSystemSetting(uint tag) {
            // Reads one string from the local system configuration; null when there is no local
            // system.
            string systemSetting = null;
            ConfigurationAccessLayer configAccess = Factory.ConfigurationAccessLayer;
            // get the data object for the system configuration from the repository
            IDataObject localSystem = configAccess.LocalSystem;
            if (localSystem != null) {
                systemSetting = DAIUtil.GetStringValue(localSystem, tag);
            }
            return systemSetting;
        }


        /// <summary>
        /// Checks whether the converter configured in the given handler can convert the composite.
        /// </summary>
        /// <param name="composite"></param>
        /// <param name="sopClass"></param>
        /// <param name="unsupportedSopHandlers"></param>
        /// <param name="converter"></param>
        /// <returns></returns>
        private bool CanConvert(IDataObject composite, string sopClass, IDataObject unsupportedSopHandlers, out IMultipleConversion converter) {            
            // Only converters that accept context data are tried. The cached instance is reused
            // (the reuse flag is passed as true), given fresh context, and then asked whether it
            // accepts the composite.
            bool canConvert = false;
            converter = null;
            string compositeConverterId = DAIUtil.GetStringValue(unsupportedSopHandlers, 0x300114E3u);
            converter = GetCachedConverter(true, compositeConverterId);
            if (converter != null && converter is IContextData) {
                SetContextForMultipleConverter(converter);
                if (converter.CanConvert(composite)) {
                    canConvert = true;
                }
            }
            return canConvert;
        }


        /// <summary>
        /// Set the context data object to be used when invoking the 
        /// multiple converters.
        /// The context includes system configuration, connection level
        /// context and parameters. 
        /// </summary>
        private void SetContextForMultipleConverter(IMultipleConversion converter) {
            // The context holds the local system's value for tag 0x00020012 and the connection's
            // non-empty session ID. InParamsData and the configuration are added, and the context
            // is assigned, only when the converter accepts context and InParamsData is set.
            IDataObject dataObject = DataItemsFactoryUtil.CreateIDataObject((Broker) null);
            dataObject.Init((string) null);

            string systemSetting = GetSystemSetting(0x00020012u);
            DAIUtil.SetStringValue(dataObject, 0x00020012u, systemSetting);

            ISessionID session = nativeRepositoryConnection as ISessionID;
            if (session != null) {
                string sessionId = session.SessionID;
                if (!string.IsNullOrEmpty(sessionId)) {
                    DAIUtil.SetStringValue(dataObject, 0x4001650Au, sessionId);
                }
            }
            if (converter is IContextData && inParamsData != null) {
                DAIUpdateUtil.MoveAllAttributes(inParamsData, dataObject, false);
                DAIUpdateUtil.MoveAllAttributes(configurationData, dataObject, false);
                ((IContextData) converter).ContextData = dataObject;
            }
        }


        /// <summary>
        /// Converts the composite with the converter configured in the store settings, if any.
        /// </summary>
        /// <param name="composite"></param>
        /// <param name="sopClass"></param>
        /// <param name="objectType"></param>
        /// <param name="compositeObjects"></param>
        /// <returns></returns>
        private bool CheckAndConvert(IDataObject composite, string sopClass, string objectType, out IDataObject[] compositeObjects) {
            bool converted = false;
            string compositeConverterId = null;
            compositeObjects = null;
            // A missing or empty converter ID means no conversion. If the settings name a
            // requested SOP class, it must appear in the target's configured SOP list; otherwise
            // the composite is left alone.
            compositeConverterId = storeTransferSettings.GetStringValue(objectType, sopClass, 0x300114E3u);
            if (!string.IsNullOrEmpty(compositeConverterId)) {
                string requestedSopClass = storeTransferSettings.GetStringValue(objectType, sopClass, 0x30011441u);
                IList configuredTargetSOPs = GetTargetConfiguredSOPs();
                if (string.IsNullOrEmpty(requestedSopClass) || 
                    !string.IsNullOrEmpty(requestedSopClass) && configuredTargetSOPs.Contains(requestedSopClass)) {
                    if (compositeConverterId != null) {
                        IMultipleConversion converter = null;
                        createPlugInOnce = storeTransferSettings.GetBooleanValue(objectType, sopClass, 0x30011489u);
                        converter = GetCachedConverter(createPlugInOnce, compositeConverterId);
                        if (converter == null) {
                            throw new FailException("Converter can not be created");
                        }
                        // The session ID is written into InParamsData itself, so it stays there
                        // for later converters and later calls.
                        ISessionID session = nativeRepositoryConnection as ISessionID;
                        if (session != null) {
                            string sessionId = session.SessionID;
                            if (!string.IsNullOrEmpty(sessionId)) {
                                DAIUtil.SetStringValue(inParamsData, 0x4001650Au, sessionId);
                            }
                        }
                        // Set the context for the multiple converters if the converter has the access to it
                        if (converter is IContextData && inParamsData != null) {
                            SetContextForMultipleConverter(converter);
                        }
                        string oldSopInstanceUID = DAIUtil.GetStringValue(composite, 0x00080018u);
                        // A converter that declines leaves compositeObjects null and converted
                        // false, so ConvertPrivateSop goes on to the unsupported-SOP handlers.
                        if (converter.CanConvert(composite)) {
                            converted = true;
                            compositeObjects = converter.Convert(composite);
                            UpdateReferences(compositeObjects, oldSopInstanceUID);
                        }
                    }
                }
            }
            return converted;
        }   


        /// <summary>        
        /// <method>
        /// Gets the configured target sops list based 
        /// upon the target being a media repository or an association.
        /// </method>
        /// </summary>        
        private IList GetTargetConfiguredSOPs() {
            // Media repositories read their SOP list from configuration and fall back to a fixed
            // list of all SOPs. For an accepted association the list comes from two other
            // configuration tags. Any other target yields null. ConfigurationData must be set
            // before this is called.
            IList sops = null;
            if (configurationData.IsKindOfType("DICOMMediaRepository")) {
                sops = ConfigUtil.AllSopsInPairs(configurationData, 0x300110BAu, 0x3001100Eu);
                if (sops == null) {
                    sops = DICOMSOPConstants.dicomAllACPSOPs;
                }
            } else if (nativeRepositoryConnection is IGetAcceptedAssociation) {
                sops = ConfigUtil.AllSopsInPairs(configurationData, 0x3007100Bu,
                                        0x30071002u);
            }
            return sops;
        }

        
        /// <summary>
        /// Utility function obtains the DicomAnonymizationSettings for the committed storage repository
        /// </summary>
        /// <param name="storeSettings"></param>
        /// <returns></returns>
        private IDataObject GetRepositoryDicomAnonSettings(IDataObject storeSettings) {
            // Null when the store settings or the nested anonymization settings object are absent.
            IDataObject storageRepositoryAnonSettings = null;
            if (storeSettings != null) {
                storageRepositoryAnonSettings = DAIUtil.GetDataObjectValue(storeSettings, 0x300114A3u);
            }
            return storageRepositoryAnonSettings;
        }

        /// <summary>
        /// Utility function to obtain the DicomAnonymizationSettings for the local system
        /// </summary>
        /// <returns></returns>
        private IDataObject GetSystemDicomAnonSettings() {
            // Reads the same anonymization tag from the local system configuration; null without a
            // local system.
            IDataObject systemDicomAnonSettings = null;
            ConfigurationAccessLayer configAccess = Factory.ConfigurationAccessLayer;
            // get the configuration data object for the local system from the repository
            IDataObject localSystem = configAccess.LocalSystem;
            if (localSystem != null) {
                systemDicomAnonSettings = (IDataObject) localSystem.GetAttributeValue(0x300114A3u);
            }
            return systemDicomAnonSettings;
        }


        /// <summary>
        /// Determines whether the given normalized object is a leaf of the hierarchy.
        /// </summary>
        /// <param name="normDataObject"></param>
        /// <returns></returns>
        public virtual bool IsLeafObject(IDataObject normDataObject) {
            // Multi-frame images, enhanced spectroscopy, Voxel and VolumeSet objects are never
            // treated as leaves here.
            if(MultiFrameUtils.IsMultiFrameImage(normDataObject) || MultiFrameUtils.IsEnhancedSpectroscopy(normDataObject) ||
               normDataObject.IsKindOfType("Voxel") ||
               normDataObject.IsKindOfType("VolumeSet")) {
                latestSeenLeaf = null;
                return false;
            }
            // Spectroscopy frames and volume definitions are leaves, but they are not remembered
            // in latestSeenLeaf.
            if (normDataObject.IsKindOfType("SpectroscopyFrame") || normDataObject.IsKindOfType("VolumeDefinition")) {
                latestSeenLeaf = null;
                return true;
            }
            string type = normDataObject.Type;
            IList childDefinitions = null;
            bool foreignLeaf = false;
            // A known type is a leaf when its definition has no children. An unknown type with a
            // SOP class UID is treated as a leaf. An unknown type without one is a leaf too, after
            // a warning, unless it is a Series.
            IDataObjectTypeDefinition lObjectDefinition = this.dataDictForNormalized.GetObjectTypeDefinition(type);
            if(lObjectDefinition != null) {
                childDefinitions = lObjectDefinition.Children;
            } else {
                string sopClassUID = DAIUtil.GetStringValue(normDataObject, 0x00080016u);
                if(sopClassUID == null) {
                    foreignLeaf = true;
                }
            }
            if(foreignLeaf) {
                if(normDataObject.IsKindOfType("Series")) {                 
                    return false;
                }
                Log.LogWarning(LogEvent.dorlelioDicomCodec,"No SOP Class UID attribute in data object with unknown type '" + type + "'.");
            }
            // Only this branch records the object, so a following NormalizedToComposite call whose
            // first entry is this same instance skips the check.
            if(childDefinitions == null || childDefinitions.Count == 0) {
                latestSeenLeaf = normDataObject;
                return true;
            }
            latestSeenLeaf = null;
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        public IDataObject InParamsData {
            // Context data handed to every converter that accepts it, through SetContext. The
            // external converters and CheckAndConvert write into it, so the object set here is
            // changed by the codec.
            set { this.inParamsData = value; }
            get { return this.inParamsData; }
        }

        /// <summary>
        /// Initializes the anonymization controller if anonymization is enabled.
        /// </summary>
        private void InitializeAnonymize(){
            // Runs once per instance, whatever the outcome.
            if (!allowAnonymizeInitialized) {
               string anonymizationEnabled = null;
                IDataObject objsetting = null;
                if (configurationData != null) {
                    objsetting = (IDataObject) (ConfigUtil.GetConfigAttributeValue(configurationData, 0x30011078u, false));
                }
                ConfigurationAccessLayer configAccess = Factory.ConfigurationAccessLayer;
                IDataObject localSystem = configAccess.LocalSystem;

                // The enable flag comes from InParamsData when present there, and otherwise from
                // the store settings as a value not tied to any object type or SOP class. Anything
                // but TRUE (any case) leaves anonymization off.
                if (inParamsData != null && inParamsData.HasAttribute(0x30011468u)) {
                    anonymizationEnabled = DAIUtil.GetStringValue(inParamsData, 0x30011468u);
                } else if (objsetting != null) {
                    TransferSettings objtransettings = new TransferSettings(objsetting);
                    anonymizationEnabled = objtransettings.GetStringValue(null, null,
                                                                                   0x30011468u);
                }
                if (string.Compare(anonymizationEnabled, "TRUE", true, CultureInfo.InvariantCulture) == 0) {
                    anonymizeController = new AnonymizeController(dataDictForComposite);
                    anonymizeController.InParamsData = this.inParamsData;
                    //Obtain the SOP class list from inParamsData
                    if (inParamsData != null) {
                        // The restricted SOP list comes from InParamsData. If that is empty, it
                        // comes from the query-tags object of the repository's anonymization
                        // settings, falling back to the local system's.
                        restrictSopsList = ((IDataObjectReadAccess) inParamsData).GetString(0x30011497u);
                    }
                    //else use the one present in the configuration data
                    if (restrictSopsList == null || restrictSopsList.Length < 1) {
                        IDataObject domainDicomAnonSettings = null;
                        if (objsetting != null) {
                            domainDicomAnonSettings = GetRepositoryDicomAnonSettings(objsetting);
                        }
                        if (domainDicomAnonSettings == null) {
                            domainDicomAnonSettings = GetSystemDicomAnonSettings();
                        }
                        IDataObject anonymizeQueryTags = null;
                        if (domainDicomAnonSettings != null) {
                            anonymizeQueryTags = DAIUtil.GetDataObjectValue(domainDicomAnonSettings, 0x3001148Du);
                        }
                        if (anonymizeQueryTags != null) {
                            restrictSopsList = ((IDataObjectReadAccess) anonymizeQueryTags).GetString(0x30011497u);
                        }
                    }
                    if (restrictSopsList != null) {
                        // Sorting leaves the check in NormalizedToComposite unchanged, since that
                        // check scans the whole array.
                        Array.Sort(restrictSopsList);
                    }
                }
                // Marked done whether or not anonymization was enabled, so later changes to the
                // settings or to InParamsData are not picked up.
                allowAnonymizeInitialized = true;
            }
        }


        /// <summary>
        /// Copy/filter attributes from the composite starting at the root node and
        /// going down the hierarchy for each child in normalizedObjectArray.
        /// <remark>
        /// The first item in the returned array is the leaf
        /// of the hierarchy described in the supplied DataDictionary.
        /// </remark>
        /// </summary>
        private ArrayList CompositeToNormalized(IDataObject  compositeObject,
                                                IDataObjectFactory  dataObjectFactory,
                                                string       brokerAliasForNormalized) {
            // A null composite returns null before any step runs.
            if(compositeObject == null) {
                return null;
            }
            // Transfer mode means an import target connection was set. Bulk data is assumed
            // supported in transfer mode unless the composite's context object says otherwise:
            // "false" in any case turns it off, a non-boolean value such as "yes" keeps it on, and
            // an empty value is ignored.
            bool transferMode = importContextTargetDataRepositoryConnection != null;
            bool supportsBulkData = transferMode;
            if (transferMode) {
                IContextAccess contextAccess = compositeObject as IContextAccess;
                if (contextAccess != null) {
                    object bulkAvailable = contextAccess.get_ContextObject(0x300114CBu);
                    if (bulkAvailable != null && !string.IsNullOrEmpty(bulkAvailable.ToString())) {
                        if (!bool.TryParse(bulkAvailable.ToString(), out supportsBulkData)) {
                            supportsBulkData = true;
                        }
                    }
                }
            }
            ((DICOM2PIIMConvertor) dicom2PiimConvertor).SupportsBulkData = supportsBulkData;

            // Retrieve-side external converters run before anything else touches the composite.
            // The class IDs are shared with export and only read while still null, and having both
            // kinds set fails.
            if (retrieveSettings != null) {
                if (externalConverterCOMCLSID == null) {
                    externalConverterCOMCLSID = ConfigUtil.GetConfigStringValue(retrieveSettings, 0x30011003u, false);
                }
                if (externalConverterArray == null) {
                    externalConverterArray = DAIUtil.GetStringArrayValue(retrieveSettings, 0x30011453u);
                }
                createPlugInOnce = ConfigUtil.GetConfigBooleanValue(retrieveSettings, 0x30011489u, false);
                if(externalConverterArray != null && externalConverterCOMCLSID != null) {
                    throw new FailException("RetrieveSettings should contain either ConverterComclsid or ConverterComclsidArray, not both");
                }
                // Each array entry converts the previous entry's output, and a null result stops
                // the import with AbsorbedException.
                if (externalConverterArray != null) {
                    for (int count = 0; count < externalConverterArray.Length; count++) {
                        compositeObject = ImportExternalConvertComposite(compositeObject, externalConverterArray[count]);
                    }
                } else if (externalConverterCOMCLSID != null) {
                    compositeObject = ImportExternalConvertComposite(compositeObject, externalConverterCOMCLSID);
                }
            }
            // Reset here and again in ConvertOrFilterAttributes. Only PMG filtering without an
            // export source sets it, and that later causes leftover attributes to be discarded.
            pmgFilteringIgnoreLeftovers = false;

            // execute the composite to normalized conversion.
            ((IImportContext) dicom2PiimConvertor).ImportContext = transferMode;

            // In transfer mode, a presentation state carrying the normalized copy stored on export
            // gets its attributes restored before conversion.
            if (transferMode) {
                ConvertMFReferencesInPSToSF(compositeObject);
            }
            // PartialConvert runs before filtering and verification. The full Convert comes later,
            // once the converter context and the pixel and patient-ID options are set.
            compositeObject = ((DICOM2PIIMConvertor) dicom2PiimConvertor).PartialConvert(compositeObject);

            //Perform the configured value/attribute conversions on the internal/external composite
            if (retrieveSettings != null) {
                compositeObject = ConvertOrFilterAttributes(compositeObject, retrieveSettings, false);
            }       
            // The same verifier rules as on export apply, built from the retrieve settings.
            if(verifyComposites) {
                if(retrieveVerifier == null) {
                    InitializeRetrieveVerifier();
                }
                if(retrieveVerifier != null && !retrieveVerifier.VerifyDataObject(compositeObject)) {
                    StringBuilder errorMsg = new StringBuilder();
                    errorMsg.Append("composite data object can not be verified: ")
                            .Append(compositeObject.Type)
                            .Append(" going from composite -> normalized");
                    if(retrieveRejectInvalidObjectsStop) {
                        // Fail the conversion; transfer will fail
                        ThrowFailException(errorMsg.ToString(), 2);
                    } else {
                        throw new VerificationException(errorMsg.ToString());
                    }
                }
            }

            // splitting the composite ...
            string objectType    = "FOREIGN";
            // objectType stays FOREIGN when the SOP class cannot be placed in the dictionary and
            // unknown objects are allowed.
            IDataObjectTypeDefinition leaf = null;
            int twoStepMFtoSFprocessing  = 0;
            // The original SOP class and instance UIDs are kept so that an MF-to-SF result can be
            // given them back in CreateMF2SFImageObject.
            String mfImageClassUID = DAIUtil.GetStringValue(compositeObject, 0x00080016u);
            string mfImageInstanceUID = DAIUtil.GetStringValue(compositeObject, 0x00080018u);
            string mf2sfConvertorCOMCLSID = null;
            if (retrieveSettings != null) {
                mf2sfConvertorCOMCLSID =  retrieveTransferSettings.GetStringValue(compositeObject.Type, mfImageClassUID, 0x3001108Au);
                createPlugInOnce = retrieveTransferSettings.GetBooleanValue(compositeObject.Type, mfImageClassUID, 0x30011489u);

                // With an MF-to-SF plug-in configured, image composites first record the MF class
                // mapping and the patient ID on the reference converter. The composite is then
                // converted, and the definition above the converted object's type becomes the
                // bottom of the hierarchy. A result with no SOP class fails with code 2.
                if (mf2sfConvertorCOMCLSID != null) {
                    // A MF -> SF converter is configured for this composite
                    if (compositeObject.IsKindOfType("ImageComposite")) {
                        GetReferenceConverter().MFReference = mfImageClassUID;
                        string sfSOPInstanceUID = DAIUtil.GetStringValue(compositeObject, 0x00080018u);
                        GetReferenceConverter().SetmfSOPInstance2mfSOPClassMapping(sfSOPInstanceUID, mfImageClassUID);
                        referenceConverter.ActivePatientID = DAIUtil.GetStringValue(compositeObject, 0x00100020u);
                    }
                    twoStepMFtoSFprocessing = 2;
                    compositeObject = ConvertMFToSFComposite(compositeObject, mf2sfConvertorCOMCLSID);
                    string leafobjecttype = DAIUtil.GetStringValue(compositeObject, 0x00080016u);
                    if (leafobjecttype != null) {
                        string objecttypename = ((ISopTypeMapping) dataDictForNormalized).SopClassUIDToDataObjectType(leafobjecttype);
                        leaf = GetObjectTypeDefinition(objecttypename).Parent;
                    } else { 
                        ThrowFailException("compositeToNormalized", 2);
                    }
                } else { 
                    // Without MF-to-SF conversion, a converter configured for the composite's type
                    // and SOP class may replace the composite with its first output.
                    compositeObject = ConvertToPrivateComposite(compositeObject);
                }
            }

            // The SOP class must be present, otherwise the call fails with code 2. It maps to an
            // object type, and EnhancedMRImage is renamed EMRImage when an MF-to-SF plug-in is
            // configured. Unknown types are allowed outside transfer mode or when the global
            // supportForeignObjects switch is on; they then become FOREIGN under the GeneralSeries
            // definition. Otherwise the call fails with code 4098.
            if(leaf == null) {
                string sopClass = null;
                try {
                    sopClass = DAIUtil.GetStringValue(compositeObject, 0x00080016u);
                    if(sopClass == null) {
                        ThrowFailException("No SOP Class UID value.", 2);
                    }
                } catch(NotPresentException notPresentException) {
                    throw new FailException("No SOP Class UID attribute.", notPresentException, 2);
                }
                
                objectType    = ((ISopTypeMapping) dataDictForNormalized).SopClassUIDToDataObjectType(sopClass);
                if(objectType != null) {
                    if(mf2sfConvertorCOMCLSID != null  && objectType.Equals("EnhancedMRImage")) {
                        objectType = "EMRImage";
                    }
                    try {
                        leaf = GetObjectTypeDefinition(objectType);
                    } catch(FailException failException) {
                        // When unknown types are allowed, leaf stays null here and the check below
                        // turns the object into FOREIGN.
                        bool allowUnknownSopInstants = !transferMode || Wall.RootGetBoolean("supportForeignObjects",false);
                        string errorMsg = "SopClass " + sopClass +
                                   " maps to " + objectType +
                                   " but that objectType is not in dataDictionary";
                        if(allowUnknownSopInstants) {
                            if(LogEvent.dorlelioDicomCodec.isOn) {
                                Log.LogInfo(LogEvent.dorlelioDicomCodec, errorMsg + ": now treating as FOREIGN");
                            }
                        } else {
                            Log.LogWarning(LogEvent.dorlelioDicomCodec, errorMsg);
                            throw new FailException(errorMsg, failException, 4098);
                        }
                    }
                }
                if(objectType == null || leaf == null) {
                    bool allowUnknownSopInstants = !transferMode || 
						Wall.RootGetBoolean("supportForeignObjects",false);
                    if(!allowUnknownSopInstants) {
                        string errorMsg = "No objectType mapping for SOP Class UID " + sopClass;
                        Log.LogWarning(LogEvent.dorlelioDicomCodec,errorMsg);
                        ThrowFailException(errorMsg, 4098);
                    } else {
                        objectType = "FOREIGN";
                        try {
                            leaf = dataDictForNormalized.GetObjectTypeDefinition("GeneralSeries");
                        } catch(NotPresentException notPresentException) {
                            throw new FailException("compositeToNormalized", notPresentException);
                        }
                    }
                }
            }

            // A multi-frame or enhanced spectroscopy leaf sets the context to 1, replacing the 2
            // set by an MF-to-SF plug-in.
            if(leaf != null) {
                if(MultiFrameUtils.IsMultiFrameImage(leaf) ||
                   MultiFrameUtils.IsEnhancedSpectroscopy(leaf)) {
                    twoStepMFtoSFprocessing = 1;
                }
            }
            ((ISetConverterContext) dicom2PiimConvertor).ConverterContext = twoStepMFtoSFprocessing;
            

            // Pixel value conversion from DICOM to PIIM
            if(!MultiFrameUtils.IsEnhancedSpectroscopy(leaf)) {
                ((DICOM2PIIMConvertor)dicom2PiimConvertor).ConvertDICOMImagePixelModule = convertDICOMPixelDataToPixelData;
            }

            SetContext(dicom2PiimConvertor);

            // AllowEmptyPatientID follows the target configuration when a value is given. TRUE in
            // any case after trimming enables it, and any other value disables it. An absent value
            // leaves the converter's setting unchanged.
            if (importContextTargetConfigData != null) {
                String allowEmptyPatientIDStr = ConfigUtil.GetConfigStringValue(importContextTargetConfigData, 0x30011443u, false);
                if (allowEmptyPatientIDStr != null) {
                    allowEmptyPatientIDStr = allowEmptyPatientIDStr.Trim();
                    ((DICOM2PIIMConvertor)dicom2PiimConvertor).AllowEmptyPatientID = (string.CompareOrdinal(allowEmptyPatientIDStr.ToUpper(), "TRUE") == 0);
                }
            }

            // A null conversion result fails with code 2.
            compositeObject = dicom2PiimConvertor.Convert(compositeObject);
            if(compositeObject == null) {
                ThrowFailException("Failure converting DICOM data object to PIIM-compliant-composite.", 2);
            }

            if(LogEvent.dorlelioDicomCodec.isOn) {
                Log.LogInfo(LogEvent.dorlelioDicomCodec, "Normalizing '" + objectType + "'.");
            }

            // build the vector of categories to create and
            // split the composite dataObject into
            // these categories and post-process the children
            IList attributeVector = compositeObject.Attributes;
            // Attributes are indexed by tag, and a repeated tag keeps its last attribute. Every
            // extraction removes its tags from the table, so whatever remains at the end are
            // attributes no level claimed.
            int attributeVectorLength = attributeVector.Count;
            UIntKeyDictionary<IDataAttribute> attrTable = new UIntKeyDictionary<IDataAttribute>(attributeVectorLength);
            for(int count = 0; count < attributeVectorLength; count++) {
                IDataAttribute current = (IDataAttribute)attributeVector[count];
                attrTable[current.Tag] = current;                
            }
            ArrayList definitionVector = new ArrayList(7);
            // FOREIGN adds the GeneralSeries definition twice. Index 0 is then a placeholder leaf
            // named FOREIGN that collects all leftover attributes, with the series hierarchy above
            // it.
            bool foreign = objectType == "FOREIGN";
            // Scan leaf definition upwards to add all the ancestors in the predecessor family
            if(foreign) {
                definitionVector.Add(leaf);
            }
            // Walks from the leaf to the root, so definitionVector[0] is the leaf and the last
            // entry is the root.
            while(leaf != null) {
                definitionVector.Add(leaf);
                leaf = leaf.Parent;
            }
            definitionVector.TrimToSize();
            int definitionVectorLength = definitionVector.Count;
            ArrayList frameForest = null;
            // Multi-frame and enhanced spectroscopy leaves get their frames built by the frame
            // codec, and VolumeSet leaves by the volume codec. Both write into frameForest and
            // receive the attribute table.
            if(!foreign && objectType != null && (MultiFrameUtils.IsMultiFrameImage(objectType,dataDictForNormalized) ||
               MultiFrameUtils.IsEnhancedSpectroscopy(objectType, dataDictForNormalized))) {
                frameForest = new ArrayList(10);
                
                if(frameCodec == null) {
                    frameCodec = new DORLELIOFrameCodec();
                    ((IImportContext)frameCodec).ImportContext = transferMode;
                }
                frameCodec.CompositeToFrames(compositeObject, frameForest, dataObjectFactory, brokerAliasForNormalized,
                                             dataDictForNormalized, attrTable);
            }
            if (objectType == "VolumeSet") {
                frameForest = new ArrayList(10);
                if (volumeCodec == null) {
                    volumeCodec = new DORLELIOVolumeCodec();
                    ((IImportContext) volumeCodec).ImportContext = transferMode;
                }
                volumeCodec.CompositeToFrames(compositeObject, frameForest, dataObjectFactory, brokerAliasForNormalized,
                                              dataDictForNormalized, attrTable);
            }
            // Create a proper tree of IDataObjects descending the concept hierarchy
            ArrayList normalizedForest = new ArrayList(definitionVectorLength);
            // Levels are built root first, so each cached ancestor is checked before its
            // descendants. Index 0, the leaf, is always extracted afresh, and its SOP class is
            // remembered for the cache check on the next composite. Insert(0) leaves the forest
            // leaf-first.
            for(int count = definitionVectorLength - 1; count >= 0; count--) {
                IDataObjectTypeDefinition objectDefinition = (IDataObjectTypeDefinition)definitionVector[count];
                IDataObject normalizedObject = null;
                if(count != 0) {
                    normalizedObject = GetCachedNormalizedObject(count, compositeObject, objectDefinition, attrTable, dataObjectFactory, brokerAliasForNormalized);
                } else {
                    normalizedObject = ExtractFromComposite(compositeObject, objectDefinition, attrTable, dataObjectFactory, brokerAliasForNormalized, foreign);
                    cachedSopClassUID = DAIUtil.GetStringValue(normalizedObject, 0x00080016u);
                }
                normalizedForest.Insert(0, normalizedObject);
            }
            IDataObjectModify lNormalizedLeafObject = (IDataObjectModify) normalizedForest[0];

            // Frame data goes in front of the leaf: a pair of lists takes positions 0 and 1, and a
            // single list takes position 0.
            if(frameForest != null) {
                if(frameForest[0] is IList) {
                    normalizedForest.Insert(0, frameForest[0]);
                    normalizedForest.Insert(1, frameForest[1]);
                    definitionVectorLength += 2;
                }  else {
                    normalizedForest.Insert(0, frameForest);
                    definitionVectorLength++;
                }
            }
            
            // For a PIIM target in transfer mode, MPPS attributes are moved to a series object
            // before leftovers are handed out, so they do not land in the leaf.
            if (transferMode && 
                RepositoryUtil.GetRepositoryTypeFromConfig(importContextTargetConfigData) == RepositoryType.PIIM) {
                if (mppsObjDefTags == null) {
                    mppsObjDefTags = this.GetMPPSTagListFromDictionary();
                }
                this.FindAndMoveMPPSTags(attrTable, normalizedForest, dataObjectFactory, brokerAliasForNormalized);
            }

            // With PMG filtering on import, only these three tags survive as leftovers, and
            // everything else still in the table is discarded. The logged count is taken after
            // these three have been removed.
            if(pmgFilteringIgnoreLeftovers) {
                uint tag = 0x20019000u;
                if(attrTable.ContainsKey(tag)) {
                    IDataAttribute dataAttribute = attrTable[tag];
                    HaveAttributeInObject(dataAttribute,tag,lNormalizedLeafObject, attrTable, dataObjectFactory);
                }
                tag = 0x20011065u;
                if(attrTable.ContainsKey(tag)) {
                    IDataAttribute dataAttribute = attrTable[tag];
                    HaveAttributeInObject(dataAttribute,tag,lNormalizedLeafObject, attrTable, dataObjectFactory);
                }
                tag = 0x1001100Eu;
                if(attrTable.ContainsKey(tag)) {
                    IDataAttribute dataAttribute = attrTable[tag];
                    HaveAttributeInObject(dataAttribute,tag,lNormalizedLeafObject, attrTable, dataObjectFactory);
                }
                if(LogEvent.dorlelioDicomCodec.isOn) {
                    Log.LogInfo(LogEvent.dorlelioDicomCodec,attrTable.Count + " left-over attributes are Discarded (PMG filtering)");
                }
            } else {
                if(LogEvent.dorlelioDicomCodec.isOn) {
                    Log.LogInfo(LogEvent.dorlelioDicomCodec, attrTable.Count + " left-over attributes going to '" + objectType + "'.");
                }
                // Passing null for the table keeps it unchanged while it is being enumerated.
                foreach(IDataAttribute dataAttribute in attrTable.Values) {
                    HaveAttributeInObject(dataAttribute, dataAttribute.Tag, lNormalizedLeafObject, null, dataObjectFactory);
                }
            }
            // For an MF-to-SF result, the leaf is replaced by a multi-frame object that carries
            // the single frames and the original MF UIDs.
            if(mf2sfConvertorCOMCLSID != null) {
                normalizedForest[0] = CreateMF2SFImageObject(normalizedForest,mfImageClassUID , mfImageInstanceUID );
            }
            
            return normalizedForest;
        }

        /// <summary>
        /// Moves the MPPS attributes of the composite into a private MPPS sequence of the series,
        /// or discards them if the series already holds such a sequence.
        /// </summary>
        private void FindAndMoveMPPSTags(UIntKeyDictionary<IDataAttribute> attrTable, 
                                         ArrayList normalizedObjects, IDataObjectFactory dataObjectFactory, 
                                         string brokerAliasForNormalized) {

            // The first Series object in the forest, if any, receives the MPPS data. Without one
            // nothing changes, and the MPPS attributes stay in the table as leftovers.
            IDataObject parentSeriesObject = null;
            foreach (object normObj in normalizedObjects) {
                IDataObject dataObj = normObj as IDataObject;
                if (dataObj != null && dataObj.IsKindOfType("Series")) {
                    parentSeriesObject = dataObj;
                    break;
                }
            }

            if (parentSeriesObject != null) {
                // A series that already holds the sequence keeps it, and the composite's MPPS
                // attributes are simply dropped from the table.
                if (parentSeriesObject.HasAttribute(mppsPrivateSeqTag)) { 
                    foreach(uint tag in mppsObjDefTags) {
                        if(attrTable.ContainsKey(tag)) {
                            attrTable.Remove(tag);
                        }
                    }
                } else {
                    // Otherwise a new MPPS object takes every MPPS attribute that is present and
                    // gets a fixed SOP class UID, a freshly generated instance UID and the series'
                    // modality. It is then stored as a one-element array on the series.
                    IDataObject mppsDataObject = null;
                    if (dataObjectFactory != null) {
                        mppsDataObject = dataObjectFactory.CreateDataObject("MPPS");
                    } else {
                        mppsDataObject = (IDataObject) contextBroker.CreateInstance(brokerAliasForNormalized);
                        ((IPkgDataObject) mppsDataObject).Init("MPPS", dataDictForNormalized);
                    }
                    foreach(uint tag in mppsObjDefTags) {
                        if(attrTable.ContainsKey(tag)) {
                            HaveAttributeInObject(attrTable[tag], tag, (IDataObjectModify) mppsDataObject, attrTable, dataObjectFactory);
                        }
                    }
                    DAIUtil.SetStringValue(mppsDataObject, 0x00080016u, "1.2.840.10008.3.1.2.3.3");
                    DAIUtil.SetStringValue(mppsDataObject, 0x00080018u, DicomUIDGenerator.DicomUID);
                    string modality = DAIUtil.GetStringValue(parentSeriesObject, 0x00080060u);
                    DAIUtil.SetStringValue(mppsDataObject, 0x00080060u, modality);
                                     
                    DAIUtil.SetDataObjectArrayValue(parentSeriesObject, mppsPrivateSeqTag, new IDataObject[] {mppsDataObject});
                }
            }
        }


        
        /// <summary>
        /// Lists every attribute tag of the MPPS definition in definition order. A missing
        /// definition surfaces from GetObjectTypeDefinition.
        /// </summary>
        private IList<uint> GetMPPSTagListFromDictionary() {
            IDataObjectTypeDefinition mppsDef = this.GetObjectTypeDefinition("MPPS");
            IList attrDefList = mppsDef.AttributeDefinitions;

            IList<uint> listOfTags = new List<uint>(attrDefList.Count);
            for (int count = 0; count < attrDefList.Count; count++) {
                uint tag = ((IDataAttributeDefinition)attrDefList[count]).Tag;
                listOfTags.Add(tag);
            }
            return  listOfTags;
        }
        

        /// <summary>
        /// Converts the composite with the converter configured in the retrieve settings, if any.
        /// </summary>
        /// <param name="compositeObject"></param>
        /// <returns></returns>
        private IDataObject ConvertToPrivateComposite(IDataObject compositeObject) {
         
            // The converter and the reuse flag are looked up by the composite's type and SOP
            // class. A converter that declines leaves the composite unchanged, and only the first
            // of several outputs is kept.
            string objectType = DAIUtil.GetStringValue(compositeObject, 0x00080016u);
            string compositeConverterId = retrieveTransferSettings.GetStringValue(compositeObject.Type, objectType, 0x300114E3u);
            createPlugInOnce = retrieveTransferSettings.GetBooleanValue(compositeObject.Type, objectType, 0x30011489u);
            if (!string.IsNullOrEmpty(compositeConverterId)) {
                IDataObject[] composites = null;
                IMultipleConversion converter = GetCachedConverter(createPlugInOnce, compositeConverterId);
                if (converter != null && converter.CanConvert(compositeObject)) {
                    composites = converter.Convert(compositeObject);
                    compositeObject = composites[0];
                }
            }
            return compositeObject;
        }

        /// <summary>
        /// Obtains the converter either from the cached collection or creates it
        /// </summary>
        /// <param name="createPlugInOnce"></param>
        /// <param name="converterClassID"></param>
        /// <returns></returns>
        private IMultipleConversion GetCachedConverter(bool createPlugInOnce, string converterClassID) {
            // With reuse on, a cached instance is returned when there is one. Otherwise a new
            // instance is created and put in the cache either way, so with reuse off each call
            // replaces the entry and a later reuse call gets the newest instance.
            IMultipleConversion compositeConverter = null;            
            if (createPlugInOnce) {
                compositeConverter = (IMultipleConversion) cachedConverterPlugins[converterClassID];
            }             
            if (compositeConverter == null) {
                compositeConverter = (IMultipleConversion) Factory.CreateInstance(converterClassID);                
                cachedConverterPlugins[converterClassID] = compositeConverter;
            } 
            
            return compositeConverter;
        }
       

        /// <summary>
        /// Updates the composite multi-frame references to single frames assuming
        /// that the converters are configured and will perform proper conversions
        /// </summary>
        private void ConvertMFReferencesInPSToSF(IDataObject theCompositeObject) {
            // Applies only to the one SOP class UID compared here, case-insensitively, and only
            // when the stored normalized copy is present and some referenced multi-frame image has
            // an MF-to-SF plug-in. The tag is then removed and the copy's attributes are moved
            // onto the composite itself.
            if (theCompositeObject != null) {
                string compositeClass = DAIUtil.GetStringValue(theCompositeObject, 0x00080016u);
                if (String.Compare(compositeClass, "1.2.840.10008.5.1.4.1.1.11.1", true, CultureInfo.InvariantCulture) == 0 &&
                        theCompositeObject.HasAttribute(0x20019001u)) {
                    IDataObject origRefImgSeq = DAIUtil.GetDataObjectValue(theCompositeObject, 0x20019001u);

                    if (origRefImgSeq != null) {
                        if (IsConvertersConfiguredForImageRefInPS(theCompositeObject)) {
                            ((IDataObjectWriteAccess) theCompositeObject).RemoveTag(0x20019001u);
                            DAIUpdateUtil.MoveAllAttributes(origRefImgSeq, theCompositeObject, false);
                        }
                    }
                }
            }
        }

        
        /// <summary>
        /// Checks whether a converter is configured for any multi-frame image
        /// referenced by the given presentation state.
        /// </summary>
        /// <param name="thePSObject"></param>
        /// <returns></returns>
        private bool IsConvertersConfiguredForImageRefInPS(IDataObject thePSObject) {            
            // Checks every item under 0x00081115 and every nested item under 0x00081140, mapping
            // each referenced SOP class to a type through the composite dictionary. One item with
            // an MF-to-SF plug-in in the retrieve settings is enough. Without retrieve settings
            // the result is false.
            bool isImageRefConverterConfigured = false;
            if (thePSObject != null && retrieveTransferSettings != null) {
                IDataObject[] refImages = DAIUtil.GetDataObjectArrayValue(thePSObject, 0x00081115u);
                if (refImages != null && refImages.Length != 0) {
                    foreach (IDataObject refImage in refImages) {
                        IDataObject[] multiFrameRefImage = DAIUtil.GetDataObjectArrayValue(refImage, 0x00081140u);

                        if (multiFrameRefImage != null && multiFrameRefImage.Length != 0) {
                            foreach (IDataObject mfObj in multiFrameRefImage) {
                                string sopClass = DAIUtil.GetStringValue(mfObj, 0x00081150u);                                
                                string objectType = ((ISopTypeMapping)dataDictForComposite).SopClassUIDToDataObjectType(sopClass);
                                string compositeConverterId = retrieveTransferSettings.GetStringValue(objectType, sopClass, 0x3001108Au);
                                if (compositeConverterId != null) {
                                    isImageRefConverterConfigured = true;
                                }
                            }                                                                               
                        }
                    }
                }                
            }

            return isImageRefConverterConfigured;
        }


        /// <summary>
        /// Converts the composite in import context with the given external converter.
        /// </summary>
        private IDataObject ImportExternalConvertComposite(IDataObject compositeObject, string externalConverterCOMCLSID) {
            // create an instance of the converter
            IConversion externalConverter = null;            
            // Uses the reuse flag as last read from the retrieve settings.
            if (createPlugInOnce) {
                externalConverter = (IConversion) cachedConverterPlugins[externalConverterCOMCLSID];
                if (LogEvent.dorlelioDicomCodec.isOn && externalConverter != null) {
                    Log.LogInfo(LogEvent.dorlelioDicomCodec, "Using cached Import Converter for: " + externalConverterCOMCLSID);
                }
            }            
            if (externalConverter == null) {
                externalConverter = (IConversion) Factory.CreateInstance(externalConverterCOMCLSID);                
                if (createPlugInOnce) {
                    cachedConverterPlugins[externalConverterCOMCLSID] = externalConverter;
                }
            }            
            // A class ID that creates nothing is reported as a configuration error.
            if(externalConverter == null) {                
                Log.LogNonRecoverableError(LogEvent.dorlelioDicomCodec,"External Converter is incorrectly configured");
                throw new FailException("External Converter is incorrectly configured");
            }
            // Converters that take a factory get the import target connection, or else the target
            // repository, whichever is one.
            if(externalConverter is IDataObjectFactoryCtl) {
                IDataObjectFactory dataObjectFactory = null;
                if(importContextTargetDataRepositoryConnection is IDataObjectFactory) {
                    dataObjectFactory = (IDataObjectFactory)importContextTargetDataRepositoryConnection;
                } else if(importContextTargetDataRepository is IDataObjectFactory) {
                    dataObjectFactory = (IDataObjectFactory)importContextTargetDataRepository;
                }
                if(dataObjectFactory != null) {
                    ((IDataObjectFactoryCtl)externalConverter).DataObjectFactory = dataObjectFactory;
                }
            }
            if(LogEvent.dorlelioDicomCodec.isOn) {
                Log.LogInfo(LogEvent.dorlelioDicomCodec, "Start Converting Composite object in import context using external convertor: " + externalConverterCOMCLSID + " :: inParamsData is " + ((inParamsData == null) ? "NULL" : "NOT NULL"));
            }
                 
            try {
                // If InParamsData lacks tag 0x30011010, the tag ConvertOrFilterAttributes reads
                // from the settings as its filtering mode, the tag is copied from the retrieve
                // settings or else set to FOREIGN. This happens before the converter gets
                // InParamsData as context, and the value stays in InParamsData.
                if ((retrieveSettings != null) && (inParamsData != null) && !inParamsData.HasAttribute(0x30011010u)) {
                    
                    if (retrieveSettings.HasAttribute(0x30011010u)) {
                        DataItemsFactoryUtil.CopyAttribute((IDataObjectReadAccess) retrieveSettings, 0x30011010u, 15,
                                                           -1,
                                                           (IDataObjectWriteAccess) inParamsData, (IDataObjectAttributeModify) inParamsData);
                    }  else {
                        DAIUtil.SetStringValue(inParamsData, 0x30011010u, "FOREIGN");
                    }                        
                }
                SetContext(externalConverter);
                compositeObject = externalConverter.Convert(compositeObject);                               
            } catch(Exception ex) {
                // Any converter exception is logged with its type and rethrown unchanged.
                Log.LogNonRecoverableError(LogEvent.dorlelioDicomCodec,
                                           "ExternalConverter fails to Convert composite in import context using external convertor: "
                                           + externalConverterCOMCLSID + ": " + ex.GetType().FullName ,ex);            
                throw;
            }
            // A null result is not accepted on import.
            if(compositeObject == null) {
                StringBuilder errorMsg = new StringBuilder();
                errorMsg.Append("externalConvertor: ");
                errorMsg.Append(externalConverterCOMCLSID);
                errorMsg.Append(" returned null value in import context");
                throw new AbsorbedException(errorMsg.ToString());
            }
            return compositeObject;
        }


        /// <summary>
        /// Converts the composite in export context with the given external converter.
        /// </summary>
        private IDataObject ExportExternalConvertDICOMComposite(IDataObject compositeObject, string externalConverterCOMCLSID) {
            // create an instance of the converter
            IConversion externalConverter = null;            
            // Same caching as on import, using the reuse flag as last read from the store
            // settings.
            if (createPlugInOnce) {
                externalConverter = (IConversion) cachedConverterPlugins[externalConverterCOMCLSID];
                if (LogEvent.dorlelioDicomCodec.isOn && externalConverter != null) {
                    Log.LogInfo(LogEvent.dorlelioDicomCodec,"Using cached Export Converter for:" + externalConverterCOMCLSID);
                }
            }            
            if (externalConverter == null) {
                externalConverter = (IConversion) Factory.CreateInstance(externalConverterCOMCLSID);
                if (createPlugInOnce) {
                    cachedConverterPlugins[externalConverterCOMCLSID] = externalConverter;
                }
            }           
            if(externalConverter == null) {                
                Log.LogNonRecoverableError(LogEvent.dorlelioDicomCodec,"External Converter is incorrectly configured");
                throw new FailException("External Converter is incorrectly configured");
            }
            // On export, the factory given to the converter is always the native connection, cast
            // directly.
            if(externalConverter is IDataObjectFactoryCtl) {
                ((IDataObjectFactoryCtl)externalConverter).DataObjectFactory = (IDataObjectFactory)nativeRepositoryConnection;
            }
            if(LogEvent.dorlelioDicomCodec.isOn) {
                Log.LogInfo(LogEvent.dorlelioDicomCodec, "Start Converting Composite DICOM object in export context using external convertor: "
                                        + externalConverterCOMCLSID + " :: inParamsData = " + ((inParamsData == null) ? "NULL" : "NOT NULL"));
            }
            try {
                // Same filtering-mode default as on import, taken from the store settings.
                if ((storeSettings != null) && (inParamsData != null) && !inParamsData.HasAttribute(0x30011010u)) {
                
                    if (storeSettings.HasAttribute(0x30011010u)) {
                       
                        DataItemsFactoryUtil.CopyAttribute((IDataObjectReadAccess) storeSettings, 0x30011010u, 15,
                                                           -1,
                                                           (IDataObjectWriteAccess) inParamsData, (IDataObjectAttributeModify) inParamsData);

                    }  else {
                        DAIUtil.SetStringValue(inParamsData, 0x30011010u, "FOREIGN");
                    }                        
                }               
                SetContext(externalConverter);
                compositeObject = externalConverter.Convert(compositeObject);                               
            } catch(Exception ex) {
                Log.LogNonRecoverableError(LogEvent.dorlelioDicomCodec,
                                           "ExternalConverter fails to Convert composite in export context using external convertor: "
                                           + externalConverterCOMCLSID + ": " + ex.GetType().FullName ,ex);
                throw;
            }
            // Unlike import, a null result is only logged and returned. NormalizedToComposite
            // skips null entries in its final SOP check.
            if(compositeObject == null && LogEvent.dorlelioDicomCodec.isOn) {
                Log.LogInfo(LogEvent.dorlelioDicomCodec, "externalConvertor: " + externalConverterCOMCLSID + " returned null value in export context");
            }    
            return compositeObject;
        }

        /// <summary>
        /// Looks up the object type definition, preferring the target dictionary.
        /// </summary>
        /// <param name="objectType"></param>
        /// <returns></returns>
        private IDataObjectTypeDefinition GetObjectTypeDefinition(string objectType) {
            IDataObjectTypeDefinition objDef = null;
            // Target dictionary must be preferred over any referenced source dictionary...
            if(dataDictForNormalized is IMultiDataDictionary) {
                // With secondary dictionaries present, the lookup first runs with UsePrimary off.
                // The catch swallows every exception, so the previous mode is always restored on
                // the line after it.
                IMultiDataDictionary multiDictionary = (IMultiDataDictionary)dataDictForNormalized;
                if(multiDictionary.SecondaryDataDictionaries != null) {
                    bool primaryMode = multiDictionary.UsePrimary;
                    multiDictionary.UsePrimary = false;
                    try {
                        objDef = dataDictForNormalized.GetObjectTypeDefinition(objectType);
                    } catch(Exception) {
                        // The definition is optional in the target dictionary
                    }
                    multiDictionary.UsePrimary = primaryMode;
                    if(LogEvent.dorlelioDicomCodec.isOn) {
                        Log.LogInfo(LogEvent.dorlelioDicomCodec, "ObjectType '" + objectType + "' was " +
                                                           ((objDef == null) ? "**NOT** " : "") + "found in TARGET dictionary");
                    }
                }
            }
            // Otherwise, or when that lookup found nothing, the normal lookup runs.
            // NotPresentException becomes a FailException, so callers see FailException for
            // unknown types.
            if(objDef == null) {
                try {
                    objDef = dataDictForNormalized.GetObjectTypeDefinition(objectType);
                } catch(NotPresentException notPresentException) {
                    throw new FailException("getObjectTypeDefinition", notPresentException);
                }
                if(LogEvent.dorlelioDicomCodec.isOn) {
                    Log.LogInfo(LogEvent.dorlelioDicomCodec, "ObjectType '" + objectType + "' was " +
                                                       ((objDef == null) ? "**NOT** " : "") + "found in ACP-source dictionary");
                }
            }
            return objDef;
        }


        /// <summary>
        /// Get the normalized object corresponding to the given index in the definition
        /// hierarchy from the cache.If the cache does not have such an object
        /// store the newly created normalized object in the cache and then return it.
        /// </summary>
        /// <param name="index"> the index this composite is in the definition hierarchy.
        /// </param>
        /// <param name="compositeObject"> the composite object from which the normalized object is to be created.
        /// </param>
        /// <param name="objectTypeDefinition"> the object definition to which the newly created object must conform
        /// to if no cached object could be found.
        /// </param>
        /// <param name="attrTable"> attribute table which is to used to create object if no cached object could be found.
        /// </param>
        /// <param name="dataObjectFactory"></param>
        /// <param name="brokerAliasForNormalized"></param>
        private IDataObject GetCachedNormalizedObject(int index,
                                                      IDataObject compositeObject,
                                                      IDataObjectTypeDefinition objectTypeDefinition,
                                                      UIntKeyDictionary<IDataAttribute> attrTable,
                                                      IDataObjectFactory dataObjectFactory,
                                                      string brokerAliasForNormalized) {
            // The cache assumes at most ten levels. index is the level counted upward from the
            // leaf.
            if(cachedNormalizedObjects == null) {
                cachedNormalizedObjects = new IDataObject[10];
            }
            IDataObject cachedNormalizedObject = cachedNormalizedObjects[index];

            // The cached object is compared with the composite on key attributes. Even on a match
            // it is rebuilt when the composite's SOP class differs from the last leaf's SOP class.
            // A mismatch also clears the remembered SOP class.
            bool objectEquals = PIIMUtils.ObjectsAreEqualOnKeyAttributes(cachedNormalizedObject, compositeObject, false);
            bool cachedOnSopClassUID = false;
            //Update the normalized object derived from the composite object
            //in case the SopClassUIDs are different so as to ensure the correct set 
            //of attributes are copied into the normalized object
            if (objectEquals) {
                cachedOnSopClassUID = cachedSopClassUID != null && String.Compare(DAIUtil.GetStringValue(compositeObject, 0x00080016u), cachedSopClassUID, true, CultureInfo.InvariantCulture) != 0;
            } else {
                //Resetting if the normalized object at any index is regenerated
                cachedSopClassUID = null;
            }
           
            // Rebuilding level i clears levels 0 through i, since every lower level sits below the
            // changed ancestor. Example: a change at index 2 clears slots 0, 1 and 2, while slot 3
            // stays cached.
            if(!objectEquals || cachedOnSopClassUID) {
                // The composite object does not match the normalized object.    
                // Reset the cache.
                if(cachedNormalizedObject != null) {
                    for(int count = 0; count <= index; count++) {
                        cachedNormalizedObjects[count] = null;
                    }
                }
                cachedNormalizedObject = 
                    ExtractFromComposite(compositeObject, objectTypeDefinition, attrTable, dataObjectFactory, brokerAliasForNormalized,false);
                cachedNormalizedObjects[index] = cachedNormalizedObject;
            } else {

                // remove the attributes that match from the table
                IList normalizedAttributes = cachedNormalizedObject.Attributes;
                // On a hit, the cached object's tags are removed from the table, so those
                // composite attributes are neither extracted again nor left over for the leaf.
                for(int count = normalizedAttributes.Count, attrPosn = 0; attrPosn < count; attrPosn++) {
                    IDataAttribute currNormAttr = (IDataAttribute)normalizedAttributes[attrPosn];
                    uint tag = currNormAttr.Tag;
                    attrTable.Remove(tag);
                }
            }
            return cachedNormalizedObject;
        }


        /// <summary>
        /// Get the composite object corresponding to the given index in the definition
        /// hierarchy from the cache.If the cache does not have such an object
        /// store the newly created composite object in the cache and then return it.
        /// </summary>
        /// <param name="index"> the index this composite is in the definition hierarchy.
        /// </param>
        /// <param name="normalizedObject"> the normalized object instance from which a composite is to be created.
        /// </param>
        /// <param name="dataObjectFactory"></param>
        private IDataObject GetCachedCompositeObject(int index, IDataObject normalizedObject, IDataObjectFactory dataObjectFactory) {
            // The arrays are created lazily. NormalizedToComposite may set them to null to force
            // fresh ones.
            if(cachedNormalizedOriginalObjects == null) {
                cachedNormalizedOriginalObjects = new IDataObject[10];
            }
            if(cachedCompositeObjects == null) {
                cachedCompositeObjects = new IDataObject[10];
            }

            IDataObject cachedNormalizedOriginalObject = cachedNormalizedOriginalObjects[index];
            IDataObject cachedCompositeObject = cachedCompositeObjects[index];

            // The cache keeps the original normalized object to compare against, and an empty slot
            // never matches. On a miss, slots 0 through index are cleared and a typed copy is
            // cached. Callers copy the result again before moving attributes out of it, so the
            // cached copy keeps its attributes.
            if(!ObjectsAreEqualOnKeyAttributes(normalizedObject, cachedNormalizedOriginalObject)) {
                for(int count = 0; count <= index; count++) {
                    cachedNormalizedOriginalObjects[count] = null;
                    cachedCompositeObjects[count] = null;
                }
                cachedNormalizedOriginalObjects[index] = normalizedObject;
                cachedCompositeObject = dataObjectFactory.CreateDataObject(null);
                cachedCompositeObjects[index] = cachedCompositeObject;
                ((IPkgDataObject)cachedCompositeObject).CopyFrom(normalizedObject);
                ((IPkgDataObject)cachedCompositeObject).Type = normalizedObject.Type;
            }
            return cachedCompositeObject;
        }

        /// <summary>
        /// An equals () function which decided whether the two data object's 
        /// key attributes are equal element/element.
        /// </summary>
        /// <param name="normalizedObject"> object whose attributes are to be compared
        /// </param>
        /// <param name="cachedNormalizedObject"> object against which the comparison is to be made               
        /// </param>
        /// <returns> true if they are equal, false otherwise.
        /// </returns>
        private bool ObjectsAreEqualOnKeyAttributes(IDataObject normalizedObject, IDataObject cachedNormalizedObject) {
            // Null on either side is a miss, and the same instance on both sides is a hit.
            // Otherwise key attributes are compared, with the final flag true here and false in
            // GetCachedNormalizedObject.
            if(normalizedObject == null || cachedNormalizedObject == null) {
                return false;
            }
            if(normalizedObject == cachedNormalizedObject) {
                return true;
            }
            return PIIMUtils.ObjectsAreEqualOnKeyAttributes(normalizedObject, cachedNormalizedObject, true);
        }

        /// <summary>
        /// Performs value conversions and filtering of the DICOM attributes in the composite
        /// based on the conversion/filtering configuration.
        /// </summary>        
        private IDataObject ConvertOrFilterAttributes(IDataObject theComposite, IDataObject theSettings, bool exportmode) {
            // Reset so that only PMG filtering on import in this call can turn leftover discarding
            // on.
            pmgFilteringIgnoreLeftovers = false;

            string sopclass = DAIUtil.GetStringValue(theComposite, 0x00080016u);
            string objectType = ((ISopTypeMapping) dataDictForNormalized).SopClassUIDToDataObjectType(sopclass);
          
             TransferSettings transferSetting = new TransferSettings(theSettings);
            // The one shared filter verifier gets attribute-level logging only while filtering
            // logging is on.
            IDataObjectVerifier verifier = FilterVerifier;
            if (LogEvent.filtering.isOn) {
                verifier.LogLevel = 2;
            } else {
                verifier.LogLevel = 0;
            }

            if (transferSetting != null) {

                // The mode is looked up by object type and SOP class. PMG, DORLELIO and DICOM are
                // recognized, and any other value filters nothing. The dictionary's UseSecondary
                // mode is saved first and restored afterwards.
                string attrFilter = transferSetting.GetStringValue(objectType, sopclass, 0x30011010u);
                
                if (attrFilter != null) {
                    string filteringmode = attrFilter;                    
                    bool useSecondary = false;
                    if (dataDictForNormalized is IMultiDataDictionary) {
                        useSecondary = ((IMultiDataDictionary)dataDictForNormalized).UseSecondary;
                    }
                    ((DataObjectVerifier)verifier).UseObjectType = false;

                    if (filteringmode.Equals("PMG")) {

                        if (LogEvent.filtering.isOn) {
                            Log.LogInfo(LogEvent.filtering, "Filtering attributes according model PMG.");
                        }
                        
                    
                        // On export, PMG filtering uses the source repository's dictionary and
                        // fails without one. On import (no export source) it uses the normalized
                        // dictionary in secondary mode and marks leftover attributes for
                        // discarding.
                        if (exportContextSourceDataRepository != null) {
                            if (exportContextSourceDataRepository is IGetDataDictionary) {
                                this.sourceDataDictionaryForPMGFilter =((IGetDataDictionary) exportContextSourceDataRepository).Dictionary;
                            }
                            if(this.sourceDataDictionaryForPMGFilter == null) {
                                string errorMessage = "Cannot do 'PMG'-attribute-filtering during export " +
                                    "because source repository does not provide access to its datadictionary";
                                Log.LogNonRecoverableError(LogEvent.filtering, errorMessage);
                                throw new FailException(errorMessage);
                            }
                            verifier.DataDictionary = this.sourceDataDictionaryForPMGFilter;
                        } else {
                            pmgFilteringIgnoreLeftovers = true;
                            if (dataDictForNormalized is IMultiDataDictionary) {
                                ((IMultiDataDictionary)dataDictForNormalized).UseSecondary = true;
                            }
                            verifier.DataDictionary = dataDictForNormalized;
                        }
                        
                        // The configured tag list is handed to the verifier as attributes it must
                        // keep while filtering.
                        IInt32Array attributesToKeep = (IInt32Array) transferSetting.GetAttributeValue(objectType, 
                                                                                                                     sopclass, 
                                                                                                                     0x3001144Bu);
                        verifier.MustKeepAttributesForConverter = attributesToKeep;
                        verifier.FilterDataObject(theComposite);
                    } else if (filteringmode.Equals("DORLELIO")) {
                        if (LogEvent.filtering.isOn) {
                            Log.LogInfo(LogEvent.filtering, "Filtering attributes according model DORLELIO.");
                        }
                        // DORLELIO filters against the normalized dictionary in primary mode.
                        if (dataDictForNormalized is IMultiDataDictionary) {
                            ((IMultiDataDictionary)dataDictForNormalized).UseSecondary = false;
                        }

                        verifier.DataDictionary = dataDictForNormalized;
                        verifier.FilterDataObject(theComposite);
                    } else if (filteringmode.Equals("DICOM")) {
                        if (LogEvent.filtering.isOn) {
                            Log.LogInfo(LogEvent.filtering, "Filtering attributes according model DICOM (removing non-DICOM attributes).");
                        }
                        // DICOM removes every non-DICOM attribute without consulting a dictionary.
                        DAIUpdateUtil.RemoveNonDICOMAttributes((IDataObjectModify) theComposite);
                    }
                    
                    if (dataDictForNormalized is IMultiDataDictionary) {
                        ((IMultiDataDictionary)dataDictForNormalized).UseSecondary = useSecondary;
                    }
                }

            }
          
            // Configured tag removal runs only when the settings request it and no anonymization
            // controller exists. With a controller, the removal is skipped and only logged.
            bool doAnonymization = transferSetting.GetBooleanValue(objectType, sopclass, 0x3001101Du);            
            if (doAnonymization && anonymizeController == null) {                                        
                IInt32Array exportRemoveTags = (IInt32Array) transferSetting.GetAttributeValue(objectType, sopclass, 0x3001101Au);                
                FilterConfiguredAttributesOutOfComposite(theComposite, exportRemoveTags, objectType);                                                                 
            } else if (doAnonymization && LogEvent.filtering.isOn) { 
                Log.LogInfo(LogEvent.filtering,"Ignoring Filtering of attributes as anonymization is enabled");
            }

            return theComposite;
        }

        /// <summary>
        /// The verifier used for attribute filtering, created on first use.
        /// </summary>
        private IDataObjectVerifier FilterVerifier {
            // Created once from the broker and shared across calls. Each filtering call reassigns
            // its dictionary and log level.
            get {
                if(filterVerifier == null) {
                    filterVerifier = (IDataObjectVerifier)contextBroker.CreateInstance("IDataObjectVerifier");
                }
                return filterVerifier;
            }
        }

        /// <summary>
        /// Extract and remove the attributes defined in the normalizedObjectDefinition
        /// from the composite into this normalized image object and its children.
        /// </summary>
        /// <param name="composite"> the composite object from which attributes to be copied/removed.
        /// </param>
        /// <param name="objectTypeDefinition"> the composite type definition of the
        /// normalized composite child. 
        /// </param>
        /// <param name="attrTable"> holds all the attributes present in the composite -
        /// used for vector lookup.
        /// </param>
        /// <param name="dataObjectFactory"></param>
        /// <param name="brokerAliasForNormalized"></param>
        /// <param name="foreignLeafDummy"></param>
        private IDataObject ExtractFromComposite(IDataObject composite,
                                                 IDataObjectTypeDefinition objectTypeDefinition,
                                                 UIntKeyDictionary<IDataAttribute> attrTable,
                                                 IDataObjectFactory dataObjectFactory,
                                                 string brokerAliasForNormalized,
                                                 bool foreignLeafDummy) {
            // For the FOREIGN placeholder, an empty object of that name is returned without taking
            // any attribute.
            string normalizedName = null;
            if(foreignLeafDummy) {
                normalizedName = "FOREIGN";
            } else {
                normalizedName = objectTypeDefinition.Name;
            }
            string compositeName = composite.Type;
            if(LogEvent.dorlelioDicomCodec.isOn) {
                Log.LogInfo(LogEvent.dorlelioDicomCodec, "Extracting N-" + normalizedName + " from C-" + compositeName);
            }
            IDataObject normalizedImageObject = null;
            // With a factory the object comes from it; otherwise it comes from the broker alias
            // and is initialized against the normalized dictionary.
            if(dataObjectFactory != null) {
                normalizedImageObject = dataObjectFactory.CreateDataObject(normalizedName);
            } else {
                normalizedImageObject = (IDataObject)contextBroker.CreateInstance(brokerAliasForNormalized);
                ((IPkgDataObject)normalizedImageObject).Init(normalizedName, dataDictForNormalized);
            }
            if(foreignLeafDummy) {
                return normalizedImageObject;
            }
            IList attributeDefinitions = objectTypeDefinition.AttributeDefinitions;
            int attributeCount = attributeDefinitions.Count;
            int extractCount = 0;
            int missingCount = 0;
            // Each attribute the definition lists is taken only if the composite has it and no
            // other level has taken it yet. Attributes already taken are only logged.
            for(int count = 0; count < attributeCount; count++) {
                uint tag = ((IDataAttributeDefinition) attributeDefinitions[count]).Tag;
                IDataAttribute candidateAttributeValue = null;
                try {
                    candidateAttributeValue = composite.GetAttribute(tag);
                } catch(NotPresentException) {
                    candidateAttributeValue = null;
                }
                if(candidateAttributeValue != null) {
                    if(attrTable.ContainsKey(tag)) {
                        HaveAttributeInObject(candidateAttributeValue, tag, (IDataObjectModify) normalizedImageObject, attrTable, dataObjectFactory);
                        extractCount++;
                    } else {
                        if(LogEvent.dorlelioDicomCodec.isOn) {
                            string attrName = ((IDataAttributeDefinition) attributeDefinitions[count]).Name;
                            Log.LogInfo(LogEvent.dorlelioDicomCodec, "Attribute " + attrName + " not also copied into '" + normalizedName + "'.");
                        }
                    }
                } else {
                    // Report required attributes that doesn't exist in the composite
                    string typeString = null;
                    // A missing attribute with mandatoriness 0 or 2, or with unknown
                    // mandatoriness, counts as missing. In import mode it is warned about once per
                    // attribute, object and composite name.
                    try {
                        int mandatoriness = objectTypeDefinition.GetMandatoriness(tag);
                        if(mandatoriness == 0 ||
                           mandatoriness == 2) {
                            typeString = MandatorinessStrings.dataTypeStrings[mandatoriness];
                        }
                    } catch(NotPresentException) {
                        typeString = "<unknown>";
                    }
                    if(typeString != null) {
                        missingCount++;
                        if(importContextTargetDataRepositoryConnection != null) {
                            string attributeName = ((IDataAttributeDefinition)attributeDefinitions[count]).Name;
                            string messageKey = attributeName + normalizedName + compositeName;
                            if(messageTracker == null) {
                                messageTracker = new Dictionary<string, bool>(20);
                            }
                            bool dummy;
                            if(!messageTracker.TryGetValue(messageKey, out dummy)) {
                                messageTracker[messageKey] = true;
                                Log.LogWarning(LogEvent.dorlelioDicomCodec, "Attribute " + attributeName +
                                               " (type " + typeString + " in " + normalizedName +
                                               ") not present in composite '" + compositeName + "'.");
                            }
                        }
                    }
                }
            }
            if(LogEvent.dorlelioDicomCodec.isOn) {
                Log.LogInfo(LogEvent.dorlelioDicomCodec, "extracted " + extractCount + " attributes into " + normalizedName +
                            " (defined " + attributeCount + ", missing " + missingCount + ").");
            }
            return normalizedImageObject;
        }

        /// <summary>
        /// Extract and remove one attribute from the given composite object
        /// into the corresponding normalized data object.This will also
        /// check the mandatoriness of the attribute and report accordingly.
        /// </summary>
        /// <param name="extractedObject"> normalized data object into which the attribute value must be copied.
        /// </param>
        /// <param name="composite"> the composite data object holding the attribute.
        /// </param>
        /// <param name="objectTypeDefinition"> normalized data object type definition which defines the attribute to be copied.
        /// </param>
        /// <param name="attrDefn"> definition of the attribute to be copied.
        /// </param>
        /// <param name="attrTable"> attribute table which contains the attribute value of the composite data object.
        /// </param>
        private short ExtractAttribute(IDataObject extractedObject,
                                       IDataObject composite,
                                       IDataObjectTypeDefinition objectTypeDefinition,
                                       IDataAttributeDefinition attrDefn,
                                       UIntKeyDictionary<IDataAttribute> attrTable) {
            // Returns 1 when the attribute was moved, and -1 when a required one (mandatoriness 0
            // or 2, or unknown) is absent. It returns 0 when the attribute was already taken or is
            // optional, and a NotPresentException during the move also leaves 0.
            short returnValue = 0;
            string normalizedObjectName = objectTypeDefinition.Name;
            uint tag = attrDefn.Tag;           

            IDataAttribute attrValue;
            if (composite.HasAttribute(tag)) {
                try {
                    attrValue = composite.GetAttribute(tag);
                    if(attrTable.ContainsKey(tag)) {
                        HaveAttributeInObject(attrValue,tag,(IDataObjectModify) extractedObject, attrTable, null);
                        returnValue = 1;
                    } else {
                        if(LogEvent.dorlelioDicomCodec.isOn) {
                            Log.LogInfo(LogEvent.dorlelioDicomCodec,
                                        "Attribute " + attrDefn.Name + " not copied into '" + normalizedObjectName + "'.");
                        }
                    }
                } catch(NotPresentException) {
                }
            } else {
                // the attribute isn't present in the composite
                string typeString = null;
                try {
                    int mandatoriness = objectTypeDefinition.GetMandatoriness(tag);
                    if(mandatoriness == 0 ||
                       mandatoriness == 2) {
                        typeString = MandatorinessStrings.dataTypeStrings[mandatoriness];
                    }
                } catch(NotPresentException) {
                    typeString = "<unknown>";
                }
                if(typeString != null) {
                    returnValue = -1;
                    Log.LogWarning(LogEvent.dorlelioDicomCodec,
                                   "Attribute " + attrDefn.Name + " (type " + typeString + " in " + normalizedObjectName +
                                   ") not present in composite '" + composite.Type + "'.");
                }
            }
            return returnValue;
        }
        
        /// <summary>
        /// Actual insertion of an extracted/now-removed attribute into the
        /// extracted normalized object, supporting the composite->normalized process. 
        /// </summary>        
        private void HaveAttributeInObject(IDataAttribute dataAttribute,
                                           uint tag,
                                           IDataObjectModify theObject,
                                           UIntKeyDictionary<IDataAttribute> attrTable, 
                                           IDataObjectFactory dataObjectFactory) {
            // Sequence attributes are copied value by value outside an import context
            if (optimizeNormalizeAttributeByRef) {
                // With by-reference on, the same attribute object is added to the new object,
                // except in the case the comment above names, which is copied through
                // CopyAttributeToObject.
                if (dataAttribute.DICOMRepresentation == 17 && importContextTargetDataRepositoryConnection == null) {
                    CopyAttributeToObject(dataAttribute, theObject, dataObjectFactory);
                } else {
                    theObject.AddAttribute(dataAttribute);
                }
            } else {
                CopyAttributeToObject(dataAttribute, theObject, dataObjectFactory);
            }
            // Removing from the table marks the attribute as taken. A null table leaves the
            // caller's enumeration intact.
            if(attrTable != null) {
                attrTable.Remove(tag);
            }
        }

        /// <summary>
        /// Copy an extracted attribute into the new object.
        /// </summary>        
        private void CopyAttributeToObject(IDataAttribute dataAttribute,
                                           IDataObjectModify theObject,
                                           IDataObjectFactory dataObjectFactory) {
            uint tag = dataAttribute.Tag;
            try {
                // The normalized dictionary must define the tag. The lookup's result is not kept,
                // but an exception from it ends in the catch below. A null value is stored as a
                // value-less attribute when the target supports that.
                dataDictForNormalized.get_AttributeDefinition(tag);
                IDataAttributeValue value = dataAttribute.Value;
                int evvaVexRepresentation = dataAttribute.DORLELIORepresentation;
                int dicom = dataAttribute.DICOMRepresentation;
                if(value != null) {
                    DataItemsFactoryUtil.SetAttribute((IDataObjectWriteAccess)theObject, tag, evvaVexRepresentation,
                                                      dicom, value, dataObjectFactory, dataDictForNormalized);
                } else if(theObject is IDataObjectAttributeModify) {
                    ((IDataObjectAttributeModify)theObject).SetAttributeNoValue(tag, evvaVexRepresentation, dicom);
                } else {
                    DataItemsFactoryUtil.SetAttribute((IDataObjectWriteAccess)theObject, tag, evvaVexRepresentation,
                                                      dicom, value, dataObjectFactory, dataDictForNormalized);
                }
            } catch(Exception exception) {
                // On any failure, the source and target definitions with both kinds of
                // representation are logged before the exception is rethrown. The source
                // definition comes from the attribute itself when it carries one, otherwise from
                // the static combined dictionary.
                StringBuilder message = new StringBuilder();
                IDataAttributeDefinition srcAttrDef = null;
                if(dataAttribute is IPkgDataAttribute) {
                    srcAttrDef = ((IPkgDataAttribute)dataAttribute).AttributeDefinition;
                } else {
                    srcAttrDef = piimDicomDictionary.get_AttributeDefinition(dataAttribute.Tag);
                }
                IDataAttributeDefinition dstAttrDef = dataDictForNormalized.get_AttributeDefinition(tag);
                message.Append("[<");
                message.Append(exception.ToString());
                message.Append(">]");
                message.Append(" occurred during Codec Init/copyFrom attribute ");
                message.Append(Tag.ToString(tag));
                message.Append(SystemConstants.eol);
                message.Append("    SOURCE ");
                if(srcAttrDef != null) {
                    message.Append(srcAttrDef.Name);
                    message.Append(" ");
                }
                message.Append(Tag.ToString(tag));
                message.Append(": ");
                message.Append(VRStringUtil.DicomVrString(dataAttribute.DICOMRepresentation));
                message.Append(" ");
                message.Append(VRStringUtil.DorlelioVrString(dataAttribute.DORLELIORepresentation));
                message.Append(SystemConstants.eol);
                message.Append("    TARGET ");
                if(dstAttrDef != null) {
                    message.Append(dstAttrDef.Name);
                    message.Append(" ");
                    message.Append(Tag.ToString(tag));
                    message.Append(": ");
                    message.Append(VRStringUtil.DicomVrString(dstAttrDef.DICOMRepresentation));
                    message.Append(" ");
                    message.Append(VRStringUtil.DorlelioVrString(dstAttrDef.Representation));
                }
                Log.LogNonRecoverableError(LogEvent.dorlelioDicomCodec, message.ToString());
                throw exception;
            }
        }

        /// <summary>
        /// Initializes the verifier from the store settings.
        /// </summary>
        private void InitializeStoreVerifier() {
            // Reads the store settings afresh from the configuration instead of the cached field.
            // Absent or non-object settings leave no verifier.
            IDataAttributeValue storeSettings = ConfigUtil.GetConfigAttributeValue(configurationData, 0x30011078u, false);
            if(storeSettings == null) {
                this.storeVerifier = null;
                return;
            }
            if(!(storeSettings is IDataObject)) {
                StringBuilder errorMsg = new StringBuilder();
                errorMsg.Append("Store settings retrieved from configuration ")
                    .Append("data not instance of IDataObject [").Append(storeSettings)
                    .Append("] Ignoring transfer settings.");
                Log.LogWarning(LogEvent.dorlelioDicomCodec, errorMsg.ToString());
                this.storeVerifier = null;
                return;
            }
            this.storeVerifier = InitializeVerifier((IDataObject)storeSettings);
            // The reject action is only updated together with a new verifier.
            this.storeRejectInvalidObjectsStop = GetRejectInvalidObjectsStop((IDataObject)storeSettings);
        }

        /// <summary>
        /// Initializes the verifier from the retrieve settings.
        /// </summary>
        private void InitializeRetrieveVerifier() {
            // Same as the store side, using the retrieve settings.
            IDataAttributeValue retrieveSettings = ConfigUtil.GetConfigAttributeValue(configurationData, 0x30011079u, false);
            if(retrieveSettings == null) {
                retrieveVerifier = null;
                return;
            }
            if(!(retrieveSettings is IDataObject)) {
                StringBuilder errorMsg = new StringBuilder();
                errorMsg.Append("Retrieve settings retrieved from configuration ")
                    .Append("data not instance of IDataObject [").Append(retrieveSettings)
                    .Append("] Ignoring transfer settings.");
                Log.LogWarning(LogEvent.dorlelioDicomCodec, errorMsg.ToString());
                this.retrieveVerifier = null;
                return;
            }
            this.retrieveVerifier = InitializeVerifier((IDataObject)retrieveSettings);
            this.retrieveRejectInvalidObjectsStop = GetRejectInvalidObjectsStop((IDataObject)retrieveSettings);
        }

        /// <summary>
        /// Intialize the verifier from the given configuration.
        /// </summary>
        /// <param name="transferSettings"> configuration to use when creating verifier.
        /// </param>
        /// <returns> newly created verifier or null if verification
        /// is turned off in the configuration
        /// </returns>
        private IDataObjectVerifier InitializeVerifier(IDataObject transferSettings) {
            // Returns null, meaning no verification, without settings, without a composite
            // dictionary, or when the level is missing or NONE.
            if(transferSettings == null) {
                return null;
            }
            if(dataDictForComposite == null) {
                return null;
            }
            string verificationLevel = ConfigUtil.GetConfigStringValue(transferSettings, 0x30011069u, false);
            if(verificationLevel == null || string.Compare(verificationLevel, "NONE", true) == 0) {
                // Verification is turned off
                return null;
            }
            IDataObjectVerifier verifier = (IDataObjectVerifier)contextBroker.CreateInstance("IDataObjectVerifier");
            verifier.DataDictionary = dataDictForComposite;

            // Starts fully tolerant with repair off. SYNTAX and FULL narrow the tolerance, and any
            // other level keeps it fully tolerant.
            verifier.SetAcceptanceTolerance(true, true, true, true, true, true, true);
            verifier.RepairInvalidDataObjects = false;
            // Default logging is to Object errors only
            verifier.LogLevel = 1;

            // Set the verification mode
            verifier.InformationModelVerifyMode = 1;
            bool removeNonDecodeableDataAttributes = false;
            bool repairDataAttributes = false;
            if(string.Compare(verificationLevel, "SYNTAX", true) == 0) {
                // Verification of Syntax level only
                verifier.SetAcceptanceTolerance(true, false, false, false, true, false, true);
            } else if(string.Compare(verificationLevel, "FULL", true) == 0) {
                // Full verification
                removeNonDecodeableDataAttributes = true;
                verifier.SetAcceptanceTolerance(true, false, false, false, false, false, true);
            }
		
            // Configure data object check level.
            verifier.DataObjectCheckLevel = 1;

            // Repair follows the next setting: TRUE enables it, FALSE disables it, and anything
            // else leaves it off.
            verificationLevel = ConfigUtil.GetConfigStringValue(transferSettings, 0x30011070u, false);
            if(verificationLevel != null) {
                if(String.Compare(verificationLevel, "TRUE", true) == 0) {
                    // Repairs permitted
                    verifier.RepairInvalidDataObjects = true;
                    repairDataAttributes = true;
                } else if(String.Compare(verificationLevel, "FALSE", true) == 0) {
                    // Repairs not permitted
                    verifier.RepairInvalidDataObjects = false;
                }
            }
            // Non-decodable attributes are removed only with level FULL and repair TRUE. FULL with
            // repair absent keeps them.
            verifier.RemoveNonDecodeableDataAttributes = removeNonDecodeableDataAttributes && repairDataAttributes;
         
            // Logging level: OBJECT gives 1, ATTRIBUTE 2, NONE 0, and any other or missing value
            // keeps 1.
            verificationLevel = ConfigUtil.GetConfigStringValue(transferSettings, 0x30011004u, false);
            if(verificationLevel != null) {
                if(string.Compare(verificationLevel, "OBJECT", true) == 0) {
                    verifier.LogLevel = 1;
                } else if(string.Compare(verificationLevel, "ATTRIBUTE", true) == 0) {
                    verifier.LogLevel = 2;
                } else if(string.Compare(verificationLevel, "NONE", true) == 0) {
                    // Verification errors are not logged
                    verifier.LogLevel = 0;
                }
            }
            return verifier;
        }

        /// <summary>
        /// Determines whether an invalid object stops the transfer.
        /// </summary>
        /// <param name="transferSettings"></param>
        /// <returns></returns>
        private bool GetRejectInvalidObjectsStop(IDataObject transferSettings) {
            // Only STOP (any case) stops the transfer. SKIP, a missing value or any other value
            // lets it continue.
            bool rejectActionIsStop = false;
            if(transferSettings == null) {
                return rejectActionIsStop;
            }
            // Default is to skip invalid composite and continue transfer
            String action = ConfigUtil.GetConfigStringValue(transferSettings, 0x30011071u, false);
            if(action != null) {
                if(string.Compare(action, "SKIP", true) == 0) {
                    rejectActionIsStop = false;
                } else if(string.Compare(action, "STOP", true) == 0) {
                    rejectActionIsStop = true;
                }
            }
            return rejectActionIsStop;
        }

        /// <summary>
        /// Filters each configured tag out of the composite and its nested data objects
        /// according to the mandatoriness of the attribute.
        /// </summary>
        /// <param name="composite"> DICOM Composite to filter
        /// </param>
        /// <param name="attributes"> array of attributes to filter, identified by tag.
        /// </param>
        /// <param name="normObjectType"></param>
        private void FilterConfiguredAttributesOutOfComposite(IDataObject composite, IInt32Array attributes, string normObjectType) {
            // The composite's own type from the composite dictionary and the caller's normalized
            // type are both used to find each tag's mandatoriness.
            string sopClassUID = DAIUtil.GetStringValue(composite, 0x00080016u);
            string objectType = ((ISopTypeMapping) dataDictForComposite).SopClassUIDToDataObjectType(sopClassUID);
            // With no configured list, nothing is removed.
            int NoOfTags = 0;
            if(attributes != null) {
                NoOfTags = ((IDataAttributeValue) attributes).NrOfElements;
            }
            // For each tag that needs removing from the composite
            for(int count = 0; count < NoOfTags; count++) {
                uint currTag = (uint) attributes.get_Element(count);
                // Occurrences are grouped by the tag of the sequence holding them, with 0 standing
                // for the composite itself. Each occurrence is filtered on its own.
                IDictionary<uint, IList<IDataObject>> foundInDoObjs = null;
                // Find the objects in which the tag resides
                DAIUtil.FindTagInNestedDataObjects(composite, currTag, ref foundInDoObjs);
                // If the tag was found in the composite.
                if(foundInDoObjs.Count > 0) {
                    // For each object in which the attribute was found
                    foreach(uint currParentTag in foundInDoObjs.Keys) {
                        IList currDataObjs = (IList) foundInDoObjs[currParentTag];
                        // For each data object containing the currTag attribute
                        for (int iterator = 0; iterator < currDataObjs.Count; iterator++) {
                            IDataObject dataObject = (IDataObject)currDataObjs[iterator];
                            int mandatoriness = GetAttributeMandatoriness(currTag,currParentTag,dataObject,objectType,normObjectType);
                            PerformFiltering(dataObject,mandatoriness,currTag);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces, empties or removes the attribute depending on its mandatoriness.
        /// </summary>
        /// <param name="dataObject"></param>
        /// <param name="mandatoriness"></param>
        /// <param name="tag"></param>
        private void PerformFiltering(IDataObject dataObject,int mandatoriness,uint tag) {
            if(LogEvent.dorlelioDicomCodec.isOn) {
                Log.LogInfo(LogEvent.dorlelioDicomCodec,"Mandatoriness for Filtering Attribute ("+Tag.ToString(tag)+") is "+mandatoriness.ToString());
            }
            int representation;
            int dicomRepr;
            // Reads the stored representations so the replacement or emptied value keeps the
            // attribute's existing representation.
            AttributeInfoUtil.GetStoredVRInformation(dataObject,tag,out representation,out dicomRepr);
            // Mandatoriness 0 or 1 with a string representation (15 or 16) keeps the attribute but
            // overwrites it with a placeholder chosen by its DICOM representation. Tag 0x00100020
            // instead takes the value of 0x0020000D from the same object. Example: mandatoriness
            // 1, representation 15 and DICOM representation 4 write 18010101.
            if(mandatoriness == 0 || mandatoriness == 1) {
                // populates a default value
                if(representation == 15 || representation == 16) {
                    string [] values = new string[1];
                    switch(dicomRepr) {
                        case 0:
                        case 3:
                        case 10:
                        case 11:
                        case 14:
                        case 15:
                        case 19:
                        case 25:
                            if(tag == 0x00100020u) {
                                values[0] = DAIUtil.GetStringValue(dataObject, 0x0020000Du);
                            } else {
                                values[0] = "xxxxx"; 
                            }
                            break;
                        case 1:
                            values[0] = "999D";
                            break;
                        case 4:
                            values[0] = "18010101";
                            break;
                        case 6:
                            values[0] = "18010101000000";
                            break;
                        case 20:
                            values[0] = "000000";
                            break;
                        case 21:
                            values[0] = DicomUIDGenerator.DicomUID;
                            break;
                        case 5:
                        case 9: 
                            values[0] = "0";
                            break;
                         default:
                            values[0] = "xxxxx";
                            break;
                    }
                    ((IDataObjectWriteAccess) dataObject).SetString(tag, representation, dicomRepr, values);
                    return;
                }
            }
            // Mandatoriness 2 or 3 empties the value, logging rather than throwing if that fails.
            // Every other case removes the tag, including 0 or 1 with a non-string representation.
            if(mandatoriness == 2 || mandatoriness == 3) {
                // set to zero length
                try {
                    ((IDataObjectAttributeModify) dataObject).SetAttributeNoValue(tag, representation,dicomRepr);
                } catch(FailException failException){
                    Log.LogWarning(LogEvent.dorlelioDicomCodec,"Filtering Attribute failed for Attribute with mandatoriness 2 ",failException);
                }
            } else {
                ((IDataObjectWriteAccess) dataObject).RemoveTag(tag);
            }
        }



        /// <summary>
        /// Determines the mandatoriness of the attribute in the given data object.
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="parentTag"></param>
        /// <param name="dataObject"></param>
        /// <param name="compObjectType"></param>
        /// <param name="normObjectType"></param>
        /// <returns></returns>
        private int GetAttributeMandatoriness(uint tag, uint parentTag, IDataObject dataObject, string compObjectType, string normObjectType) {
            // Starts at 4. The cache is checked by the object's type name, except for FOREIGN
            // objects.
            int mandatoriness = 4;
            string currDoTypeName = dataObject.Type;
            // If the attributes mandatoriness has been already computed
            // and found in the cache then there is no need to go through the 
            // object definitions again
            IDictionary<uint,int> cachedAttrDefinitions = null;
            if (filterAttrDefsForObjTypes == null) {
                filterAttrDefsForObjTypes = new Dictionary<string, IDictionary<uint, int>>();
            }
            if (currDoTypeName != null &&
                !currDoTypeName.Equals("FOREIGN",StringComparison.InvariantCultureIgnoreCase) &&
                filterAttrDefsForObjTypes.TryGetValue(currDoTypeName, out cachedAttrDefinitions) &&
                cachedAttrDefinitions.TryGetValue(tag,out mandatoriness)) {
                return mandatoriness;
            }
            IDataObjectTypeDefinition objectDefinition = null;
            // Top-level attributes use the composite type's definition first, when it defines the
            // tag. Otherwise the normalized hierarchy of the given type is searched, except for
            // FOREIGN.
            if (parentTag == 0) {
                // First looking in the composite object definition
                if (compObjectType != null) {
                    objectDefinition = this.dataDictForComposite.GetObjectTypeDefinition(compObjectType);
                }
                if (objectDefinition != null &&
                    !objectDefinition.HasAttributeDefinition(tag)) {
                    objectDefinition = null;
                }
                if (objectDefinition == null && normObjectType != null && !normObjectType.Equals("FOREIGN", StringComparison.InvariantCultureIgnoreCase)) {
                    objectDefinition = DAIDictionaryUtil.SearchAttributeInHierarchy(tag, this.dataDictForNormalized, normObjectType);
                }                       
            } else {
                // Nested attributes use the nested object's own type attribute to find a
                // normalized or nested definition. Failing that, the parent sequence's nested
                // definitions are searched in the composite dictionary, then in the normalized
                // one.
                string objType = DAIUtil.GetStringValue(dataObject, 0x200110C1u);
                if (!string.IsNullOrEmpty(objType)) {
                    objectDefinition = this.dataDictForNormalized.GetObjectTypeDefinition(objType);
                    if (objectDefinition == null) {
                        objectDefinition = ((IGetNestedObjectTypeDefinition)this.dataDictForNormalized).GetNestedObjectTypeDefinition(objType);
                    }
                }
                if (objectDefinition == null && this.dataDictForComposite != null) {
                    objectDefinition = GetNestedObjDef(tag, parentTag, this.dataDictForComposite);
                }
                if (objectDefinition == null && this.dataDictForNormalized != null) {
                    objectDefinition = GetNestedObjDef(tag, parentTag, this.dataDictForNormalized);
                } 
            }
            // Check if we have a mandatoriness for the attribute
            if (objectDefinition != null && objectDefinition.HasAttributeDefinition(tag)) {
                mandatoriness = objectDefinition.GetMandatoriness(tag);
            }
            // A new per-type dictionary is stored only when none was found for the object's type.
            // It is filed under the definition's name, which may differ from the object's type.
            if (cachedAttrDefinitions == null) {
                cachedAttrDefinitions = new Dictionary<uint, int>();
                cachedAttrDefinitions[tag] = mandatoriness;
            }
            if (objectDefinition != null) {
                filterAttrDefsForObjTypes[objectDefinition.Name] = cachedAttrDefinitions;
            }
            return mandatoriness;
        }
        /// <summary>
        /// Finds the nested object type definition of the parent sequence that defines the tag.
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="parentTag"></param>
        /// <param name="dataDictionary"></param>
        /// <returns></returns>
        private IDataObjectTypeDefinition GetNestedObjDef(uint tag, uint parentTag, IDataDictionary dataDictionary) {

            IDataObjectTypeDefinition objDef =  null;
            IDataAttributeDefinition parentAttrDef = null;
            try {
                // The parent sequence's definition lists its nested object types. A missing parent
                // definition or list gives null.
                parentAttrDef = dataDictionary.get_AttributeDefinition(parentTag);
            } catch (NotPresentException) {}
            if (parentAttrDef != null) {
                int mandatoriness = 4;  // unknown mandatoriness = we are conservative
                IList nestedObjDefTypes = null;
                try {
                    nestedObjDefTypes = parentAttrDef.NestedObjectTypeDefinitions;
                } catch(NotPresentException) {}
                if (nestedObjDefTypes != null && nestedObjDefTypes.Count > 0) {
                    // Every nested definition that defines the tag becomes the current result, and
                    // the scan stops once one lowers the running minimum to 0 or 1. Example:
                    // mandatoriness 3 then 1 ends on the second; 2 then 3 also ends on the second,
                    // because it still defines the tag.
                    foreach(IDataObjectTypeDefinition nestedObjDef in nestedObjDefTypes) {
                        // If attr is defined, get the mandatoriness
                        if (nestedObjDef.HasAttributeDefinition(tag)) {
                            int currMandatoriness = nestedObjDef.GetMandatoriness(tag);
                            objDef = nestedObjDef;
                            if (mandatoriness > currMandatoriness) {
                                mandatoriness = currMandatoriness;
                                if (mandatoriness == 0 || mandatoriness == 1) {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return objDef;
        }

        /// <summary>
        /// Logs that an attribute value is not of the expected interface.
        /// </summary>
        /// <param name="tmpValue"></param>
        /// <param name="interfaceName"></param>
        /// <param name="tag"></param>
        private void LogWrongAttributeValue(IDataAttributeValue tmpValue,
                                            string interfaceName,
                                            uint tag) {
            // Reported as a user-recoverable error on the connection log.
            StringBuilder errorMsg = new StringBuilder();
            errorMsg.Append("Attribute value of: ")
                .Append(Tag.ToString(tag))
                .Append(" not instance of")
                .Append(interfaceName);
            Log.LogUserRecoverableError(LogEvent.dicomconnection, errorMsg.ToString());
        }


        /// <summary>
        /// Returns the reference converter, created on first use.
        /// </summary>
        /// <returns></returns>
        private IReferenceConversion GetReferenceConverter() {
            // Created once from the broker and kept for the life of the instance, so every call
            // works with the same converter and the mappings registered on it.
            if (referenceConverter == null) {
                referenceConverter = (IReferenceConversion)contextBroker.CreateInstance("IReferenceConversion");
            }
            return referenceConverter;
        }

        /// <summary>
        /// Converts a multi-frame composite into single frames using the given converter.
        /// </summary>
        /// <param name="compositeObject"></param>
        /// <param name="mf2sfConverterCOMCLSID"></param>
        /// <returns></returns>
        private IDataObject ConvertMFToSFComposite(IDataObject compositeObject, string mf2sfConverterCOMCLSID) {
            // create an instance of the converter
            IConversion mf2sfConverter = null;            
            // Uses the reuse flag as last read from the retrieve settings for this composite.
            if (createPlugInOnce) {
                mf2sfConverter = (IConversion) cachedConverterPlugins[mf2sfConverterCOMCLSID];                
                if (LogEvent.dorlelioDicomCodec.isOn && mf2sfConverter != null) {
                    Log.LogInfo(LogEvent.dorlelioDicomCodec, "Using cached MF2SF Converter for: " + mf2sfConverterCOMCLSID);
                }
            }            
            if (mf2sfConverter == null) {
                mf2sfConverter = (IConversion) Factory.CreateInstance(mf2sfConverterCOMCLSID);
                if (createPlugInOnce) {
                    cachedConverterPlugins[mf2sfConverterCOMCLSID] = mf2sfConverter;
                }
            }            
            if(mf2sfConverter == null) {
                Log.LogNonRecoverableError(LogEvent.dorlelioConverter,"MF2SF MR Converter is incorrectly configured");
                throw new FailException("MF2SF MR Converter is incorrectly configured");
            }
            if(LogEvent.dorlelioDicomCodec.isOn) {
                Log.LogInfo(LogEvent.dorlelioDicomCodec, "Start Converting Composite object using MF2SF MR converter: " + mf2sfConverterCOMCLSID);
            }
            // set context            
            try {
                // Constraint and fail exceptions from the plug-in are logged and rethrown as new
                // exceptions of the same kinds, the FailException with code 2. Other exceptions
                // pass through unchanged.
                SetContext(mf2sfConverter);
                compositeObject = mf2sfConverter.Convert(compositeObject);            
            }
            catch(InConstraintException innerEx) {
                compositeObject = null;
                Log.LogNonRecoverableError(LogEvent.dorlelioConverter,"MF2SFConversion failed", innerEx);
                throw new InConstraintException(innerEx.Message, innerEx);
            }
            catch(FailException failEx){
                compositeObject = null;
                Log.LogNonRecoverableError(LogEvent.dorlelioConverter,"MF2SFConversion failed");
                throw new FailException("convertMFToSFComposite", failEx, 2);
            }
            if(compositeObject == null) {
                StringBuilder errorMsg = new StringBuilder();
                errorMsg.Append("MF2SF MR Converter: ");
                errorMsg.Append(mf2sfConverterCOMCLSID);
                errorMsg.Append(" returned null value");
                throw new AbsorbedException(errorMsg.ToString());
            }

            // Get the array of single frames
            IDataObject[] singleFrames = DAIUtil.GetDataObjectArrayValue(compositeObject, 0x1001100Eu);
            // The plug-in must leave the single frames as a non-empty nested list under
            // 0x1001100E.
            if (singleFrames == null) {
                Log.LogNonRecoverableError(LogEvent.dorlelioConverter,"The composite doesn't contain Nested Child Sequence");
                throw new InConstraintException("The composite doesn't contain Nested Child Sequence");
            }

            int nrSingleFrames = singleFrames.Length;
            if (nrSingleFrames <= 0) {
                Log.LogNonRecoverableError(LogEvent.dorlelioConverter,"The nested child Sequence doesn't contain any object");
                throw new InConstraintException("The nested child Sequence doesn't contain any object");
            }

            uint mfTag = 0;
            uint sfTag = 0;
            int frameSize = 0;
            // The multi-frame data tag decides the frame tags. With 0x7FE00010, each frame gets a
            // window on the same tag and the frame size comes from the image attributes. With
            // 0x56000020, frames get 0x20051270 and the total is divided evenly: 4096 bytes over 4
            // frames gives 1024. With neither tag, frames get no data.
            if (compositeObject.HasAttribute(0x7FE00010u)) {
                frameSize = MultiFrameUtils.GetFrameSize(compositeObject);
                mfTag = 0x7FE00010u;
                sfTag = 0x7FE00010u;
            } else if (compositeObject.HasAttribute(0x56000020u)) {
                mfTag = 0x56000020u;
                sfTag = 0x20051270u;
            }
                
            if(mfTag > 0) {
                // A value that is not bulk data leaves no source, and SetFramePixelData then fails
                // with code 2.
                IBulkData multiFramePixelData =  DAIUtil.GetBulkDataValue(compositeObject, mfTag);
                IBulkData singleFramePixelData = null;
                if(multiFramePixelData != null) {
                    singleFramePixelData = multiFramePixelData;
                } else {
                    if(LogEvent.dorlelioDicomCodec.isOn) {
                        IDataAttributeValue actualValue = compositeObject.GetAttributeValue(mfTag);
                        Log.LogInfo(LogEvent.dorlelioDicomCodec, "AttributeValue is not of type IBulkData for Tag " + mfTag.ToString("X")
                                                            + " . The Actual Type is " + (actualValue == null ? "null" : actualValue.GetType().ToString()) +
                                                            "\n AttributeValue = " + actualValue);
                    }
                }
                // Delete the multiframe pixel data attribute
                ((IDataObjectWriteAccess)compositeObject).RemoveTag(mfTag);
                
                // The multi-frame attribute is already removed from the composite at this point,
                // while the frame windows still refer to its bulk data.
                if (mfTag == 0x56000020u && singleFramePixelData != null) {
                    frameSize = (int) singleFramePixelData.Size / nrSingleFrames;
                }
                // The stream chain restarts for this object.
                predecessor = null;
                successor = null;
                for(int index = 0;index<nrSingleFrames;index++) {
                    IDataObject currentSFComposite = singleFrames[index];
                    // Set Bulk Data attribute value for pixel data
                    SetFramePixelData(currentSFComposite,frameSize,index+1,nrSingleFrames, singleFramePixelData, sfTag);
                }
            }
            return compositeObject;
        }

        /// <summary>
        /// Nests the normalized single frame images into the composite.
        /// </summary>
        /// <param name="composite"></param>
        /// <param name="normalizedObjects"></param>
        /// <returns></returns>
        private IDataObject ConvertSFToBIGComposite(IDataObject composite, IList normalizedObjects) {
            // The list at index 0 is wrapped into an array, nested under 0x1001100E of a new
            // object and copied into the composite. The nested images are then numbered and
            // registered.
            ArrayList normalizedSFImages = (ArrayList)normalizedObjects[0];
            IDataObjectArray normalizedSFImagesArray = DataItemsFactoryUtil.CreateIDataObjectArray(contextBroker);
            normalizedSFImagesArray.Init(normalizedSFImages.Count);
            int sfImageNr;
            for(sfImageNr = 0;
                sfImageNr < normalizedSFImages.Count;
                sfImageNr++) {
                IDataObject currentNormalizedSFImage = (IDataObject)normalizedSFImages[sfImageNr];
                normalizedSFImagesArray.set_Element(sfImageNr, currentNormalizedSFImage);
            }
            IDataObject piimComposite = SetPiimNestedChildren(null, normalizedSFImagesArray);
            ((IPkgDataObject)composite).CopyFrom(piimComposite);
            AddMRPrivateAttributes(composite);
            return composite;
        }

        /// <summary>
        /// Sets the nested child sequence of the given object, creating the object if needed.
        /// </summary>
        /// <param name="derivedNormalizedSFImagesObject"></param>
        /// <param name="piimImageArray"></param>
        private IDataObject SetPiimNestedChildren(IDataObject derivedNormalizedSFImagesObject, IDataAttributeValue piimImageArray) {
            // Creates an empty DICOM-context object when none is given, then sets the array under
            // 0x1001100E.
            if(derivedNormalizedSFImagesObject == null) {
                derivedNormalizedSFImagesObject = DataItemsFactoryUtil.CreateIDataObject(DataItemsFactoryUtil.DicomContext);
                derivedNormalizedSFImagesObject.Init((string) null);
            }
            ((IDataObjectAttributeModify)derivedNormalizedSFImagesObject).SetAttributeValue(0x1001100Eu,
                                                                                             20,
                                                                                             17,
                                                                                             piimImageArray);

            return derivedNormalizedSFImagesObject;
        }

        /// <summary>
        /// Nests the normalized X-ray single frame positions and their images into the composite.
        /// </summary>
        /// <param name="composite"></param>
        /// <param name="normalizedObjects"></param>
        private IDataObject ConvertXASFToBIGComposite(IDataObject composite, IList normalizedObjects) {
            // Index 1 holds one position object per frame, and index 0 a list of image lists in
            // the same order, so position i nests the images of list i. All positions are then
            // nested in the composite.
            ArrayList normalizedSFImagePositions = (ArrayList)normalizedObjects[1];
            ArrayList normalizedObjectList = (ArrayList)normalizedObjects[0];
            IDataObjectArray normalizedSFImagesArray = DataItemsFactoryUtil.CreateIDataObjectArray(contextBroker);
            normalizedSFImagesArray.Init(normalizedSFImagePositions.Count);
            int sfImageNr;

            for(sfImageNr = 0; sfImageNr < normalizedSFImagePositions.Count; sfImageNr++) {
                IDataObject currentNormalizedSFImage = (IDataObject)normalizedSFImagePositions[sfImageNr];
                ArrayList normalizedays = (ArrayList)normalizedObjectList[sfImageNr];
                IDataObjectArray normalizedObjectArray = DataItemsFactoryUtil.CreateIDataObjectArray(contextBroker);
                normalizedObjectArray.Init(normalizedays.Count);
                for(int count = 0; count < normalizedays.Count; count++) {
                    normalizedObjectArray.set_Element(count, (IDataObject)normalizedays[count]);
                }
                currentNormalizedSFImage = SetPiimNestedChildren(currentNormalizedSFImage, normalizedObjectArray);
                normalizedSFImagesArray.set_Element(sfImageNr, currentNormalizedSFImage);
            }
            IDataObject piimComposite = SetPiimNestedChildren(null, normalizedSFImagesArray);
            ((IPkgDataObject)composite).CopyFrom(piimComposite);
            XAPrivateAttributes = composite;
            return composite;
        }

        /// <summary>
        /// Numbers the nested X-ray images and registers their frame references.
        /// </summary>
        private IDataObject XAPrivateAttributes {
            set {
                // Numbers images consecutively across all positions under 0x2001107C. Positions
                // holding 2 and 3 images get 1 and 2, then 3, 4 and 5. Existing numbers are
                // overwritten, unlike in AddMRPrivateAttributes.
                IDataObject[] normalizedSFPositions = DAIUtil.GetDataObjectArrayValue(value, 0x1001100Eu);
                int noOfNormalizedSFPositions = normalizedSFPositions.Length;
                ushort referencednormalizedSFImagesNo = 1;
                for(ushort count = 0;count < noOfNormalizedSFPositions;count++) {
                    IDataObject normalizedSFPosition = normalizedSFPositions[count];
                    IDataObject[] normalizedSFImageValue = DAIUtil.GetDataObjectArrayValue(normalizedSFPosition, 0x1001100Eu);
                    for(int j = 0,sds=normalizedSFImageValue.Length; j < sds; j++) {
                        IDataObject normalizedSFImage = normalizedSFImageValue[j];
                        uint[] normalisedSFImageUINT32Value = {referencednormalizedSFImagesNo};
                        ((IDataObjectWriteAccess)normalizedSFImage).
                            SetUInt32(0x2001107Cu, 7,22,
                                                     normalisedSFImageUINT32Value);
                        referencednormalizedSFImagesNo++;
                    }
                    // Each position is registered with the reference converter after its images
                    // are numbered.
                    GetReferenceConverter().SetMappingForSFFrameReference(normalizedSFPosition);
                }
                
            }
        }

        /// <summary>
        /// Adds the multi-frame image object sequence and numbers the derived images.
        /// </summary>
        /// <param name="mrComposite"></param>
        private void AddMRPrivateAttributes(IDataObject mrComposite) {
            // Adds the multi-frame image object sequence for the number of nested images. Images
            // are then numbered from 1 only where 0x2001107C is missing, and each is registered.
            IDataObject[] derivedPiimSFImagesAsDataObjs = DAIUtil.GetDataObjectArrayValue(mrComposite, 0x1001100Eu);
            int noOfDerivedImages = derivedPiimSFImagesAsDataObjs.Length;
            MultiFrameUtils.AddMFImageObjectSequence(mrComposite, (string) null, (short)noOfDerivedImages, (IDataDictionary) null);
            for(ushort derivedObjectNumber = 1; derivedObjectNumber <= noOfDerivedImages; derivedObjectNumber++) {
                IDataObject derivedPiimSFImageAsDataObj = derivedPiimSFImagesAsDataObjs[derivedObjectNumber - 1];
                if(!derivedPiimSFImageAsDataObj.HasAttribute(0x2001107Cu)) {
                    uint[] mreRelativeNumbersOfItemValue = {derivedObjectNumber};
                    ((IDataObjectWriteAccess)derivedPiimSFImageAsDataObj).
                        SetUInt32(0x2001107Cu,
                                                 7,22,mreRelativeNumbersOfItemValue);
                }
                GetReferenceConverter().SetMappingForSFReference(derivedPiimSFImageAsDataObj);
            }
        }

        /// <summary>
        /// Moves the mixed series attributes of the normalized object into the composite.
        /// </summary>
        /// <param name="normalizedObject"></param>
        /// <param name="composite"></param>
        private void CheckForMixedSeriesAttributes(IDataObject normalizedObject,IDataObject composite) {
            // The nested object is removed from the caller's normalized object, so the input is
            // changed by this call.
            if(normalizedObject.HasAttribute(0x40071001u)) {
                IDataObject mixedSeries = PIIMUtils.GetDataObject(normalizedObject, 0x40071001u);
                ((IDataObjectWriteAccess)normalizedObject).RemoveTag(0x40071001u);
                ((IPkgDataObject)composite).CopyFrom(mixedSeries);
            }
        }

        /// <summary>
        /// Converts a composite with nested single frames into a multi-frame composite.
        /// </summary>
        private IDataObject ConvertSFToMFComposite(IDataObject composite, string sf2mfConverterCOMCLSID,
                                                            IDataObjectFactory dataObjectFactory, string objectType) {

            // A class ID is required here.
            if(sf2mfConverterCOMCLSID == null) {
                Log.LogNonRecoverableError(LogEvent.dorlelioConverter,"SF2MF MR Converter not configured");
                throw new FailException("SF2MF MR Converter not configured");
            }

            // First Get the Multiframe convertor instance to 
            // complete the actual conversion process.
            IConversion sf2mfConverter = null;            
            if (createPlugInOnce) {
                sf2mfConverter = (IConversion) cachedConverterPlugins[sf2mfConverterCOMCLSID];
                if (LogEvent.dorlelioDicomCodec.isOn && sf2mfConverter != null) {
                    Log.LogInfo(LogEvent.dorlelioDicomCodec, "Using cached SF2MF Converter for: " + sf2mfConverterCOMCLSID);
                }
            }            
            if (sf2mfConverter == null) {
                sf2mfConverter = (IConversion) Factory.CreateInstance(sf2mfConverterCOMCLSID);                
                if (createPlugInOnce) {
                    cachedConverterPlugins[sf2mfConverterCOMCLSID] = sf2mfConverter;
                }
            }
            if(sf2mfConverter == null) {
                Log.LogNonRecoverableError(LogEvent.dorlelioConverter,"SF2MF Converter is incorrectly configured");
                throw new FailException("SF2MF Converter is incorrectly configured");
            }
            // Converters that take a factory get the caller's factory.
            if (sf2mfConverter is IDataObjectFactoryCtl) {
                (sf2mfConverter as IDataObjectFactoryCtl).DataObjectFactory = dataObjectFactory;
            }
            
            if(LogEvent.dorlelioDicomCodec.isOn) {
                Log.LogInfo(LogEvent.dorlelioDicomCodec, "Start Converting Composite object using SF2MF convertor: " + sf2mfConverterCOMCLSID);
            }
            // Second Set context            
            try {
                // Exceptions are handled the same way as in ConvertMFToSFComposite.
                SetContext(sf2mfConverter);
                Log.LogInfo(LogEvent.dorlelioConverter,"Calling SF2MF Convertor for " + objectType);
                composite = sf2mfConverter.Convert(composite);
            }
            catch(InConstraintException innerEx) {
                composite = null;
                Log.LogNonRecoverableError(LogEvent.dorlelioConverter,"SF2MFConversion failed", innerEx);
                throw new InConstraintException(innerEx.Message, innerEx);
            }
            catch(FailException failEx) {
                composite = null;
                Log.LogNonRecoverableError(LogEvent.dorlelioConverter,"SF2MFConversion failed");
                throw new FailException("convertSFToMFComposite", failEx, 2);
            }

            // Collect the pixel data of the single frames
            IDataObject[] singleFrames = DAIUtil.GetDataObjectArrayValue(composite, 0x1001100Eu);
            // Frames without the data tag are skipped, so the bulk list may be shorter than the
            // frame list. The X-ray flag selects 0x2001107D as the tag to collect.
            int nrOfFrames = singleFrames.Length;
            ArrayList singleFrameBulks = new ArrayList(nrOfFrames);
            IDataObject singleFrame = null;
            uint tagToConvert = convertXRayMFImage ? 0x2001107Du : 0x7FE00010u;
            for(int frameIndex = 0;frameIndex < nrOfFrames;frameIndex++) {
                singleFrame = singleFrames[frameIndex];
                if(singleFrame.HasAttribute(tagToConvert)) {
                    IBulkData currentSFPixelValue = DAIUtil.GetBulkDataValue(singleFrame, tagToConvert);
                    singleFrameBulks.Add(currentSFPixelValue);
                }
            }
            if(singleFrameBulks.Count > 0) {
                // The random-access vector is used only when streaming is not preferred and every
                // collected bulk is random access. The loop stops at the first bulk that is not.
                // Example: with three bulks where the second is stream-only, the check after index
                // 1 gives false and a stream vector is built.
                bool createRandomBulkObject = !preferStreamOverRandom && nrOfFrames > 0;
                for (int frameIndex = 0;
                     frameIndex < singleFrameBulks.Count && createRandomBulkObject != false;
                     createRandomBulkObject = singleFrameBulks[frameIndex] is IBulkDataRandomAccess,
                     frameIndex++) {
                }
                // Either vector is stored under 0x7FE00010, whichever tag the frames used.
                if (createRandomBulkObject) {
                    IBulkDataVector multiFramePixelData = (IBulkDataVector) contextBroker.CreateInstance("IBulkDataVector");
                    multiFramePixelData.Init(singleFrameBulks);
                    ((IDataObjectAttributeModify)composite).SetAttributeValue(0x7FE00010u,
                                                                              21,
                                                                              13,
                                                                              (IDataAttributeValue) multiFramePixelData);
                } else {
                    IBulkDataVectorStream multiFramePixelData = (IBulkDataVectorStream) contextBroker.CreateInstance("IBulkDataVectorStream");
                    multiFramePixelData.Init(singleFrameBulks, true);
                    ((IDataObjectAttributeModify)composite).SetAttributeValue(0x7FE00010u,
                                                                              21,
                                                                              13,
                                                                              (IDataAttributeValue) multiFramePixelData);
                }
            }

            ((IDataObjectWriteAccess)composite).RemoveTag(0x1001100Eu);
            // After the nested frames are removed, lookup-table data is converted, and the result
            // is re-initialized into a fresh DICOM-context object bound to the composite
            // dictionary. A failure there is rethrown as a FailException.
            composite = DICOMUtils.ConvertLookupTableData(composite);
            IDataObject objectOut = DataItemsFactoryUtil.CreateIDataObject(DataItemsFactoryUtil.DicomContext);
            ((ISetDictionary) objectOut).Dictionary = this.dataDictForComposite;

            try {	
                // The converted composite is re-initialized into a freshly created object
                objectOut.InitFrom(composite);
            }
            catch(FailException failEx) {
                objectOut = null;
                Log.LogNonRecoverableError(LogEvent.dorlelioConverter,"SF2MFConversion: Unable to copy converted MF object");
                throw new FailException("convertSFToMFComposite", failEx);
            } finally {
                composite = null;
            }
            return objectOut;
        }

        /// <summary>
        /// Creates the normalized single frame images from the nested child sequence of the leaf object.
        /// </summary>
        /// <param name="leafObject"></param>
        /// <returns></returns>
        private ArrayList CreateSFImageVector(IDataObject leafObject) {
            // Slot 1 of the normalized cache is emptied first. Each nested image becomes a new
            // object typed by its SOP class and numbered from 1 under 0x2001107C where missing. A
            // missing SOP class fails with code 2, and a missing or empty list fails with
            // InConstraintException.
            cachedNormalizedObjects[1] = null;
            IDataObject[] derivedSFImages = DAIUtil.GetDataObjectArrayValue(leafObject, 0x1001100Eu);
            if(derivedSFImages == null) {
                Log.LogNonRecoverableError(LogEvent.dorlelioConverter,"The leaf Object doesn't contain Nested Child Sequence");
                throw new InConstraintException("The leaf Object doesn't contain Nested Child Sequence");
            }
            int noOfDerivedImages = derivedSFImages.Length;
            if(noOfDerivedImages <= 0) {
                Log.LogNonRecoverableError(LogEvent.dorlelioConverter,"The nested child Sequence doesn't contain any object");
                throw new InConstraintException("The nested child Sequence doesn't contain any object");
            }
            ((IDataObjectWriteAccess)leafObject).RemoveTag(0x1001100Eu);
            ArrayList vectorvalue = new ArrayList(noOfDerivedImages);
            for(int derivedImageNumber = 0;derivedImageNumber < noOfDerivedImages;derivedImageNumber++) {
                IDataObject currentImage = derivedSFImages[derivedImageNumber];
                IDataObject derivedSFImage = DataItemsFactoryUtil.CreateIDataObject(contextBroker);
                string sopClassUID = null;
                try {
                    sopClassUID = DAIUtil.GetStringValue(currentImage, 0x00080016u);
                    if(sopClassUID == null) {
                        ThrowFailException("No SOP Class UID value.", 2);
                    }
                } catch(NotPresentException notPresentException) {
                    throw new FailException("No SOP Class UID attribute.", notPresentException, 2);
                }
                string objectType = ((ISopTypeMapping) dataDictForNormalized).SopClassUIDToDataObjectType(sopClassUID);
                derivedSFImage.Init(objectType);
                ((ISetDictionary)derivedSFImage).Dictionary = this.dataDictForNormalized;
                ((IPkgDataObject)derivedSFImage).CopyFrom(currentImage);
                if(!derivedSFImage.HasAttribute(0x2001107Cu)) {
                    uint mreRelativeNumbersOfItemValue = (uint)(derivedImageNumber + 1);
                    ((IDataObjectWriteAccess)derivedSFImage).
                        SetUInt32(0x2001107Cu, 
                          7, 22, new uint[] {mreRelativeNumbersOfItemValue});
                }
                vectorvalue.Add(derivedSFImage);
            }
            return vectorvalue;
        }

        /// <summary>
        /// Creates the normalized multi-frame image object holding the single frame images.
        /// </summary>
        /// <param name="normalizedObjects"></param>
        /// <param name="sopClassUID"></param>
        /// <param name="sopInstanceUID"></param>
        /// <returns></returns>
        private IDataObject CreateMF2SFImageObject(ArrayList normalizedObjects,
                                                      string sopClassUID,
                                                      string sopInstanceUID) {
            // The leaf's nested images become separate objects, and the remaining leaf attributes
            // move to a new object of the MF type, which receives the images under 0x10011011.
            // Entry 1 gets the multi-frame image object sequence for the image count. The new
            // object gets back the original MF SOP class and instance UIDs.
            IDataObject normalizedObject = (IDataObject)normalizedObjects[0];
            ArrayList sfImages = CreateSFImageVector(normalizedObject);
            IDataObject multiframeDerivedPiimSFImages = DataItemsFactoryUtil.CreateIDataObject(contextBroker);
            string objectType = ((ISopTypeMapping) dataDictForNormalized).SopClassUIDToDataObjectType(sopClassUID);
            multiframeDerivedPiimSFImages.Init(objectType);
            DAIUpdateUtil.MoveAllAttributes(normalizedObject, multiframeDerivedPiimSFImages);
            int piimImageCount = sfImages.Count;
            IDataObjectArray normalizedSFImages = DataItemsFactoryUtil.CreateIDataObjectArray(contextBroker);
            normalizedSFImages.Init(piimImageCount);
            int sfImageNr;
            for(sfImageNr = 0; sfImageNr < piimImageCount; sfImageNr++) {
                IDataObject currentNormalizedSFImage = (IDataObject)sfImages[sfImageNr];
                normalizedSFImages.set_Element(sfImageNr, currentNormalizedSFImage);
            }
            ((IDataObjectAttributeModify)multiframeDerivedPiimSFImages).SetAttributeValue(0x10011011u,
                                                                                           20,
                                                                                           17,
                                                                                           normalizedSFImages);
            MultiFrameUtils.AddMFImageObjectSequence((IDataObject)normalizedObjects[1], sopInstanceUID, (short)sfImages.Count, dataDictForNormalized);
            string[] singleFrameClassValue = {sopClassUID};
            ((IDataObjectWriteAccess)multiframeDerivedPiimSFImages).
                SetString(0x00080016u, 15, 
                    21, singleFrameClassValue);

            string[] singleFrameInstanceValue = {sopInstanceUID};
            ((IDataObjectWriteAccess)multiframeDerivedPiimSFImages).
                SetString(0x00080018u, 15, 
                    21, singleFrameInstanceValue);
            return multiframeDerivedPiimSFImages;
        }

        /// <summary>
        /// Sets a window on the multi-frame bulk data as pixel data of the given frame.
        /// </summary>
        /// <param name="frameObject"></param>
        /// <param name="frameSize"></param>
        /// <param name="frameNr"></param>
        /// <param name="nrFrames"></param>
        /// <param name="bulkData"></param>
        /// <param name="pixelDataTag"></param>
        private void SetFramePixelData(IDataObject frameObject, int frameSize, int frameNr, int nrFrames,
                                       IBulkData bulkData, uint pixelDataTag) {
            // An invalid size, frame count or source fails with code 2.
            if(frameSize <= 0) {
                Log.LogNonRecoverableError(LogEvent.unknown, "frameSize is not proper");
                ThrowFailException("frameSize is not proper", 2);
            }
            if(nrFrames <= 0) {
                Log.LogNonRecoverableError(LogEvent.unknown,"Number of frames invalid");
                ThrowFailException("Number of frames invalid", 2);
            }
            if(bulkData == null) {
                Log.LogNonRecoverableError(LogEvent.unknown, "invalid bulk");
                ThrowFailException("invalid bulk", 2);
            }
            // Random-access data gives each frame an independent window at offset frameSize ×
            // (frameNr − 1). Frame 3 of 1024-byte frames starts at 2048.
            if(bulkData is IBulkDataRandomAccess) {
                IBulkDataWindow pixelData = (IBulkDataWindow)Broker.GetBroker("DORLELIO_DICOM").CreateInstance("IBulkDataWindow");
                pixelData.Init(frameSize * (frameNr - 1), frameSize, bulkData);
                ((IDataObjectAttributeModify)frameObject).SetAttributeValue(pixelDataTag, 
                                                                            21,
                                                                            13, 
                                                                            (IDataAttributeValue) pixelData);
            } else if(bulkData is IBulkDataStreamAccess) {
                // Stream windows are chained so they can be read in order. Frame 1 creates its
                // window and the next one, middle frames take the prepared window and create the
                // next, and the last frame takes the prepared window and creates none. Frames must
                // therefore arrive in order 1 to nrFrames.
                IBulkDataWindowStream pixelData = null;
                if(frameNr == 1) {
                    predecessor = null;
                    pixelData = (IBulkDataWindowStream)Broker.GetBroker("DORLELIO_DICOM").CreateInstance("IBulkDataWindowStream");
                    successor = (IBulkDataWindowStream)Broker.GetBroker("DORLELIO_DICOM").CreateInstance("IBulkDataWindowStream");
                } else if(frameNr == nrFrames) {
                    pixelData = successor;
                    successor = null;
                } else {
                    pixelData = successor;
                    successor = (IBulkDataWindowStream)Broker.GetBroker("DORLELIO_DICOM").CreateInstance("IBulkDataWindowStream");
                }
                pixelData.Init(frameSize * (frameNr - 1), frameSize, (IBulkDataStreamAccess)bulkData, false, predecessor, successor, false);
                ((IDataObjectAttributeModify)frameObject).SetAttributeValue(pixelDataTag,
                                                                            21,
                                                                            13, 
                                                                            (IDataAttributeValue) pixelData);
                predecessor = pixelData;
            }
        }

        /// <summary>
        /// Adds the nested type attribute to the nested attributes of the normalized object(s).
        /// </summary>
        /// <param name="normalizedObject"></param>
        private void CheckForAddingNestedTypeAttribute(object normalizedObject) {
            // Lists are walked recursively. For each object, every attribute with representation
            // 19 or 20 is passed to the utility along with the normalized dictionary.
            int objCount=0;
            if (normalizedObject is IList) {
                for (objCount = 0; objCount < ((IList) normalizedObject).Count; objCount++) {
                    CheckForAddingNestedTypeAttribute(((IList) normalizedObject)[objCount]);
                }
                return;
            }
            int attributeCount = ((IDataObject) normalizedObject).NumberOfAttributes;
            IList attributes = ((IDataObject) normalizedObject).Attributes;
            IDataAttribute dataAttribute =  null;
            for(int attrCount = 0; attrCount < attributeCount;attrCount++) {
                dataAttribute = (IDataAttribute) attributes[attrCount];
                int tagRepr = dataAttribute.DORLELIORepresentation;
                if(tagRepr == 19 || tagRepr == 20) {
                    DAIUpdateUtil.CheckForAddingNestedTypeAttribute(dataAttribute, this.dataDictForNormalized);
                }
            }
        }

        /// <summary>
        /// Passes the input parameters as context to the converter.
        /// </summary>
        /// <param name="externalConverter"></param>
        private void SetContext(IConversion externalConverter) {
            // InParamsData is given only to converters that accept context. Without InParamsData
            // they keep whatever context they already had.
            if (inParamsData != null && externalConverter is IContextData) {
                ((IContextData) externalConverter).ContextData = inParamsData;
            }
        }

        /// <summary>
        /// Throws a FailException with the given error code.
        /// </summary>
        /// <param name="errorComment"></param>
        /// <param name="errorCode"></param>
        private void ThrowFailException(string errorComment, int errorCode) {
            // Callers in this class pass 2 for conversion failures or 4098 for SOP-class problems.
            FailException exception = new FailException(errorComment);
            exception.ErrorCode = errorCode;
            throw exception;
        }

        /// <summary>
        /// Static and shared by all instances. It is used only to find a source definition for the
        /// error report in CopyAttributeToObject.
        /// </summary>
        private static IDataDictionary piimDicomDictionary = DAIDictionaryUtil.PIIMDICOMDictionary;
    }
}
