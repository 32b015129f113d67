using System;
using System.Collections;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

using Broker = Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Broker;

using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;

using WallT = Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping.Wall;
using FM = Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DataModelItem.FrameMap;
using Log = Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using DORLELIO = Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim.Properties.DICOMPMSLevelBundle;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim {
    /// <summary>
    /// Splits a composite multi-frame object into per-volume definition objects on import and joins
    /// them back on export. Not thread-safe: contextBroker, predecessor and successor are instance
    /// fields carried across calls.
    /// </summary>
    public class DORLELIOVolumeCodec : Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim.IFrameCodec, IImportContext {
        #region Instance-Data

        /// <summary>
        /// Standard pixel data tag on the composite; on import its first bulk is cut into one
        /// window per volume.
        /// </summary>
        private const uint PixelDataTag = 0x7FE00010u;

        /// <summary>
        /// Per-volume pixel data tag; each volume definition holds its window over the composite
        /// pixel data here.
        /// </summary>
        private const uint VolumePixelDataTag = 0x200110FFu;

        /// <summary>
        /// Marks a volume definition that has no pixel data; such volumes take no window and do not
        /// move the running offset.
        /// </summary>
        private const uint VolumeWithoutPixelDataTag = 0x20071001u;

        private Broker contextBroker;

        private string brokerContextForDorlelio = "DORLELIO_DICOM";

        private string brokerContextForDICOM = "DICOM";

        /// <summary>
        /// Stream window of the previous volume, so the next window can be chained to it. Only
        /// valid during one CompositeToFrames pass.
        /// </summary>
        private IBulkDataWindowStream predecessor;

        /// <summary>
        /// Stream window already created for the next volume. It is handed to Init before that
        /// volume is reached, so the chain is linked in both directions.
        /// </summary>
        private IBulkDataWindowStream successor;

        /// <summary>
        /// Index of the next vector element to hand out. Counts only volumes that carry pixel
        /// data; reset at the first such volume.
        /// </summary>
        private int vectorElementIndex = 0;

        /// <summary>
        /// When true, the preload branches in SetVolumePixelData are skipped and plain window or
        /// stream handling is used instead.
        /// </summary>
        private bool importContext = false;

        /// <summary>
        /// Internal variable controlling how the frames are stored and read from datasets.
        /// The default value should be false.
        /// </summary>
        private bool preferStreamOverRandom = WallT.RootGetBoolean("DORLELIOVolumeCodec", "preferStreamOverRandomDefault", false);

        /// <summary>
        /// Internal variable controlling whether frames are preloaded or not on import.
        /// Default value loaded from DORLELIO configuration. To set this off, disable the flag in PM.Host.exe.config file DICOMMediaDataRepository.preloadSupportFrameLevel
        /// </summary>
        private static bool preloadSupportFrameLevel = WallT.RootGetBoolean("DICOMMediaDataRepository", "preloadSupportFrameLevel", preloadSupportFrameLevel);
        #endregion

        #region IFrameCodec Member
        /// <summary>
        /// Fills volumeDefinitions with one object per element of the volume definition sequence.
        /// Each pixel-bearing volume gets a window over the shared pixel data, laid out back to
        /// back in sequence order. Example: sizes 100, 200 and 50 give offsets 0, 100 and 300. The
        /// sequence and pixel data tags are then removed from attrTable.
        /// </summary>
        public virtual void CompositeToFrames(IDataObject compositeObject, ArrayList volumeDefinitions, IDataObjectFactory dataObjectFactory, string brokerAliasForNormalized, IDataDictionary dataDictForNormalized, UIntKeyDictionary<IDataAttribute> attrTable) {
            string typeOfVolumeDefObject;
            IDataObjectTypeDefinition typeOfCompositeObject = null;
            
            // Retrieve the type from the composite object
            string sopClassUID = DAIUtil.GetStringValue(compositeObject, FM.DACompMultiFrameTag.SOPClassUID);


            string objectType = ((ISopTypeMapping)dataDictForNormalized).SopClassUIDToDataObjectType(sopClassUID);
            try {
                // ThrowFailException always throws, so typeOfCompositeObject is never null past
                // this catch.
                typeOfCompositeObject = dataDictForNormalized.GetObjectTypeDefinition(objectType);
            }
            catch (NotPresentException npeEx) {
                if (LogEvent.dorlelioVolumeCodec.IsOn) {
                    Log.LogStackTrace(LogEvent.dorlelioVolumeCodec, npeEx);
                }
                ThrowFailException(npeEx.Message);
            }
            IList derivedFromList = typeOfCompositeObject.Children;
            typeOfVolumeDefObject = null;
            // The volume definition type is taken as the first child type of the composite type.
            // Other children are ignored.
            if (derivedFromList != null && derivedFromList.Count > 0) {
                IDataObjectTypeDefinition defToPass;
                defToPass = (IDataObjectTypeDefinition)derivedFromList[0];
                typeOfVolumeDefObject = defToPass.Name;
            }
            if (typeOfVolumeDefObject == null) {
                ThrowFailException("Unable to determine Volume Definition object type.");
            }

            // How many volume defintions?
            int nrOfVolumes = DAIUtil.GetInt32Value(compositeObject, FM.DACompMultiFrameTag.NumberOfVolumeDefinitions);

            /// Note: In case of the presence of the attrTable we decided to 
            /// continue the parsing of frame as it is done today. The parsing done internal here
            /// is basically to support the RDSR. DORLELIO frame parsing can be disabled if the 
            /// object is no volume definition object.
            contextBroker = Broker.GetBroker(brokerContextForDorlelio);
            predecessor = null;
            successor = null;
            try {
                // Called only to check that the type exists. A missing type fails here rather than
                // in every CreateVolumeDefObject call.
                dataDictForNormalized.GetObjectTypeDefinition(typeOfVolumeDefObject);
            }
            catch (NotPresentException npeEx) {
                if (LogEvent.dorlelioVolumeCodec.IsOn) {
                    Log.LogStackTrace(LogEvent.dorlelioVolumeCodec, npeEx);
                }
                ThrowFailException(npeEx.Message);
            }

            IDataObjectArray list = DAIUtil.GetAttributeValue(compositeObject, FM.DACompMultiFrameTag.VolumeDefinitions) as IDataObjectArray;
            if (list == null) {
                throw new FailException("Invalid / corrupt data", null, (int)DataCorruptionHint.RECOVERABLE);
            }
            // The sequence length wins over the stored count. The composite is rewritten to match,
            // so later readers see a consistent count.
            if (list.NrOfElements != nrOfVolumes) {
                nrOfVolumes = list.NrOfElements;
                /// Modify the composite to have the number of volumes that it contains!!
                DAIUtil.SetInt32Value(compositeObject, FM.DACompMultiFrameTag.NumberOfVolumeDefinitions, list.NrOfElements);
                Log.LogInfo(LogEvent.dorlelioVolumeCodec, "The Composite dataobject has incorrect Number Of Volume Definitions." +
                    "Corrected it to match Number of elements in the Volume Definition sequence");
            }
            IBulkData[] bulkData = null;
            if (compositeObject.HasAttribute(PixelDataTag)) {
                bulkData = ((IDataObjectReadAccess)compositeObject).GetBulkData(PixelDataTag);
            }
            // The first volume with pixel data starts a new stream chain. Later ones must reuse
            // the successor made by the volume before.
            bool firstBulkData = true;
            int currentOffset = 0;
            for (int j = 0; j < nrOfVolumes; j++) {
                IDataObject volDefObject = CreateVolumeDefObject(dataDictForNormalized, typeOfVolumeDefObject, dataObjectFactory, brokerAliasForNormalized);
                ((IPkgDataObject)volDefObject).CopyFrom(list[j]);
                volumeDefinitions.Add(volDefObject);

                // the call to method below happens for each volume definition present in existing 
                // Composite object using for loop. Hence the data of Volume has to be parsed (and 
                // kept ready) so that
                // each volume definition can be inserted into normalized vector.
                // volumeDefSequenceNr starts from 1 & j starts from 0.
                int volumeDefSequenceNr = j + 1;
                if (!volDefObject.HasAttribute(VolumeWithoutPixelDataTag)) {
                    int volDefSize = MultiFrameUtils.GetVolumeDefinitionSize(volDefObject, false);
                    // Only the first bulk of the pixel data is windowed. If there is no pixel
                    // data, SetVolumePixelData is given null and fails.
                    IBulkData volumeBulk = (bulkData != null && bulkData.Length > 0) ? bulkData[0] : null;
                    SetVolumePixelData(volDefObject, currentOffset, volDefSize, volumeDefSequenceNr, firstBulkData, nrOfVolumes, volumeBulk);
                    firstBulkData = false;
                    // The offset moves only for volumes that carry pixel data, so data-less
                    // volumes take no space in the shared bulk.
                    currentOffset = currentOffset + volDefSize;
                }
            }
            attrTable.Remove(FM.DACompMultiFrameTag.VolumeDefinitions);
            attrTable.Remove(PixelDataTag);
        }

        /// <summary>
        /// Reverses CompositeToFrames. Each volume's pixel bulk is gathered in order into one
        /// composite pixel data value. Each volume is copied into a new VolumeDefinition object
        /// without its pixel tag.
        /// </summary>
        public virtual void FramesToComposite(IList normalisedVector, IDataObject composite) {
            int volDefTag = 0;
            // The list of volume definitions sits at index 0 or 1 of the vector, depending on
            // whether element 1 is an ArrayList. The vector must therefore have at least two
            // elements.
            if (normalisedVector[1] is ArrayList) {
                volDefTag = 1;
            }
            IList volDefObjects = (IList)normalisedVector[volDefTag];
            if (volDefObjects == null || volDefObjects.Count <= 0) {
                ThrowFailException("No volume definition to Convert to composite");
            }
            int nrVolumes = volDefObjects.Count;

            contextBroker = Broker.GetBroker(brokerContextForDICOM);
            ArrayList bulkDataVectorToInsert = new ArrayList(10);
            IDataObject[] bulkDataStorage = null;

            IDataDictionary bulkDataDictionary = null;
            if (composite is IGetDataDictionary) {
                bulkDataDictionary = ((IGetDataDictionary)composite).Dictionary;
            }

            for (int volumeDefSequencenr = 0; volumeDefSequencenr < volDefObjects.Count; volumeDefSequencenr++) {
                IDataObject currVolume = (IDataObject)volDefObjects[volumeDefSequencenr];
                // Volumes without pixel data add nothing to the bulk vector, so the composite
                // pixel data joins only the volumes that have some.
                if (currVolume.HasAttribute(VolumePixelDataTag)) {
                    IBulkData[] dataFromVolumeDef = ((IDataObjectReadAccess)currVolume).GetBulkData(VolumePixelDataTag);
                    if (dataFromVolumeDef != null && dataFromVolumeDef.Length > 0 && dataFromVolumeDef[0] != null) {
                        bulkDataVectorToInsert.Add(dataFromVolumeDef[0]);
                    }
                } else {
                    /// It should not happen that a volumedefinition does not contain pixel data!
                    ((IDataObjectWriteAccess)currVolume).SetString(VolumeWithoutPixelDataTag, 15, 3, "YES");

                }
                ((IDataObjectWriteAccess)currVolume).RemoveTag(VolumePixelDataTag);
                if (bulkDataStorage == null) {
                    bulkDataStorage = new IDataObject[nrVolumes];
                }

                // The copy is made after the pixel tag was removed, so composite sequence items
                // never hold per-volume bulk.
                IDataObject newVolObject = contextBroker.CreateInstance("IDataObject") as IDataObject;
                ((IPkgDataObject)newVolObject).Init("VolumeDefinition", bulkDataDictionary);
                ((IPkgDataObject)newVolObject).CopyFrom(currVolume);
                bulkDataStorage[volumeDefSequencenr] = newVolObject;
            }

            if (bulkDataStorage != null) {
                ((IDataObjectWriteAccess)composite).SetDataObject(FM.DACompMultiFrameTag.VolumeDefinitions, DAT.DATAOBJECT, 17,
                bulkDataStorage);

                // set the number of volume definitions to the length of data found.
                DAIUtil.SetInt32Value(composite, FM.DACompMultiFrameTag.NumberOfVolumeDefinitions, bulkDataStorage.Length);
            }
            // If no volume had pixel data, the composite pixel data attribute is left untouched.
            if (bulkDataVectorToInsert.Count > 0) {
                SetImagePixelData(composite, bulkDataVectorToInsert);
            }
        }

        #endregion
        #region IImportContext Members

        public virtual bool ImportContext {
            get {
                return importContext;
            }
            set {
                importContext = value;

            }
        }

        #endregion

        #region CompositeToFrames support methods

        #region Create PIIM object

        #region Composite to PIIMobject

        private IDataObject CreateVolumeDefObject(IDataDictionary dictionary, string objectType, IDataObjectFactory dataObjectFactory, string brokerAlias) {
            IDataObject result = null;
            if (dataObjectFactory != null) {
                result = dataObjectFactory.CreateDataObject(objectType);
            } else {
                result = (IDataObject)contextBroker.CreateInstance(brokerAlias);
                ((IPkgDataObject)result).Init(objectType, dictionary);
            }
            // populate vo
            return result;
        }
       
        #region Fail Exception for errors / not open for inheritance
       
        /// <summary>
        /// Logs and then always throws, so callers may treat code after a call as unreachable on
        /// failure.
        /// </summary>
        private void ThrowFailException(string message) {
            Log.LogNonRecoverableError(LogEvent.dorlelioVolumeCodec, message);
            throw new FailException(message);
        }

        /*.
          * Support attribute for VDO
          * **/
        public virtual void SetVolumePixelData(IDataObject volumeDefObject, int offsetInBulk, int volumeDefSize, int volumeDefNr, bool firstVolumeWithBulk, int nrVolumes, IBulkData bulkData) {
            if (volumeDefSize <= 0) {
                ThrowFailException("size is not proper volume definition Size=" + volumeDefSize);

            }
            if (nrVolumes <= 0) {
                ThrowFailException("Number of volume defintions invalid nrVolumes=" + nrVolumes);
            }
            if (bulkData == null) {
                ThrowFailException("invalid bulk (IBulkData=null)");
            }
            // DORLELIO compatible writable bulk can only be Vector (not optimal)
            if (bulkData is IBulkDataVectorStream) {
                // A vector already holds one element per pixel-bearing volume, so the element is
                // used directly, picked in order of such volumes, and the offset is ignored.
                ArrayList bulkObjects = ((IBulkDataVectorStream)bulkData).BulkObjects;
                if (firstVolumeWithBulk) {
                    vectorElementIndex = 0;
                }
                ((IDataObjectAttributeModify)volumeDefObject).SetAttributeValue(VolumePixelDataTag, VR.OB, VM.VM_1, (IDataAttributeValue)bulkObjects[vectorElementIndex]);
                vectorElementIndex++;
            }
            // must support RandomAccess & Streaming based - interleaved DORLELIO frames using bulkData Window.
            // Note: If preload is enabled and the IDataObject is not related to DORLELIO-level import, we will do the following:
            else if (!importContext && preloadSupportFrameLevel && bulkData is IBulkDataRandom) {
                // This is to support Preload of frame levels streamable objects (with Data exposed through SR Codec)
                IBulkData frameBulk = ((IBulkDataRandom)bulkData).MakeBulkDataWindow(offsetInBulk, volumeDefSize, false);
                // DORLELIO not able to write NON DORLELIO bulks. DORLELIO copies composite into normalized vector. 
                // we cannot have BulkDataRandom as StructuredReporting Codec reads from the composite(normalized vector) 
                // may call for Data for DORLELIO frames.
                ((IDataObjectAttributeModify)volumeDefObject).SetAttributeValue(VolumePixelDataTag, VR.OB, VM.VM_1, (IDataAttributeValue)frameBulk);
            }
            else if (!importContext && preloadSupportFrameLevel && bulkData is IBulkDataRandomOnStream) {
                // This is to support Preload of frame levels streamable objects (with Data exposed through SR Codec)
                IBulkData frameBulk = ((IBulkDataRandomOnStream)bulkData).MakeBulkDataWindow(offsetInBulk, volumeDefSize);
                // DORLELIO not able to write NON DORLELIO bulks. DORLELIO copies composite into normalized vector. 
                // we cannot have BulkDataRandom as StructuredReporting Codec reads from the composite(normalized vector) 
                // may call for Data for DORLELIO frames.
                ((IDataObjectAttributeModify)volumeDefObject).SetAttributeValue(VolumePixelDataTag, VR.OB, VM.VM_1, (IDataAttributeValue)frameBulk);
            }
                // bulkData supports RandomAccess
            else if (bulkData is IBulkDataRandomAccess) {
                IBulkDataWindow frameBulk = (IBulkDataWindow)Broker.GetBroker(brokerContextForDorlelio).CreateInstance("IBulkDataWindow");
                frameBulk.Init(offsetInBulk, volumeDefSize, bulkData);
                ((IDataObjectAttributeModify)volumeDefObject).SetAttributeValue(VolumePixelDataTag,
                    VR.OB, VM.VM_1, (IDataAttributeValue)frameBulk);
            }
                // must support Streaming - Streaming
            else if (bulkData is IBulkDataStreamAccess) {
                // Stream windows form a linked chain in volume order. Each window is created one
                // step ahead as the previous one's successor, so Init can link both neighbours at
                // once.
                IBulkDataWindowStream volumeDefBulk = null;
                if (firstVolumeWithBulk) {
                    predecessor = null;
                    volumeDefBulk = (IBulkDataWindowStream)Broker.GetBroker(brokerContextForDorlelio).CreateInstance("IBulkDataWindowStream");
                    if (nrVolumes > 1) {
                        successor = (IBulkDataWindowStream)Broker.GetBroker(brokerContextForDorlelio).CreateInstance("IBulkDataWindowStream");
                    }
                    else {
                        // there is no successor since it is the single volume definition
                        successor = null;
                    }
                }
                else {
                    // The chain ends either at the last volume or when the window reaches the end
                    // of the bulk. No further successor is created then.
                    if (volumeDefNr == nrVolumes || (offsetInBulk + volumeDefSize) == bulkData.Size) {
                        // final Volume def in case of multiple / single volume OR
                        // the offset + size is same as bulk size for single volume
                        volumeDefBulk = successor;
                        successor = null;
                    }
                    else {
                        // Small / empty bulk
                        volumeDefBulk = successor;
                        // This local hides the contextBroker field inside this block only.
                        Broker contextBroker = Broker.GetBroker(brokerContextForDorlelio);
                        successor = contextBroker.CreateInstance("IBulkDataWindowStream") as IBulkDataWindowStream;
                    }
                }
                volumeDefBulk.Init(offsetInBulk, volumeDefSize, (IBulkDataStreamAccess)bulkData, false, predecessor, successor, false);
                ((IDataObjectAttributeModify)volumeDefObject).SetAttributeValue(VolumePixelDataTag,
                    VR.OB, VM.VM_1, (IDataAttributeValue)volumeDefBulk);

                // Remembered so the next volume's window links back to this one.
                predecessor = volumeDefBulk;
            }
        }
        #endregion

        // it is called for Pixel Data also. set with size 0 at DORLELIO Level. (Pccration inserts a bulk of size 0 at DORLELIO level)
        public virtual void SetImagePixelData(IDataObject composite, ArrayList bulkDataVector) {
            int sizeOfVector = bulkDataVector.Count;
            bool randomAccess = !preferStreamOverRandom && sizeOfVector > 0;
            for (int i = 0; i < sizeOfVector && randomAccess != false; i++) {
                // this demands that the bulkData has to be IBulkData for it to be considered as bulkdata vector random access otherwise go to stream!!!!
                randomAccess = bulkDataVector[i] is IBulkDataRandomAccess;
            }
            if (randomAccess) {
                IBulkDataVector vector = (IBulkDataVector)contextBroker.CreateInstance("IBulkDataVector");
                vector.Init(bulkDataVector);
                ((IDataObjectAttributeModify)composite).SetAttributeValue(PixelDataTag,
                        VR.OB, VM.VM_1, (IDataAttributeValue)vector);
                // done for big containers of RandomAccess bulks in DORLELIO - CT PCT
            }
            /// It looks like that in some cases the DORLELIO object isn't streamable but random-accessible,
            /// this is the case for example in gateway import. And also with PCT this situation happens.
            /// The consequence on this DORLELIO object is that it is random-accessible, and thus each piim
            /// has one bulkWindow, connected to the same bulk. In case the object is not DORLELIO-streamable
            /// the application model can't support that objects are created randomly (for GP). The 
            /// same problem also occurs when having this DORLELIO object loaded in the ViewItem-Builder context
            /// and the RDSR codec is added in that context. These BulkWindow's are written to DICOM
            /// objects, and those DICOM objects are randomly processed by the application model which
            /// doesn't allow this.
            
            /// solution: For distinguishing CT PCT & PCCration this we need a new flag which selects the proper DORLELIO behavior
            /// A robust solution is to use the stream here always although we pay a cost in this case
            else {
                IBulkDataVectorStream streamVector = (IBulkDataVectorStream)contextBroker.CreateInstance("IBulkDataVectorStream");
                streamVector.Init(bulkDataVector, true);
                ((IDataObjectAttributeModify)composite).SetAttributeValue(PixelDataTag,
                        VR.OB, VM.VM_1, (IDataAttributeValue)streamVector);
            }
        }

        #endregion
        #region VolumeDefToPIIMPixel

        /// <summary>
        /// Always reports false, and setting it has no effect.
        /// </summary>
        public virtual bool TransferInProgress {
            get {
                return false;
            }
            set {
            }
        }
        #endregion

        #endregion
        #endregion
    }
}
