/*
 * Splits a multi-frame composite image object into one data object per frame and later reassembles
 * such frames into a composite. CompositeToFrames walks every attribute definition of the frame
 * object type. For each one it visits every frame, using the static frame-to-image tag table to
 * find the composite attribute to copy, slice or index. FramesToComposite goes the other way: it
 * collects per-frame pixel bulk data and functional group items, and writes frame scalars back
 * into per-frame composite arrays. Spectroscopy objects are also routed through a voxel codec, and
 * the result list then holds the voxel list followed by the frame list.
 */
using System;
using System.Collections;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using DataDictionaryAttribute = Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataAttributeDefinition;
using IDataDictionary = Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataDictionary;
using IDataObjectArray = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObjectArray;
using IDataObjectTypeDefinition = Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataObjectTypeDefinition;
using IGetDataDictionary = Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IGetDataDictionary;
using IUInt32Array = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IUInt32Array;
using IUInt16Array = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IUInt16Array;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Dicom;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using ISopTypeMapping = Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels.ISopTypeMapping;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim
{
    using System.Collections.Generic;
    using Zentevik.EvvaVex.Private.Base.Utilities.Dicom;

    /// <summary>QA
    /// Is the class definition for the Frame Access module.
    /// <para>Responsibility for DORLELIOFrameCodec:
    /// To Split the composite to frames and frames to composite
    /// Need to know : DataAccess.
    /// Collaborators: RWCoordination. 
    /// QA</para>
    /// </summary>
    public class DORLELIOFrameCodec : IFrameCodec, IImportContext
    {
        #region Private data members.

        /// <summary>
        /// Frame order attribute of a frame object.
        /// </summary>
        private const uint FrameOrderTag = 0x2001107Cu;

        /// <summary>
        /// Pixel data attribute of a frame object.
        /// </summary>
        private const uint FramePixelDataTag = 0x2001107Du;

        /// <summary>
        /// Index number vector attribute of a frame object.
        /// </summary>
        private const uint IndexNumberVectorTag = 0x200110D1u;

        /// <summary>
        /// Index number attribute of the composite object.
        /// </summary>
        private const uint ImageIndexNumberTag = 0x200110D0u;

        /// <summary>
        /// SOP class UID of composites whose vector attributes are mapped to the frames.
        /// </summary>
        private const string NMImageStorageUID = "1.2.840.10008.5.1.4.1.1.20";

        /// <summary>
        /// Context for DORLELIO components.
        /// </summary>
        private Broker contextBroker;

        /// <summary>
        /// previous window in case of stream.
        /// </summary>
        private IBulkDataWindowStream predecessor;

        /// <summary>
        /// Next window in case of stream.
        /// </summary>
        private IBulkDataWindowStream successor;

        /// <summary>
        /// context is DORLELIO_DICOM
        /// </summary>
        private string brokerContextForDorlelio;

        /// <summary>
        /// VoxelCodec object.
        /// </summary>
        private IVoxelCodec voxelCodec;

        /// <summary>
        /// context is DICOM as DataObject is created
        /// </summary>
        private string brokerContextForDICOM;

        /// <summary>
        /// Set through the ImportContext property; when true, SetFramePixelData skips the per-frame
        /// random windows made by MakeBulkDataWindow and falls through to the generic window
        /// branches.
        /// </summary>
        private bool importContext = false;

        /// <summary>
        /// This variable shall configure if imports can preferably be supported with support from Random access or from windows on stream. 
        /// </summary>
        private bool preferStreamOverRandom = BootStrapping.Wall.RootGetBoolean(
                         "DORLELIOFrameCodec", "preferStreamOverRandomDefault", false);

        /// <summary>
        /// Indicates whether pixel data windows may be made per frame.
        /// </summary>
        private static bool preloadSupportFrameLevel = BootStrapping.Wall.RootGetBoolean(
            "DICOMMediaDataRepository", "preloadSupportFrameLevel", preloadSupportFrameLevel);

        /// <summary>
        /// static mapping tags
        /// </summary>
        public static readonly uint[] frameMappingTags = new uint[]
        {
            0x00540308u,
            0x200110D2u,
            0x200110D3u,
            0x200110D4u,
            0x200110D5u,
            0x200110D6u,
            0x200110D7u,
            0x200110D8u,
            0x200110D9u,
            IndexNumberVectorTag,
            FramePixelDataTag,
            DICOMObjectToolkit.TagValues.PerFrameFunctionalGroupsSequence,
        };

        /// <summary>
        /// Composite-side counterparts of frameMappingTags, index for index; for example
        /// FramePixelDataTag pairs with PixelData and IndexNumberVectorTag with
        /// ImageIndexNumberTag.
        /// </summary>
        public static readonly uint[] imageMappingTags = new uint[]
        {
            0x00540010u,
            0x00540020u,
            0x00540030u,
            0x00540050u,
            0x00540060u,
            0x00540070u,
            0x00540080u,
            0x00540090u,
            0x00540100u,
            ImageIndexNumberTag,
            DICOMObjectToolkit.TagValues.PixelData,
            DICOMObjectToolkit.TagValues.PerFrameFunctionalGroupsSequence,
        };

        /// <summary>
        /// Keyed by frame tag and holding the paired composite tag; filled once by the static
        /// constructor and only read afterwards.
        /// </summary>
        private static UIntKeyDictionary<uint> frameToImageHash;

        // Static constructor builds the frame to image tag mapping
        static DORLELIOFrameCodec()
        {
            // Sized from frameMappingTags while indexing imageMappingTags, so a shorter
            // imageMappingTags would make the loop throw IndexOutOfRangeException during type
            // initialisation.
            frameToImageHash = new UIntKeyDictionary<uint>(frameMappingTags.Length);

            for (int i = 0; i < frameMappingTags.Length; i++)
            {
                // A duplicate frame tag would overwrite the earlier pair, leaving the last pairing
                // in effect.
                frameToImageHash[frameMappingTags[i]] = imageMappingTags[i];
            }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of DORLELIOFrameCodec.
        /// </summary>
        public DORLELIOFrameCodec()
        {
            // Context used to obtain the broker while splitting, for frame objects and stream
            // windows.
            this.brokerContextForDorlelio = "DORLELIO_DICOM";
            // Context used by FramesToComposite to create the reassembled sequence items and bulk
            // vectors.
            this.brokerContextForDICOM = "DICOM";
        }

        #endregion

        #region public methods

        /// <summary>QA
        /// Splits an enhanced composite data object into seperate frame objects.
        /// </summary>
        /// <param name="compositeObject">The enhanced composite data object. The data to be copied into the frames is also removed from the composite.</param>
        /// <param name="frames">The frame objects that are created as a result of the operation.</param>
        /// <param name="dataObjectFactory">this parameter can be null. Used to create new data objects (needed by the qbTransformer).</param>
        /// <param name="brokerAliasForNormalized"></param>
        /// <param name="dataDictForNormalized">data Dictionary normalized</param>
        /// <param name="attrTable">Hash Table that hold the attributes that has to be norminalized</param>
        /// QA
        public virtual void CompositeToFrames(IDataObject compositeObject, ArrayList frames, IDataObjectFactory dataObjectFactory,
            string brokerAliasForNormalized, IDataDictionary dataDictForNormalized, UIntKeyDictionary<IDataAttribute> attrTable)
        {
            IDataObjectTypeDefinition objectTypeDefinition = null;
            // The composite's SOP class UID selects its data object type and, further down,
            // whether the default case maps vector attributes into frames.
            string strObjectUID = DAIUtil.GetStringValue(compositeObject, DICOMObjectToolkit.TagValues.SOPClassUID);
            // The normalized dictionary must also implement ISopTypeMapping; otherwise this cast
            // throws InvalidCastException.
            var importedObjType = ((ISopTypeMapping)dataDictForNormalized).SopClassUIDToDataObjectType(strObjectUID);

            try
            {
                objectTypeDefinition = dataDictForNormalized.GetObjectTypeDefinition(importedObjType);
            }
            catch (NotPresentException ex)
            {
                if (LogEvent.dorlelioFrameCodec.IsOn)
                {
                    Log.LogStackTrace(LogEvent.dorlelioFrameCodec, ex);
                }

                // Logged and raised as FailException, so a dictionary without this type ends the
                // split before any frame is created.
                ThrowFailException(ex.Message);
            }

            // The frame object type is derived from the composite's type definition; a null result
            // means no frame type is defined for it.
            string frameObjectType = MultiFrameUtils.GetFrameObjectType(objectTypeDefinition);

            if (frameObjectType == null)
            {
                ThrowFailException("Unable to determine frame object type.");
            }

            // Spectro does not need a frame size, as the size is determined by analysing the number of attributes. 
            int frameSize = 0;
            // The case-insensitive match leaves frameSize at 0 for spectroscopy frames, so only
            // other types require the composite to yield a frame size.
            if (String.Compare("SpectroscopyFrame", frameObjectType, true) != 0)
            {
                frameSize = MultiFrameUtils.GetFrameSize(compositeObject);
            }

            int nrFrames = MultiFrameUtils.GetNrOfFrames(compositeObject, true);

            // Must be set before the frame loop, because CreateFrameObject falls back to this
            // broker when no factory is supplied.
            this.contextBroker = Broker.GetBroker(this.brokerContextForDorlelio);

            // Clears the stream window chain left by an earlier split, so SetFramePixelData starts
            // a new chain at frame 1.
            predecessor = null;
            successor = null;

            IDataObjectTypeDefinition frameObjectTypeDefinition = null;

            try
            {
                frameObjectTypeDefinition = dataDictForNormalized.GetObjectTypeDefinition(frameObjectType);
            }
            catch (NotPresentException ex)
            {
                if (LogEvent.dorlelioFrameCodec.IsOn)
                {
                    Log.LogStackTrace(LogEvent.dorlelioFrameCodec, ex);
                }

                // A frame type missing from the dictionary ends the split here, since its
                // attribute definitions drive the loop below.
                ThrowFailException(ex.Message);
            }

            // Iterate through all the data element in the normalized table
            IList dataElementDefinitions = frameObjectTypeDefinition.AttributeDefinitions;
            // Attributes are the outer loop and frames the inner one, so all frames receive one
            // attribute before the next attribute is processed.
            for (int i = 0; i < dataElementDefinitions.Count; i++)
            {
                var attrDef = (DataDictionaryAttribute)dataElementDefinitions[i];
                uint wideTag = attrDef.Tag;

                // Stays 0 for frame attributes with no composite counterpart, such as
                // FrameOrderTag; that value keeps the default case and the attrTable removal below
                // from acting.
                uint imageStyleTag = 0;

                IDataAttributeValue imageAttributeValue = null;
                // Normalize for all the data element to be normalized
                if (frameToImageHash.TryGetValue(wideTag, out imageStyleTag))
                {
                    imageAttributeValue = DAIUtil.GetAttributeValue(compositeObject, imageStyleTag);

                    // if the image fetching is null the image object does not
                    // contain any data for current data element 
                    if (imageAttributeValue == null)
                    {
                        // Skips the frame loop and the attrTable removal, so the attribute is
                        // absent from every frame and stays in the composite's table.
                        continue;
                    }

                    // Item from PerFrameFunctionalGroupsSequence denotes the Value per Frame.
                    if ((imageStyleTag == DICOMObjectToolkit.TagValues.PerFrameFunctionalGroupsSequence)
                        && (imageAttributeValue.NrOfElements != nrFrames))
                    {
                        // Each sequence item belongs to one frame, so a sequence of 4 items with 5
                        // frames is rejected before any item is copied.
                        ThrowFailException("The Composite dataobject has incorrect  PerFrameFunctionalGroupsSequence. " +
                            "Number of elements in the sequence does not match the number of frames");
                    }
                }

                // For each frame object      
                for (int frameNr = 0; frameNr < nrFrames; frameNr++)
                {
                    IDataObject frameObject = null;
                    // Frame ordinals are 1-based; frameNr 0 becomes ordinal 1, which
                    // SetFramePixelData and the index helpers turn back into zero-based offsets.
                    uint frameOrdinalNumber = (uint)(frameNr + 1);

                    // Only the first attribute pass creates frames, one per frameNr, so frames
                    // grows to nrFrames; later passes fetch frames[frameNr], which matches
                    // creation order when the list starts empty.
                    if (frames.Count < nrFrames)
                    {
                        frameObject = CreateFrameObject(dataDictForNormalized, frameObjectType,
                                dataObjectFactory, brokerAliasForNormalized);

                        frames.Add(frameObject);
                    }
                    else
                    {
                        frameObject = (IDataObject)frames[frameNr];
                    }

                    // fill in frameorderr number.
                    try
                    {
                        switch (wideTag)
                        {
                            case FrameOrderTag:
                                // The frame order is the frame's 1-based position, not a value
                                // copied from the composite.
                                DataItemsFactoryUtil.SetIUInt32(frameObject, FrameOrderTag, frameOrdinalNumber);
                                break;

                            case FramePixelDataTag:
                                // imageAttributeValue is the composite's PixelData here, cast to
                                // IBulkData; each frame receives a slice or window of it.
                                this.SetFramePixelData(frameObject, frameSize, frameOrdinalNumber, nrFrames, (IBulkData)imageAttributeValue);
                                break;
                            case IndexNumberVectorTag:
                                // imageAttributeValue is the composite's ImageIndexNumberTag
                                // value, a list of tags whose per-frame entries make up this
                                // frame's vector.
                                CreateIndexNumberVector(frameObject, dataDictForNormalized, compositeObject, imageAttributeValue, frameOrdinalNumber);
                                break;
                            case DICOMObjectToolkit.TagValues.PerFrameFunctionalGroupsSequence:
                                // Item frameNr of the composite sequence goes to frame frameNr +
                                // 1; for example ordinal 3 takes item index 2.
                                IDataObject frameObjectTemp = ((IDataObjectArray)imageAttributeValue)[(int)frameOrdinalNumber - 1];
                                IDataObjectArray framesDoArray = DataItemsFactoryUtil.CreateIDataObjectArray(this.contextBroker);

                                // Wrapping the single item in a one-element array makes each frame
                                // hold its own one-item sequence under the same tag.
                                framesDoArray.Init(1);
                                framesDoArray[0] = frameObjectTemp;

                                DataItemsFactoryUtil.SetAttribute(frameObject, wideTag, (ushort)WriteAccessLevel.WideOpen, (byte)ValueRepresentation.SQ, framesDoArray, dataObjectFactory, dataDictForNormalized);

                                break;
                            default:
                                // get the all reaming type and cope back to frame
                                if (imageStyleTag != 0 && strObjectUID.Equals(NMImageStorageUID))
                                {
                                    this.MapImageVectorAttributeToFrame(frameObject, imageAttributeValue, dataDictForNormalized,
                                    imageStyleTag, wideTag, frameOrdinalNumber);
                                }

                                break;
                        }
                    }
                    catch (FailException ex)
                    {
                        // A FailException from ThrowFailException has already been logged under
                        // the frame codec event; here it is logged again under the DICOM codec
                        // event and rethrown unchanged.
                        Log.LogNonRecoverableError(LogEvent.dorlelioDicomCodec, "FailException " + ex.StackTrace, ex);
                        throw;
                    }
                    catch (InConstraintException ex)
                    {
                        // InConstraintException gets the same log-and-rethrow treatment; any other
                        // exception propagates without this log.
                        Log.LogNonRecoverableError(LogEvent.dorlelioDicomCodec, "FailException " + ex.StackTrace, ex);
                        throw;
                    }
                }

                // Composite attributes consumed into frames are dropped from attrTable;
                // ImageIndexNumberTag is kept, and unmapped attributes (tag 0) have nothing to
                // remove.
                if ((imageStyleTag != ImageIndexNumberTag) && imageStyleTag != 0)
                {
                    attrTable.Remove(imageStyleTag);
                }
            }

            if (String.Compare("SpectroscopyFrame", frameObjectType, true) == 0)
            {
                IList tempVoxel = null;
                // The voxel codec is created on first use and reused by later calls on this
                // instance, including FramesToComposite.
                if (this.voxelCodec == null)
                {
                    this.voxelCodec = new DORLELIOVoxelCodec();
                }

                tempVoxel = this.voxelCodec.CompositeToVoxels(compositeObject,
                    brokerAliasForNormalized, dataDictForNormalized, dataObjectFactory, attrTable);

                // When voxels are produced, frames is rebuilt as [voxel list, copy of the frame
                // list]; FramesToComposite recognises this shape by an ArrayList at index 1.
                if (tempVoxel != null)
                {
                    IList tempDataObj = new ArrayList(frames);
                    frames.Clear();
                    frames.Insert(0, tempVoxel);
                    frames.Insert(1, tempDataObj);
                }
            }
        }

        /// <summary>QA
        /// Re-assembles a data object from frame objects.
        /// </summary>
        /// <param name="normalisedVector">List containing either IDataObjet or ArrayList in sequence</param>
        /// <param name="composite">The reassembled composite data object.</param>
        /// QA
        public virtual void FramesToComposite(IList normalisedVector, IDataObject composite)
        {
            // Index 0 holds the frame list unless the spectroscopy shape built by
            // CompositeToFrames is detected.
            int framesItemListIndex = 0;

            // An ArrayList at index 1 means index 0 holds voxels and index 1 the frames; the
            // voxels are merged into the composite before the frames.
            if (normalisedVector[1] is ArrayList)
            {
                framesItemListIndex = 1;
                if (voxelCodec == null)
                {
                    voxelCodec = new DORLELIOVoxelCodec();
                }
                voxelCodec.VoxelsToComposite((IList)normalisedVector[0], composite);
            }

            IList frameVector = (IList)normalisedVector[framesItemListIndex];
            if ((frameVector == null) || (frameVector.Count <= 0))
            {
                ThrowFailException("No Frames to Convert to composite");
            }

            // The frame count fixes the length of the per-frame composite arrays and of the
            // functional groups array built below.
            int nrFrames = frameVector.Count;

            // Switches the shared broker to the DICOM context; SetImagePixelData also creates its
            // bulk vector from this broker, so it depends on this assignment when called from
            // here.
            this.contextBroker = Broker.GetBroker(this.brokerContextForDICOM);

            // Receives one pixel bulk item per frame that carries FramePixelDataTag, in frame
            // order.
            ArrayList bulkDataVector = new ArrayList(10);
            IDataObject[] dataObjectArray = null;

            for (int framenr = 0; framenr < frameVector.Count; framenr++)
            {
                var dataObject = (IDataObject)frameVector[framenr];

                foreach (uint tag in dataObject.AttributeTags)
                {
                    uint imagetag = 0;
                    // Leaves imagetag at 0 for frame tags without a composite counterpart; it is
                    // only used in the mapped-attribute branch.
                    frameToImageHash.TryGetValue(tag, out imagetag);

                    // Both tags are rebuilt from the composite when splitting, from the frame's
                    // position and from the composite index arrays, so they are not written back.
                    if (tag == IndexNumberVectorTag
                        || tag == FrameOrderTag)
                    {
                        continue;
                    }
                    else if (tag == FramePixelDataTag)
                    {
                        IBulkData[] bulkData = ((IDataObjectReadAccess)dataObject).GetBulkData(tag);
                        if (bulkData == null)
                        {
                            ThrowFailException("The Frame Object does not contain PIXEL DATA");
                        }

                        // Only the first bulk item of each frame's pixel attribute is kept.
                        bulkDataVector.Add(bulkData[0]);
                    }
                    else if (tag == DICOMObjectToolkit.TagValues.PerFrameFunctionalGroupsSequence)
                    {
                        if (dataObjectArray == null)
                        {
                            // Allocated on the first frame that has the sequence; frames without
                            // it leave a null slot at their index.
                            dataObjectArray = new IDataObject[nrFrames];
                        }

                        // Transfer ownership of the PerFrameFunctionalGroupsSequence from the Normalized multiframe to its representation as attribute.
                        var perFramesFunctionalGroupSeq = (IDataObject)this.contextBroker.CreateInstance("IDataObject");
                        perFramesFunctionalGroupSeq.Init(null);
                        ((IPkgDataObject)perFramesFunctionalGroupSeq).CopyFrom(((IDataObjectReadAccess)dataObject).GetDataObject(tag)[0]);
                        dataObjectArray[framenr] = perFramesFunctionalGroupSeq;
                    }
                    else if (frameToImageHash.ContainsKey(tag))
                    {

                        ushort[] frameAttributeValue = ((IDataObjectReadAccess)dataObject).GetUInt16(tag);

                        if (frameAttributeValue == null)
                        {
                            // A null UInt16 value ends the tag loop for this frame, so tags after
                            // it in this frame are not processed.
                            break;
                        }

                        IDataDictionary dataDictionary = null;
                        // The dictionary is only used to format tag names in error messages, so a
                        // composite without one still maps values.
                        if (composite is IGetDataDictionary)
                        {
                            dataDictionary = ((IGetDataDictionary)composite).Dictionary;
                        }

                        // frameNumber is passed 1-based; frame list index 2 fills slot 2 of the
                        // composite array through the frameNumber - 1 offset.
                        this.MapFrameAttributeToImageVector(composite, dataDictionary, frameAttributeValue, imagetag, tag, nrFrames, framenr + 1);
                    }
                }
            }

            if (dataObjectArray != null)
            {
                // Written once after all frames, so the composite sequence has one item per frame
                // position.
                DataItemsFactoryUtil.SetIDataObjectArray(composite, DICOMObjectToolkit.TagValues.PerFrameFunctionalGroupsSequence, dataObjectArray);
            }

            if (bulkDataVector.Count > 0)
            {
                // Pixel data is only set when at least one frame supplied bulk data.
                this.SetImagePixelData(composite, bulkDataVector, nrFrames);
            }
        }

        /// <summary>
        /// Exposes importContext, which SetFramePixelData reads to decide whether per-frame random
        /// windows may be made.
        /// </summary>
        public virtual bool ImportContext
        {
            get { return this.importContext; }
            set { this.importContext = value; }
        }

        /// <summary>
        /// Always reports false, and assignments are ignored.
        /// </summary>
        public virtual bool TransferInProgress
        {
            get { return false; }
            set { }
        }

        /// <summary>QA
        /// This method saves the frames.
        /// </summary>
        /// <param name="frameObject">frameObject</param>
        /// <param name="frameSize">size of the frame</param>
        /// <param name="frameNr">frame number which is set</param>
        /// <param name="nrFrames">number of frames which will be set as maximum number of frame</param>
        /// <param name="bulkData">bulk contain pixel data</param>
        /// QA
        public virtual void SetFramePixelData(IDataObject frameObject, int frameSize, uint frameNr, int nrFrames, IBulkData bulkData)
        {
            // A spectroscopy split passes frameSize 0, so reaching this method with that frame
            // type fails here.
            if (frameSize <= 0)
            {
                ThrowFailException("frameSize is not proper frameSize=" + frameSize);
            }

            if (nrFrames <= 0)
            {
                ThrowFailException("Number of frames invalid nrFrames=" + nrFrames);
            }

            if (bulkData == null)
            {
                ThrowFailException("invalid bulk (IBulkData=null)");
            }

            // A stream vector already holds one bulk object per frame, as built by
            // SetImagePixelData; frame N simply takes element N - 1 without slicing.
            if (bulkData is IBulkDataVectorStream)
            {
                System.Collections.ArrayList composites = ((IBulkDataVectorStream)bulkData).BulkObjects;
                int number = composites.Count;
                // The check compares against nrFrames, not frameNr, so a vector of 3 objects fails
                // for a 4-frame split even when frame 1 is being set.
                if (number < nrFrames)
                {
                    ThrowFailException("composite bulk does not have enough number of frames, Actual : " +
                        nrFrames + ", composite bulk has " + composites.Count + " frames.");
                }

                frameObject.SetAttributeValue(FramePixelDataTag, 21, 13, (IDataAttributeValue)composites[(int)frameNr - 1]);
            }
            else if (!importContext && preloadSupportFrameLevel && bulkData is IBulkDataRandom)
            {
                // Window offset is frameSize times the zero-based frame index; with frameSize 1000
                // and frameNr 3 the window starts at byte 2000 and spans 1000 bytes.
                IBulkData frameBulkData = ((IBulkDataRandom)bulkData).MakeBulkDataWindow((long)frameSize * (frameNr - 1), (long)frameSize, false);
                frameObject.SetAttributeValue(FramePixelDataTag, 21, 13, (IDataAttributeValue)frameBulkData);
            }
            else if (!importContext && preloadSupportFrameLevel && bulkData is IBulkDataRandomOnStream)
            {
                // Same offset and length as the random branch, for bulk data that offers random
                // windows over a stream.
                IBulkData frameBulkData = ((IBulkDataRandomOnStream)bulkData).MakeBulkDataWindow((long)frameSize * (frameNr - 1), (long)frameSize);
                frameObject.SetAttributeValue(FramePixelDataTag, 21, 13, (IDataAttributeValue)frameBulkData);
            }
            else if (bulkData is IBulkDataRandomAccess)
            {
                // Generic fallback for random access bulk data: a window object from the DORLELIO
                // broker is pointed at the frame's byte range.
                IBulkDataWindow window = (IBulkDataWindow)Broker.GetBroker("DORLELIO_DICOM").CreateInstance("IBulkDataWindow");

                window.Init((long)frameSize * (frameNr - 1), (long)frameSize, bulkData);
                frameObject.SetAttributeValue(FramePixelDataTag, 21, 13, window);
            }
            else if (bulkData is IBulkDataStreamAccess)
            {
                // Stream windows are chained in frame order through predecessor and successor, so
                // frames must arrive as 1, 2, ..., nrFrames, as the inner loop of
                // CompositeToFrames delivers them.
                IBulkDataWindowStream window = null;

                // Frame 1 starts a chain; with 3 frames, frame 1 creates W1 and S, frame 2 takes S
                // and creates T, and frame 3 takes T and clears successor.
                if (frameNr == 1)
                {
                    predecessor = null;
                    window = (IBulkDataWindowStream)Broker.GetBroker("DORLELIO_DICOM").CreateInstance("IBulkDataWindowStream");
                    // A single frame has no successor, and the earlier frameNr == 1 test keeps it
                    // from reaching the last-frame branch.
                    if (nrFrames > 1)
                    {
                        successor = (IBulkDataWindowStream)Broker.GetBroker("DORLELIO_DICOM").CreateInstance("IBulkDataWindowStream");
                    }
                    else
                    {
                        successor = null;
                    }
                }
                else if (frameNr == (uint)nrFrames)
                {
                    // The last frame uses the window pre-created by its predecessor and ends the
                    // chain with a null successor.
                    window = successor;
                    successor = null;
                }
                else
                {
                    // A middle frame uses the window created by the previous call and creates the
                    // next one ahead of time.
                    window = successor;
                    successor = (IBulkDataWindowStream)Broker.GetBroker("DORLELIO_DICOM").CreateInstance("IBulkDataWindowStream");
                }

                // Each window is linked to the one before it and the one after it, so its
                // neighbours exist before its own initialisation.
                window.Init((long)frameSize * (frameNr - 1), (long)frameSize, (IBulkDataStreamAccess)bulkData, false, predecessor, successor, false);
                frameObject.SetAttributeValue(FramePixelDataTag, 21, 13, window);
                // Remembered so the next frame's window links back to this one.
                predecessor = window;
            }
        }

        /// <summary>QA
        /// This method sets Image Pixel data.
        /// </summary>
        /// <param name="composite">composite object which contains Image pixel data which is set</param>
        /// <param name="bulkDataVector">Bulk Data In the form of vector</param>
        /// <param name="nrFrames">number of frames</param>
        /// QA
        public virtual void SetImagePixelData(IDataObject composite, ArrayList bulkDataVector, int nrFrames)
        {
            // Random assembly is tried only when stream is not preferred and there is at least one
            // frame.
            bool randomPossible = (!this.preferStreamOverRandom && (nrFrames > 0));
            // Stops at the first entry that is not random access; with entries random, stream,
            // random the result is false after the second entry.
            for (int image = 0; (image < nrFrames) && (randomPossible != false); image++)
            {
                randomPossible = (bulkDataVector[image] is IBulkDataRandomAccess);
            }

            if (randomPossible)
            {
                // Every frame is random access, so the bulk items are joined into a random-access
                // vector for the composite pixel data.
                IBulkDataVector bulkAttr = (IBulkDataVector)this.contextBroker.CreateInstance("IBulkDataVector");
                bulkAttr.Init(bulkDataVector);
                composite.SetAttributeValue(DICOMObjectToolkit.TagValues.PixelData, 21, 13, bulkAttr);
            }
            else
            {
                // Otherwise the items are joined into a stream vector; CompositeToFrames later
                // hands these items back one per frame through its IBulkDataVectorStream branch.
                var bulkStreamAttr = (IBulkDataVectorStream)this.contextBroker.CreateInstance("IBulkDataVectorStream");
                bulkStreamAttr.Init(bulkDataVector, true);
                composite.SetAttributeValue(DICOMObjectToolkit.TagValues.PixelData, 21, 13, bulkStreamAttr);
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Copies one entry of a per-frame composite UInt16 array into the frame; null or empty
        /// composite values leave the frame unchanged.
        /// </summary>
        private void MapImageVectorAttributeToFrame(
                            IDataObject frame,
                            IDataAttributeValue dataAttributeValue,
                            IDataDictionary dictionary,
                            uint imageTag,
                            uint frameTag,
                            uint frameNumber)
        {
            // the value may not be 0
            if ((dataAttributeValue != null) && (dataAttributeValue.NrOfElements > 0))
            {
                if (dataAttributeValue is IUInt16Array)
                {
                    IUInt16Array dataArray = (IUInt16Array)dataAttributeValue;
                    // Capacity must cover the 1-based frame number; a capacity of 2 with
                    // frameNumber 3 fails, while frameNumber 2 reads index 1.
                    if (dataArray.Capacity < frameNumber)
                    {
                        string imageTagX = TagFormatter.Format(imageTag, TagFormat.Colon_Group_Element_Hex, dictionary);
                        ThrowFailException("The number of elements in the Array Attribute: " + imageTagX + " is not equal to the number of frames ");
                    }
                    else
                    {
                        DataItemsFactoryUtil.SetIUInt16(frame, frameTag, dataArray[(int)frameNumber - 1]);
                    }
                }
                else
                {
                    // there has no be no possibility not to map it now
                    ThrowFailException("Mapping of this attribute not yet supported.");
                }
            }
        }

        /// <summary>
        /// Builds the composite array one frame at a time, from the first element of each frame's
        /// UInt16 value.
        /// </summary>
        private void MapFrameAttributeToImageVector(
                            IDataObject composite,
                            IDataDictionary dictionary,
                            ushort[] dataAttributeValue,
                            uint imageTag,
                            uint frameTag,
                            int nrFrames,
                            int frameNumber)
        {
            // the value may not be 0
            if (dataAttributeValue != null)
            {
                // The first frame creates a zeroed array of nrFrames entries; a later frame
                // finding no array means earlier frames lacked the attribute.
                if (!composite.HasAttribute(imageTag))
                {
                    if (frameNumber > 1)
                    {
                        string frameTagFormatted = TagFormatter.Format(frameTag, TagFormat.Colon_Group_Element_Hex, dictionary);
                        ThrowFailException(" Attribute " + frameTagFormatted + " was found in Frame " + frameNumber + ", was not found in the earlier frames. The Frames and not in Synch");
                    }
                    else
                    {
                        ushort[] imageArray = new ushort[nrFrames];
                        DataItemsFactoryUtil.SetIUInt16Array(composite, imageTag, imageArray);
                    }
                }

                IDataAttributeValue temp = DAIUtil.GetAttributeValue(composite, imageTag);
                if (temp == null)
                {
                    string imageTagX = TagFormatter.Format(imageTag, TagFormat.Colon_Group_Element_Hex, dictionary);
                    ThrowFailException("The composite Object does not contain the Attribute: " + imageTagX);
                }

                IUInt16Array dataArray = (IUInt16Array)temp;

                // An existing array shorter than the frame count is rejected instead of resized.
                if (dataArray.Capacity < nrFrames)
                {
                    string imageTagX = TagFormatter.Format(imageTag, TagFormat.Colon_Group_Element_Hex, dictionary);
                    ThrowFailException("The number of elements in the Array Attribute: " + imageTagX + " is not equal to the number of frames ");
                }
                else
                {
                    // Frame 2 with value 7 sets element 1; elements of frames that never supply
                    // the attribute stay 0.
                    dataArray[frameNumber - 1] = dataAttributeValue[0];
                }
            }
        }

        /// <summary>
        /// Builds a frame's index vector: for each tag listed in the composite index attribute,
        /// takes that tag's composite UInt16 array entry for this frame.
        /// </summary>
        private void CreateIndexNumberVector(IDataObject frame, IDataDictionary dictionary, IDataObject composite,
            IDataAttributeValue dataAttributeValue, uint frameNumber)
        {
            IUInt32Array indexArray = (IUInt32Array)dataAttributeValue;
            int count = indexArray.Capacity;
            // One ushort per listed tag; with tags A and B listed, frame 2 receives [A[1], B[1]].
            ushort[] frameVector = new ushort[count];

            for (int i = 0; i < count; i++)
            {
                uint tag = indexArray[i];
                // Each listed tag must exist in the composite as a UInt16 array long enough for
                // this frame, or the split fails.
                IDataAttributeValue compositeValue = DAIUtil.GetAttributeValue(composite, tag);
                if (compositeValue == null)
                {
                    string tagX = TagFormatter.Format(tag, TagFormat.Colon_Group_Element_Hex, dictionary);
                    ThrowFailException("Cannot Create piimIndexNumberVector as the value of " + tagX + "attribute is Null in the Composite Object");
                }

                IUInt16Array frameSpecificValues = (IUInt16Array)compositeValue;

                if (frameSpecificValues.Capacity < frameNumber)
                {
                    string tagX = TagFormatter.Format(tag, TagFormat.Colon_Group_Element_Hex, dictionary);
                    ThrowFailException("Cannot Create piimIndexNumberVector as the attribute " + tagX + "does not contain " + frameNumber + " values");
                }

                frameVector[i] = frameSpecificValues[(int)frameNumber - 1];
            }

            DataItemsFactoryUtil.SetIUInt16Array(frame, IndexNumberVectorTag, frameVector);
        }

        private IDataObject CreateFrameObject(IDataDictionary dictionary, string objectType,
                IDataObjectFactory dataObjectFactory, string brokerAlias)
        {
            IDataObject frameObject = null;
            // A supplied factory takes precedence; otherwise the object is created from the
            // current broker with the given alias and initialised with the frame type and
            // dictionary.
            if (dataObjectFactory != null)
            {
                frameObject = dataObjectFactory.CreateDataObject(objectType);
            }
            else
            {
                frameObject = (IDataObject)this.contextBroker.CreateInstance(brokerAlias);
                ((IPkgDataObject)frameObject).Init(objectType, dictionary);
            }

            return frameObject;
        }

        /// <summary>
        /// Logs under the frame codec event before throwing, so each failure raised here is
        /// recorded even if a caller catches it.
        /// </summary>
        private void ThrowFailException(string message)
        {
            Log.LogNonRecoverableError(LogEvent.dorlelioFrameCodec, message);
            throw new FailException(message);
        }

        #endregion
    }
}
