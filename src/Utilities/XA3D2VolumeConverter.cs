/*
 * Turns an XA 3D image data object into one VolumeSet object that holds one VolumeDefinition item
 * per entry of its X-Ray 3D reconstruction sequence. Convert copies every attribute onto the new
 * object and rewrites its SOP class and instance UIDs. It then builds each volume definition from
 * the set-level attributes, the matching reconstruction item and the frames whose reconstruction
 * index points at it. Helpers count frames per volume, lift sequences out of the shared and
 * per-frame functional groups, and derive spacing, corner and orientation values, after which the
 * functional group sequences are removed. CanConvert gates input by SOP class, and
 * SetVolumeDefnPixelData keeps window-chain state in fields between calls.
 */
using System;
using System.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;

namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
    /// <summary>
    /// This converter converts the XA 3dj image to VolumeDefinition IODs
    /// </summary>
    
    public class XA3D2VolumeConverter : IMultipleConversion, IContextData
    {
        /// <summary>
        /// DICOM tags packed as group in the upper 16 bits and element in the lower 16; the odd
        /// group 2001 marks private tags under the DICOM standard.
        /// </summary>
        private const uint SopClassUidTag = 0x00080016u;
        private const uint SopInstanceUidTag = 0x00080018u;
        private const uint OriginalSpecializedSopClassUidTag = 0x0008001Bu;
        private const uint SliceThicknessTag = 0x00180050u;
        private const uint XRay3DReconstructionSequenceTag = 0x00189530u;
        private const uint XRay3DFrameTypeSequenceTag = 0x00189504u;
        private const uint ImagePositionPatientTag = 0x00200032u;
        private const uint ImageOrientationPatientTag = 0x00200037u;
        private const uint PlanePositionSequenceTag = 0x00209113u;
        private const uint PlaneOrientationSequenceTag = 0x00209116u;
        private const uint ReconstructionIndexTag = 0x00209536u;
        private const uint PixelSpacingTag = 0x00280030u;
        private const uint PixelMeasuresSequenceTag = 0x00289110u;
        private const uint FrameVoiLutSequenceTag = 0x00289132u;
        private const uint AcquisitionContextSequenceTag = 0x00400555u;
        private const uint TemporalPositionIndexTag = 0x2001702Du;
        private const uint VolumeDefinitionTopLeftCornerOfVolumeTag = 0x200170A2u;
        private const uint OrientationMatrixTag = 0x200170A3u;
        private const uint VolumeDefinitionPixelSpacingTag = 0x200170A4u;
        private const uint VolumeDefinitionSpacingBetweenSlicesTag = 0x200170A5u;
        private const uint NumberOfVolumeSlicesTag = 0x200170A6u;
        private const uint VolumeDefinitionSequenceTag = 0x200170A7u;
        private const uint NumberOfVolumesTag = 0x200170ABu;
        private const uint SharedFunctionalGroupsSequenceTag = 0x52009229u;
        private const uint PerFrameFunctionalGroupsSequenceTag = 0x52009230u;
        private const uint PixelDataTag = 0x7FE00010u;

        /// <summary>
        /// SOP class written onto every output object; the second constant is the only input class
        /// CanConvert accepts.
        /// </summary>
        private const string VolumeSetSopClassUid = "1.3.46.670589.2.11.1.1";
        private const string XA3DImageSopClassUid = "1.2.840.10008.5.1.4.1.1.13.1.1";

        /// <summary>
        /// Creates the data objects and arrays used by Convert, by interface name.
        /// </summary>
        private readonly Broker contextBroker = Broker.GetBroker("DICOM");
        /// <summary>
        /// Looked up by GetAttributeDefintions for the VolumeDefinition attribute list.
        /// </summary>
        private readonly IDataDictionary piimDictionary = DAIDictionaryUtil.PIIMDICOMDictionary;
        private IDataObject contextData;
        /// <summary>
        /// Sequences copied from the first shared functional group item onto the volume set object
        /// itself.
        /// </summary>
        private readonly uint[] functionalGroupSequenceTags = { 0x00209071u, FrameVoiLutSequenceTag };
        /// <summary>
        /// Sequences copied from the first frame of each volume into that volume's definition.
        /// </summary>
        private readonly uint[] perFrameFunctionlGrpSequenceTags = { 0x00089124u, 0x00189341u, XRay3DFrameTypeSequenceTag };
        /// <summary>
        /// Previous and next stream windows, kept between SetVolumeDefnPixelData calls so
        /// consecutive volumes can be chained.
        /// </summary>
        private IBulkDataWindowStream predecessor;
        private IBulkDataWindowStream successor;
        /// <summary>
        /// Filled on the first Convert call and reused by every later call on this instance.
        /// </summary>
        private IList volumeDefnAttributes;
        #region IMultipleConversion
        /// <summary>
        /// Conversion Interface for an DataObject to a multiple set of DataObjects
        /// </summary>
        /// <param name="dataObjectIn">input object</param>
        /// <returns> DataObject array or NULL if conversion failed</returns>
        public virtual IDataObject[] Convert(IDataObject dataObjectIn)
        {
            if (LogEvent.multipleConversion.isOn)
            {
                Log.LogInfo(LogEvent.multipleConversion, "Converting " + dataObjectIn.Type + " to Volume");
            }
            // Perform the conversion
            var volumeSetObject = (IDataObject)contextBroker.CreateInstance("IDataObject");
            // Attributes are moved over before any rewrite, so every later read and edit works on
            // the new object.
            volumeSetObject.Init("VolumeSet");
            DAIUpdateUtil.MoveAllAttributes(dataObjectIn, volumeSetObject, false);

            // Volume SetObject SOP class is different from the Input 3Dj Object
            var sopInstanceUid = DAIUtil.GetStringValue(volumeSetObject, SopInstanceUidTag);
            var originalSopClassUid = DAIUtil.GetStringValue(volumeSetObject, OriginalSpecializedSopClassUidTag);

            if (originalSopClassUid != null && originalSopClassUid.Equals(VolumeSetSopClassUid, StringComparison.InvariantCulture))
            {
                DAIUtil.SetStringValue(volumeSetObject, SopInstanceUidTag, sopInstanceUid.Substring(0, sopInstanceUid.Length - 2));
                ((IDataObjectWriteAccess)volumeSetObject).RemoveTag(OriginalSpecializedSopClassUidTag);
            }
            else
            {
                DAIUtil.SetStringValue(volumeSetObject, SopInstanceUidTag, sopInstanceUid + ".1");
                DAIUtil.SetStringValue(volumeSetObject, OriginalSpecializedSopClassUidTag, XA3DImageSopClassUid);
            }

            // Both branches end with the VolumeSet class as the SOP class.
            DAIUtil.SetStringValue(volumeSetObject, SopClassUidTag, VolumeSetSopClassUid);

            // Both arrays come from the moved attributes; the sequences that hold them are removed
            // from the output near the end.
            var perFrameObjectArr = DAIUtil.GetDataObjectArrayValue(volumeSetObject, PerFrameFunctionalGroupsSequenceTag);
            var volumeSetDescnArr = DAIUtil.GetDataObjectArrayValue(volumeSetObject, XRay3DReconstructionSequenceTag);
            ////Minimum fields that need to be populated manually for each instance
            DAIUtil.SetInt32Value(volumeSetObject, NumberOfVolumesTag, volumeSetDescnArr.Length);

            // Filled only once, so later conversions reuse the same definition list.
            if (volumeDefnAttributes == null)
            {
                volumeDefnAttributes = GetAttributeDefintions("VolumeDefinition");
            }
            // Array of Objects in the VolumeDefinition
            IDataObjectArray voldefArray = (IDataObjectArray)contextBroker.CreateInstance("IDataObjectArray");
            // One slot per reconstruction item, filled in order by the loop below.
            voldefArray.Init(volumeSetDescnArr.Length);

            for (var count = 0; count < volumeSetDescnArr.Length; count++)
            {
                var volumeDefObject = (IDataObject)contextBroker.CreateInstance("IDataObject");
                volumeDefObject.Init("VolumeDefinition");
                // Every VolumeDefinition attribute present on the volume set is repeated here with
                // its original representations, except pixel data and the reconstruction sequence.
                for (var index = 0; index < volumeDefnAttributes.Count; index++)
                {
                    var tlvDefn = (IDataAttributeDefinition)volumeDefnAttributes[index];
                    if (volumeSetObject.HasAttribute(tlvDefn.Tag) && tlvDefn.Tag != PixelDataTag && tlvDefn.Tag != XRay3DReconstructionSequenceTag)
                    {
                        var piimVr = volumeSetObject.GetAttribute(tlvDefn.Tag);
                        ((IDataObjectAttributeModify)volumeDefObject).SetAttributeValue(tlvDefn.Tag, piimVr.DORLELIORepresentation, piimVr.DICOMRepresentation, piimVr.Value);
                    }
                }

                // Reconstruction indices are 1-based: loop index 0 counts the frames whose index
                // is 1.
                var noPixelSliceInVolume = GetVolumeSlices(perFrameObjectArr, count + 1);
                // The temporal position uses the same 1-based number, so volume definitions are
                // numbered 1, 2, 3 in sequence order.
                DAIUtil.SetUInt32Value(volumeDefObject, TemporalPositionIndexTag, (uint)(count + 1));
                // The frame count is narrowed to ushort for the slice count attribute.
                DAIUtil.SetUInt16Value(volumeDefObject, NumberOfVolumeSlicesTag, (ushort)noPixelSliceInVolume);
                // The matching reconstruction item's attributes are moved in after the set-level
                // copy above.
                DAIUpdateUtil.MoveAllAttributes(volumeSetDescnArr[count], volumeDefObject, true);
                voldefArray[count] = volumeDefObject;
            }

            // Only the first item of this array is read by the helpers below.
            var sharedFunctionalGrps = DAIUtil.GetDataObjectArrayValue(volumeSetObject, SharedFunctionalGroupsSequenceTag);
            // Per-frame sequences: each volume definition receives the sequence from its own first
            // frame.
            for (var index = 0; index < perFrameFunctionlGrpSequenceTags.Length; index++)
            {
                CopySequence(sharedFunctionalGrps, perFrameObjectArr, voldefArray, perFrameFunctionlGrpSequenceTags[index], false, volumeSetObject);
            }

            // These sequences go onto the volume set object itself, taken from the first shared
            // item.
            for (var index = 0; index < functionalGroupSequenceTags.Length; index++)
            {
                CopySequence(sharedFunctionalGrps, perFrameObjectArr, voldefArray, functionalGroupSequenceTags[index], true, volumeSetObject);
            }

            // Pixel spacing and slice thickness from the shared pixel measures, and the first
            // frame's image position, become the same spacing, slice spacing and top-left corner
            // on every volume definition.
            FindAndReplace(sharedFunctionalGrps, PixelMeasuresSequenceTag, PixelSpacingTag, voldefArray, VolumeDefinitionPixelSpacingTag);
            FindAndReplace(sharedFunctionalGrps, PixelMeasuresSequenceTag, SliceThicknessTag, voldefArray, VolumeDefinitionSpacingBetweenSlicesTag);
            FindAndReplace(perFrameObjectArr, PlanePositionSequenceTag, ImagePositionPatientTag, voldefArray, VolumeDefinitionTopLeftCornerOfVolumeTag);
            // Orientation is set last and reads the first two frames and the first shared item.
            CalculateVolumeAxis(perFrameObjectArr, sharedFunctionalGrps, voldefArray);

            ((IDataObjectAttributeModify)volumeSetObject).SetAttributeValue(VolumeDefinitionSequenceTag, DataAttributeRepresentation.DorlelioRepresentation.DefiniteDataObjectArray, DataAttributeRepresentation.DICOMRepresentation.SQ, (IDataAttributeValue)voldefArray);
            ((IDataObjectWriteAccess)volumeSetObject).RemoveTag(AcquisitionContextSequenceTag);
            // The VOI LUT sequence is read before the shared functional groups are removed below,
            // which would otherwise lose it.
            var frameVoiLutArr = DAIUtil.GetDataObjectArrayValue(sharedFunctionalGrps[0], FrameVoiLutSequenceTag);
            DAIUtil.SetDataObjectArrayValue(volumeSetObject, FrameVoiLutSequenceTag, frameVoiLutArr);

            //Remove the Per frame and Shared FG sequences from the VolumeSetObject

            ((IDataObjectWriteAccess)volumeSetObject).RemoveTag(SharedFunctionalGroupsSequenceTag);
            ((IDataObjectWriteAccess)volumeSetObject).RemoveTag(PerFrameFunctionalGroupsSequenceTag);
            ((IDataObjectWriteAccess)volumeSetObject).RemoveTag(XRay3DReconstructionSequenceTag);

            // The result is always a one-element array holding the volume set.
            var volumeSetObjectArray = new IDataObject[1];
            volumeSetObjectArray[0] = volumeSetObject;

            return volumeSetObjectArray;
        }

        /// <summary>
        /// Determines whether this instance is convertable.
        /// </summary>
        /// <returns>
        /// 	<c>true</c> if this instance is convertable; otherwise, <c>false</c>.
        /// </returns>
        public bool CanConvert(IDataObject dataobjectIn)
        {
            var canConvert = false;
            var sopClassUID = DAIUtil.GetStringValue(dataobjectIn, SopClassUidTag);
            // A missing SOP class UID gives false; only an exact match with the XA 3D class gives
            // true.
            if (sopClassUID != null && sopClassUID.Equals(XA3DImageSopClassUid, StringComparison.InvariantCulture))
            {
                canConvert = true;
            }
            return canConvert;
        }

        /// <summary>
        /// Sets the Axis in the volume Defn sequence for Inverse, Anterio-posterior, Head Foot volume alignment
        /// Normal Vector =
        /// [0 0 1];
        /// Coronal Vector =
        /// [1 0 0];
        /// Sigittal Vector =
        /// [0 -1 0];
        /// [3d Origin
        /// 0.2 -0.2 -0.4;
        /// [0.4 0 0;
        /// [0 0.4 0;
        /// [0 0 0.157]]]]
        /// </summary>
        /// <param name="perFrameFunGrp"></param>
        /// <param name="sharedFunctionalGrps"></param>
        /// <param name="volumeDefs"></param>
        private void CalculateVolumeAxis(IDataObject[] perFrameFunGrp, IDataObject[] sharedFunctionalGrps, IDataObjectArray volumeDefs)
        {
            // Skipped when there are no per-frame groups or the first frame has no plane
            // orientation, leaving OrientationMatrix unset on every volume definition.
            if (perFrameFunGrp != null && perFrameFunGrp[0].HasAttribute(PlaneOrientationSequenceTag))
            {
                var planeOrientationObject = DAIUtil.GetDataObjectArrayValue(perFrameFunGrp[0], PlaneOrientationSequenceTag);
                // The first frame's six orientation values (row and column direction cosines) are
                // used for all volumes.
                var imageOrientation = DAIUtil.GetDoubleArrayValue(planeOrientationObject[0], ImageOrientationPatientTag);
                var pixelMeasureObject = DAIUtil.GetDataObjectArrayValue(sharedFunctionalGrps[0], PixelMeasuresSequenceTag);
                double sliceThickness;
                if (pixelMeasureObject != null)
                {
                    // Slice thickness scales the frame-to-frame step into a per-unit direction
                    // vector.
                    sliceThickness = DAIUtil.GetDoubleValue(pixelMeasureObject[0], SliceThicknessTag);
                }
                else
                {
                    // Without pixel measures the divisor is 1, so the raw position difference is
                    // used.
                    sliceThickness = 1;
                }
                var planePositionObject = DAIUtil.GetDataObjectArrayValue(perFrameFunGrp[0], PlanePositionSequenceTag);
                var volumeDefAxis = new double[9];
                // Nine values: row direction, column direction, then slice direction in the last
                // three.
                Array.Copy(imageOrientation, volumeDefAxis, 6);
                //Multi Frame
                if (perFrameFunGrp.Length >= 2)
                {
                    var nextPlanePositionObject = DAIUtil.GetDataObjectArrayValue(perFrameFunGrp[1], PlanePositionSequenceTag);
                    var firstPositionPatient =
                        DAIUtil.GetDoubleArrayValue(planePositionObject[0], ImagePositionPatientTag);
                    var nextPositionPatient = DAIUtil.GetDoubleArrayValue(nextPlanePositionObject[0], ImagePositionPatientTag);

                    // Slice direction is the step between the first two frames over the thickness,
                    // e.g. positions (0,0,0) and (0,0,0.5) with thickness 0.5 give (0,0,1).
                    volumeDefAxis[6] = (nextPositionPatient[0] - firstPositionPatient[0]) / sliceThickness;
                    volumeDefAxis[7] = (nextPositionPatient[1] - firstPositionPatient[1]) / sliceThickness;
                    volumeDefAxis[8] = (nextPositionPatient[2] - firstPositionPatient[2]) / sliceThickness;
                }
                else
                {
                    // With a single frame the slice direction defaults to (0,0,1).
                    volumeDefAxis[6] = 0;
                    volumeDefAxis[7] = 0;
                    volumeDefAxis[8] = 1;
                }

                // Every volume definition receives the same matrix.
                for (var volDefInx = 0; volDefInx < ((IDataAttributeValue)volumeDefs).NrOfElements; volDefInx++)
                {
                    DAIUtil.SetDoubleArrayValue(volumeDefs[volDefInx], OrientationMatrixTag, volumeDefAxis);
                }

            }
        }

        /// <summary>
        /// Gets the volume slices from PerFrame multi FG Array.
        /// These PFFG from this array are associated with a volume defined by the reconIndex
        /// </summary>
        /// <param name="perFrameFunGrp"></param>
        /// <param name="reconIndex"></param>
        /// <returns></returns>
        private int GetVolumeSlices(IDataObject[] perFrameFunGrp, int reconIndex)
        {
            var noOfPixelSlice = 0;
            // Each frame is matched on the first item of its X-Ray 3D frame type sequence; e.g.
            // frame indices 1,1,1,2,2 give 3 for reconIndex 1 and 2 for reconIndex 2.
            for (var index = 0; index < perFrameFunGrp.Length; index++)
            {
                var perFrameSeries = DAIUtil.GetDataObjectArrayValue(perFrameFunGrp[index], XRay3DFrameTypeSequenceTag);
                var recIndex = DAIUtil.GetUInt16Value(perFrameSeries[0], ReconstructionIndexTag);
                if (recIndex == reconIndex)
                {
                    noOfPixelSlice++;
                }
            }
            return noOfPixelSlice;
        }

        /// <summary>
        /// Gets the double array value from find Object..sets them back to the volume defs
        /// </summary>
        /// <param name="findObject"></param>
        /// <param name="findSequence"></param>
        /// <param name="findTag"></param>
        /// <param name="volumeDefs"></param>
        /// <param name="replaceTag"></param>
        private void FindAndReplace(IDataObject[] findObject, uint findSequence, uint findTag, IDataObjectArray volumeDefs, uint replaceTag)
        {
            // Only the first item of findObject and the first item of its nested sequence are
            // read; if either the sequence or the value is absent, nothing is written.
            if (findObject != null && findObject[0].HasAttribute(findSequence))
            {
                var objArray = DAIUtil.GetDataObjectArrayValue(findObject[0], findSequence);
                var findValue = DAIUtil.GetDoubleArrayValue(objArray[0], findTag);
                if (findValue != null)
                {
                    ((IDataObjectWriteAccess)findObject[0]).RemoveTag(findTag);
                    for (var volDefInx = 0; volDefInx < ((IDataAttributeValue)volumeDefs).NrOfElements; volDefInx++)
                    {
                        DAIUtil.SetDoubleStringArrayValue(volumeDefs[volDefInx], replaceTag, findValue);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the attribute definitions for a given object type
        /// </summary>
        /// <param name="volumeDefn"></param>
        /// <returns></returns>
        private IList GetAttributeDefintions(string volumeDefn)
        {
            IDataObjectTypeDefinition objTypedef = null;
            IList complete = null;
            IList required = null;

            // Returns null when the dictionary has no definition for the type name.
            objTypedef = piimDictionary.GetObjectTypeDefinition(volumeDefn);
            if (objTypedef != null)
            {
                // A new ArrayList holding the same definition objects, so the cached list is a
                // separate list object from the dictionary's own.
                required = new ArrayList();
                complete = objTypedef.AttributeDefinitions;
                var enumRequired = complete.GetEnumerator();
                while (enumRequired.MoveNext())
                {
                    required.Add(enumRequired.Current);
                }
            }

            return required;
        }

        /// <summary>
        /// Copies the Sequence from a source (Shared FG  or PerFrame FG) into a Volume definition object array.
        /// For Per frame sequences the source needs to determine the volume def index and then copy it to target volume Def object
        /// </summary>
        /// <param name="sharedFunctionalGrp"></param>
        /// <param name="perFrameFunctionalGrp"></param>
        /// <param name="volumeDefns"></param>
        /// <param name="sequenceTag"></param>
        /// <param name="copyFromSharedFunctionalGrp"></param>
        /// <param name="composite"></param>
        private void CopySequence(IDataObject[] sharedFunctionalGrp, IDataObject[] perFrameFunctionalGrp, IDataObjectArray volumeDefns, uint sequenceTag, bool copyFromSharedFunctionalGrp, IDataObject composite)
        {
            if (copyFromSharedFunctionalGrp)
            {
                // Only the first shared item is checked, and the sequence lands on the composite
                // object; volumeDefns is not touched on this path.
                if (sharedFunctionalGrp[0].HasAttribute(sequenceTag))
                {
                    DAIUtil.SetDataObjectArrayValue(composite, sequenceTag, DAIUtil.GetDataObjectArrayValue(sharedFunctionalGrp[0], sequenceTag));
                }
            }
            else
            {
                // Takes the first frame of each reconstruction, assuming frames are grouped per
                // reconstruction in index order.
                var frameInx = 0;
                for (var volDefInx = 0; volDefInx < ((IDataAttributeValue)volumeDefns).NrOfElements; volDefInx++)
                {
                    // frameInx jumps by each volume's frame count, e.g. counts 3 and 2 pick frames
                    // 0 and 3 as the first frames of volumes 1 and 2.
                    if (perFrameFunctionalGrp[frameInx].HasAttribute(sequenceTag))
                    {
                        DAIUtil.SetDataObjectArrayValue(volumeDefns[volDefInx], sequenceTag, DAIUtil.GetDataObjectArrayValue(perFrameFunctionalGrp[frameInx], sequenceTag));
                    }
                    frameInx += GetVolumeSlices(perFrameFunctionalGrp, volDefInx + 1);
                }
            }
        }

        /// <summary>
        /// Sets the Volume defn object's pixel data.
        /// </summary>
        /// <param name="volumeDefnObject"></param>
        /// <param name="volumeDefnSize"></param>
        /// <param name="volumeNumber"></param>
        /// <param name="numberOfVolumeDefns"></param>
        /// <param name="bulkData"></param>
        /// <param name="pixelDataTag"></param>
        private void SetVolumeDefnPixelData(IDataObject volumeDefnObject, int volumeDefnSize, int volumeNumber, int numberOfVolumeDefns, IBulkData bulkData, uint pixelDataTag)
        {
            // Size and volume count must be positive and bulk data present; each failure is logged
            // and thrown as FailException.
            if (volumeDefnSize <= 0)
            {
                Log.LogNonRecoverableError(LogEvent.unknown, "volumeDefnSize is not proper");
                throw new FailException("volumeDefnSize is not proper");
            }
            if (numberOfVolumeDefns <= 0)
            {
                Log.LogNonRecoverableError(LogEvent.unknown, "Number of volume Defns invalid");
                throw new FailException("Number of volume Defns invalid");
            }

            if (bulkData == null)
            {
                Log.LogNonRecoverableError(LogEvent.unknown, "invalid bulk");
                throw new FailException("invalid bulk");
            }

            // Random-access data gets an independent window per volume at offset size times
            // (volumeNumber - 1), e.g. size 1000 for volume 3 starts at 2000.
            if (bulkData is IBulkDataRandomAccess)
            {
                var thisBulkData = (IBulkDataWindow)Broker.GetBroker("DORLELIO_DICOM").
                                                CreateInstance("IBulkDataWindow");

                thisBulkData.Init(volumeDefnSize * (volumeNumber - 1), volumeDefnSize, bulkData);

                ((IDataObjectAttributeModify)volumeDefnObject).SetAttributeValue(pixelDataTag, DAIUtil.DorlelioVr, DAIUtil.DCMVr, (IDataAttributeValue)thisBulkData);
            }
            else if (bulkData is IBulkDataStreamAccess)
            {
                // Stream data is split into linked windows that share the predecessor and
                // successor fields, so calls must go in volume order 1 to N on the same instance.
                IBulkDataWindowStream streamWindow = null;
                // Volume 1 resets the chain and also creates the window that volume 2 will use.
                if (volumeNumber == 1)
                {
                    predecessor = null;
                    streamWindow =
                        (IBulkDataWindowStream)
                        Broker.GetBroker("DORLELIO_DICOM").CreateInstance(
                                                                                "IBulkDataWindowStream");
                    successor =
                        (IBulkDataWindowStream)
                        Broker.GetBroker("DORLELIO_DICOM").CreateInstance(
                                                                                "IBulkDataWindowStream");
                }
                else if (volumeNumber == numberOfVolumeDefns)
                {
                    // The last volume takes the prepared window and leaves no successor.
                    streamWindow = successor;
                    successor = null;
                }
                else
                {
                    // A middle volume takes the window prepared by the previous call and prepares
                    // the next one.
                    streamWindow = successor;
                    successor =
                        (IBulkDataWindowStream)
                        Broker.GetBroker("DORLELIO_DICOM").CreateInstance(
                                                                                "IBulkDataWindowStream");
                }

                // Each window covers the same offset range as the random-access case and is linked
                // to its neighbours.
                streamWindow.Init(volumeDefnSize * (volumeNumber - 1), volumeDefnSize,
                                                 (IBulkDataStreamAccess)bulkData, false, predecessor,
                                                 successor, false);

                ((IDataObjectAttributeModify)volumeDefnObject).SetAttributeValue(pixelDataTag, DAIUtil.DorlelioVr, DAIUtil.DCMVr, (IDataAttributeValue)streamWindow);
                // The current window becomes the predecessor of the next call's window.
                predecessor = streamWindow;
            }
        }

        #endregion IMultipleConversion

        #region IContextData Members and Methods

        /// <summary>
        /// Holds the context object passed in through IContextData; get and set go straight to the
        /// field.
        /// </summary>
        public IDataObject ContextData
        {
            get { return contextData; }
            set { contextData = value; }
        }

        #endregion IContextData Members and Methods
    }
}
