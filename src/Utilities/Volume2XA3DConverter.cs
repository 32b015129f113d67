/*
 * Turns one volume dataset, which holds an array of volume images, into a single multiframe object
 * with per-frame functional groups, a shared group and a volume definition sequence. Convert walks
 * each volume image. It copies selected tags into a per-frame template and into the output, and
 * strips them from the image. ConvertPlaneOrientionAndPosition gives every frame a patient
 * position, and whatever is left of each image becomes that volume's definition item. The leftover
 * input is then moved into the output, and identifiers, frame count and date/time are set.
 * FindAndReplace is the shared helper that writes a numeric array from one object as a one-item
 * sequence on another.
 */
using System;
using System.Collections;
using System.Globalization;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
    /// <summary>
    /// This class is used to convert volume images to XA3D Image
    /// </summary>
    public class Volume2XA3DConverter : IMultipleConversion, IContextData
    {
        /// <summary>
        /// Copied from each volume image into that volume's frame template, then removed from the
        /// image so MoveAllAttributes does not also carry them into the volume definition item.
        /// </summary>
        private static uint[] perFramefunctionalGroupSequenceTags = { 0x00089124u, 0x00189341u };
        /// <summary>
        /// Copied from the input object itself into the single shared-group item, then removed from
        /// the input, before the rest of the input is moved into the output.
        /// </summary>
        private static uint[] sharedfunctionalGroupSequenceTags = { 0x00209071u, 0x00289132u };
        /// <summary>
        /// Tags for which convert function takes values from one dataobject and add to another dataobject.
        /// </summary>
        private static uint[] enhancedXA3DImageTags = {0x00280010u, 0x00280011u, 0x00280103u,
                                        0x00282110u, 0x00080008u, 0x00280002u,
                                        0x00280004u, 0x00280100u, 0x00280101u, 0x00280102u,
                                        0x00280301u, 0x20500020u, 0x00189004u};
        /// <summary>
        /// Read from the image's 0x00189504 item into the new frame content item; the image's tag
        /// is removed afterwards, so any other attributes of that item are not kept.
        /// </summary>
        private uint[] XA3DFrameTypeSequenceTags = { 0x00089007u, 0x00089205u, 0x00089207u, 0x00089206u };
        private IDataDictionary piimDictionary = DAIDictionaryUtil.PIIMDictionary;
        /// <summary>
        /// Factory for the data objects and arrays built here; an "IDataObject" instance must be
        /// given Init or InitFrom before it is used.
        /// </summary>
        private Broker contextBroker = Broker.GetBroker("DICOM");
        private IDataObject contextData;
        /// <summary>
        /// Filled only by the ContextData setter, so CanConvert needs the context to be set first.
        /// </summary>
        private IList supportedSOPs;

        /// <summary>
        /// Converts an image of type Volume to XA3D
        /// </summary>
        /// <param name="dataObjectIn"></param>
        /// <returns></returns>
        public virtual IDataObject[] Convert(IDataObject dataObjectIn)
        {
            string conversionInfo;
            string inputSopClassUid = DAIUtil.GetStringValue(dataObjectIn, 0x00080016u);

            //Check for created at import and new at import
            if (dataObjectIn.HasAttribute(0x00700080u))
            {
                // A match on either text, compared case-insensitively, stops the conversion before
                // any object is built, and null is returned instead of an array.
                conversionInfo = DAIUtil.GetStringValue(dataObjectIn, 0x00700080u);
                if (string.Compare(conversionInfo, "Created at Import", true, CultureInfo.InvariantCulture) == 0
                    || string.Compare(conversionInfo, "New at Import", true, CultureInfo.InvariantCulture) == 0)
                {
                    return null;
                }
            }
            if (LogEvent.multipleConversion.isOn)
            {
                Log.LogInfo(LogEvent.multipleConversion, "Converting " + dataObjectIn.Type + " to XA3D Image");
            }

            // outObject collects the converted dataset; xA3dRequestAttributeSequence becomes the
            // single item of the shared group written under 0x52009229.
            IDataObject outObject = (IDataObject)contextBroker.CreateInstance("IDataObject");
            outObject.Init(null);
            IDataObject xA3dRequestAttributeSequence = (IDataObject)contextBroker.CreateInstance("IDataObject");
            xA3dRequestAttributeSequence.Init(null);

            // The input must carry this array; the cast assumes the attribute is an
            // IDataObjectArray.
            IDataObjectArray volumeImageArray = (IDataObjectArray)dataObjectIn.GetAttributeValue(0x200170A7u);
            int totalImages = volumeImageArray.NrOfElements;
            IDataObject[] perFrameFunctionalGroupSequence = null;
            IDataObject[] volumeDefinitionSequenceArray = new IDataObject[totalImages];
            IDataObject volumeImage = null;
            int framesPerDepth = 0;

            for (int volumeIndex = 0; volumeIndex < totalImages; volumeIndex++)
            {
                volumeImage = volumeImageArray.get_Element(volumeIndex);
                // framesPerDepth is read and removed only on the first volume, and the flat frame
                // array is sized on the assumption that every volume has that many depths. For
                // example, 2 volumes with 3 depths give 6 slots; later volumes keep 0x200170A6, so
                // it moves into their definition items.
                if (perFrameFunctionalGroupSequence == null)
                {
                    framesPerDepth = DAIUtil.GetUInt16Value(volumeImage, 0x200170A6u);
                    volumeImage.RemoveTag(0x200170A6u);
                    perFrameFunctionalGroupSequence = new IDataObject[(totalImages * framesPerDepth)];
                }

                // Serves as a per-volume template: each depth clones it with InitFrom, so all
                // depths of one volume share its copied tags and sequences.
                IDataObject xA3dPerFrameFunctionGroup = (IDataObject)Broker.GetBroker("DICOM").CreateInstance("IDataObject");
                xA3dPerFrameFunctionGroup.Init(null);
                for (int functionalGroupIndex = 0; functionalGroupIndex < perFramefunctionalGroupSequenceTags.Length; functionalGroupIndex++)
                {
                    DataItemsFactoryUtil.CopyAttribute(volumeImage, xA3dPerFrameFunctionGroup, perFramefunctionalGroupSequenceTags[functionalGroupIndex]);
                    volumeImage.RemoveTag(perFramefunctionalGroupSequenceTags[functionalGroupIndex]);
                }
                IDataObject xA3dRFDataObjectIndexSequence = (IDataObject)Broker.GetBroker("DICOM").CreateInstance("IDataObject");
                xA3dRFDataObjectIndexSequence.Init(null);
                // Every frame group gets a one-item sequence under 0x00209111 whose item is left
                // empty.
                DAIUtil.SetDataObjectArrayValue(xA3dPerFrameFunctionGroup, 0x00209111u, new IDataObject[] { xA3dRFDataObjectIndexSequence});

                IDataObject xA3dFrameContentSequence = (IDataObject)Broker.GetBroker("DICOM").CreateInstance("IDataObject");
                xA3dFrameContentSequence.Init(null);
                IDataObject frameType = DAIUtil.GetDataObjectValue(volumeImage, 0x00189504u);
                if (frameType != null)
                {
                    DataItemsFactoryUtil.CopyAttributesViaReadAccess(frameType, xA3dFrameContentSequence, null, XA3DFrameTypeSequenceTags, piimDictionary);
                }
                volumeImage.RemoveTag(0x00189504u);

                // The 1-based volume number, so every depth of the second volume carries 2 in its
                // frame content item.
                DAIUtil.SetUInt16Value(xA3dFrameContentSequence, 0x00209536u, (ushort)(volumeIndex + 1));
                DAIUtil.SetDataObjectArrayValue(xA3dPerFrameFunctionGroup, 0x00189504u, new IDataObject[] { xA3dFrameContentSequence });

                // Slots are laid out volume by volume. With framesPerDepth 3 and volumeIndex 1,
                // depth 0 passes index 0 and goes in slot 3. Depth 1 passes 4, reads slot 3 and
                // goes in slot 4; depth 2 reads slot 4.
                for (int depthIndex = 0; depthIndex < framesPerDepth; depthIndex++)//Foreach Depth
                {
                    IDataObject perFrameFunGroup = (IDataObject)contextBroker.CreateInstance("IDataObject");
                    perFrameFunGroup.InitFrom(xA3dPerFrameFunctionGroup);
                    // The first depth of each volume takes the volume's own position (index 0);
                    // the others step from the frame before them in the flat sequence.
                    ConvertPlaneOrientionAndPosition(volumeImage, perFrameFunGroup, perFrameFunctionalGroupSequence, depthIndex == 0 ? 0 : volumeIndex * framesPerDepth + depthIndex);
                    // Stored only after its position is computed, because the next depth reads
                    // this slot as its previous frame.
                    perFrameFunctionalGroupSequence[volumeIndex * framesPerDepth + depthIndex] = perFrameFunGroup;
                }

                 /* Enhanced XA3D 1.3.46.670589.5.2.2.16.7 */
                DataItemsFactoryUtil.CopyAttributesViaReadAccess(volumeImage, outObject, null, enhancedXA3DImageTags, piimDictionary);
                // Removed after copying so MoveAllAttributes below does not also place them in the
                // volume definition item.
                for (int tagIndex = 0; tagIndex < enhancedXA3DImageTags.Length; tagIndex++)
                {
                    volumeImage.RemoveTag(enhancedXA3DImageTags[tagIndex]);
                }

                /* Volume Definition Sequence 1.3.46.670589.5.2.2.8*/
                IDataObject[] volumeDefinitionArray = DAIUtil.GetDataObjectArrayValue(volumeImage, 0x00189530u);
                IDataObject volumeDefinitionObject = (IDataObject)Broker.GetBroker("DICOM").CreateInstance("IDataObject");
                // Only the first item of an existing definition sequence is kept; without one, the
                // item starts empty.
                if (volumeDefinitionArray == null)
                {
                    volumeDefinitionObject.Init(null);
                }
                else
                {
                    volumeDefinitionObject.InitFrom(volumeDefinitionArray[0]);
                    volumeImage.RemoveTag(0x00189530u);
                }
                //Move all remaining attributes to 1.3.46.670589.5.2.2.8
                DAIUpdateUtil.MoveAllAttributes(volumeImage, volumeDefinitionObject, false);
                // Every definition item gets 1 in 0x00209518, whichever volume it came from.
                DAIUtil.SetUInt16Value(volumeDefinitionObject, 0x00209518u, (ushort)1);
                volumeDefinitionSequenceArray[volumeIndex] = volumeDefinitionObject;
            }//Foreach Index

            // Removed before the input's remaining attributes are moved, so the raw volume array
            // does not reach the output.
            dataObjectIn.RemoveTag(0x200170A7u);

            /* 1.3.46.670589.2.5.1.5 = Shared Group Sequence Tags*/
            for (int sharedfunctionalGroupIndex = 0; sharedfunctionalGroupIndex < sharedfunctionalGroupSequenceTags.Length; sharedfunctionalGroupIndex++)
            {
                DataItemsFactoryUtil.CopyAttribute(dataObjectIn, xA3dRequestAttributeSequence,sharedfunctionalGroupSequenceTags[sharedfunctionalGroupIndex]);
                dataObjectIn.RemoveTag(sharedfunctionalGroupSequenceTags[sharedfunctionalGroupIndex]);
            }

            /* 1.3.46.670589.5.2.2.16.5 = EnhancedXA3DImage*/
            DAIUpdateUtil.MoveAllAttributes(dataObjectIn, outObject, false);

            // Spatial Positioning Information
            IDataObjectArray sharedArr = FindAndReplace(volumeDefinitionSequenceArray[totalImages - 1], 0x200170A5u, 0x00289110u, 0x00180050u, false, null, xA3dRequestAttributeSequence);
            FindAndReplace(volumeDefinitionSequenceArray[totalImages - 1], 0x200170A4u, 0x00289110u, 0x00280030u, true, sharedArr, xA3dRequestAttributeSequence);

            // Written after the loop so the arrays hold every frame and every volume; the frame
            // array's length matches the frame count set below.
            DAIUtil.SetDataObjectArrayValue(outObject, 0x52009230u, perFrameFunctionalGroupSequence);
            DAIUtil.SetDataObjectArrayValue(outObject, 0x00189530u, volumeDefinitionSequenceArray);
            DAIUtil.SetDataObjectArrayValue(outObject, 0x52009229u, new IDataObject[] { xA3dRequestAttributeSequence});
            // The output gets a one-item sequence under 0x00400555 whose item is empty.
            IDataObject rtxSeq = (IDataObject)Broker.GetBroker("DICOM").CreateInstance("IDataObject");
            rtxSeq.Init(null);
            DAIUtil.SetDataObjectArrayValue(outObject, 0x00400555u, new IDataObject[] {rtxSeq});
            string[] sopClassUid = { "1.2.840.10008.5.1.4.1.1.13.1.1" };

            // The SOP class is overwritten on the output regardless of what the moved input
            // carried.
            outObject.SetString(0x00080016u, 15, 21, sopClassUid);
            string sopInstanceUid = DAIUtil.GetStringValue(outObject, 0x00080018u);
            string originalSopClassUid = DAIUtil.GetStringValue(outObject, 0x0008001Bu);
            if (string.IsNullOrEmpty(originalSopClassUid))
            {
                // With no value in the second tag, ".1" is appended to the first and the second is
                // set from the input's SOP class, read before the input's attributes were moved out.
                sopInstanceUid = sopInstanceUid + ".1";
                outObject.SetString(0x00080018u, 15, 21, new string[] { sopInstanceUid });
                outObject.SetString(0x0008001Bu, 15, 21, new string[] { inputSopClassUid });
            }
            else
            {
                outObject.SetString(0x00080018u, 15, 21, new string[] { sopInstanceUid.Substring(0, sopInstanceUid.Length - 2) });
                outObject.RemoveTag(0x0008001Bu);
            }

            if (!outObject.HasAttribute(0x00200013u))
            {
                // Defaults to 1 only when the moved input had no 0x00200013.
                outObject.SetInt32(0x00200013u, 5, 9, new int[] { 1 });
            }
            // Frame count is volumes times depths, e.g. 2 × 3 = 6, using the first volume's depth
            // count.
            outObject.SetInt32(0x00280008u, 5, 9, new int[] { totalImages * framesPerDepth });

            string currentDateTime = DateTimeUtil.NowInMilliSeconds();
            // The first eight characters go to 0x00080023 and the rest of the string to
            // 0x00080033.
            outObject.SetString(0x00080023u, 15, 4, new string[] { currentDateTime.Substring(0, 8) });
            outObject.SetString(0x00080033u, 15, 20, new string[] { currentDateTime.Substring(8) });

            return new IDataObject[] { outObject };
        }

        /// <summary>
        /// Validates whether the DataSet can be processed by this converter
        /// </summary>
        /// <param name="dataobjectIn"> IDataObject DataSet </param>
        /// <returns> Returns true if DataSet can be converted,
        /// otherwise returns false </returns>
        public bool CanConvert(IDataObject dataobjectIn)
        {
            // All three checks must pass. The target class must be among the supported SOPs, the
            // input class must match exactly and case-sensitively, and the modality must be XA or
            // RF in any case.
            if (supportedSOPs.Contains("1.2.840.10008.5.1.4.1.1.13.1.1")) 
            {
                string mediaStorageSOPClassUID = DAIUtil.GetStringValue(dataobjectIn, 0x00080016u);
                if (mediaStorageSOPClassUID != null && mediaStorageSOPClassUID.Equals("1.3.46.670589.2.11.1.1",StringComparison.InvariantCulture))
                {
                    string modality = DAIUtil.GetStringValue(dataobjectIn, 0x00080060u);
                    if (modality != null
                        && (modality.Equals("XA", StringComparison.InvariantCultureIgnoreCase)
                        || modality.Equals("RF", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        return true;
                    }
                }
            }

            return false;
        }


        public IDataObject ContextData
        {
            get
            {
                return contextData;
            }
            set
            {
                contextData = value;
                // Each assignment replaces supportedSOPs with the strings in 0x40016400 of the new
                // context.
                supportedSOPs = contextData.GetString(0x40016400u);

            }
        }
        #region method
        /// <summary>
        /// ConvertPlaneOrientionAndPosition function converts the Plane orientation and position according to the 
        /// newly created XA3D multiframe based upon the routine Framepainter::ComputeFramePatientPosition at HDP
        /// </summary>
        /// <param name="volumeDefinitionObject">Function will convert plane orientation and position for this given volumeDefinitionObject</param>
        /// <param name="perFrameFunctionalGroup">Converted plane orientation and position will apply to this perFrameFunctionalGroup</param>
        /// <param name="perFrameFunGroupSequence">The parameter is used while computing the position of the following frames</param>
        /// <param name="index">This index tells whether the position is to be computed from the previous frame</param>
        private void ConvertPlaneOrientionAndPosition(IDataObject volumeDefinitionObject, IDataObject perFrameFunctionalGroup, IDataObject[] perFrameFunGroupSequence, int index)
        {
            // The first depth of a volume takes both its position and orientation from the volume
            // image itself.
            if (index == 0)
            {
                FindAndReplace(volumeDefinitionObject, 0x200170A2u, 0x00209113u, 0x00200032u, false, null, perFrameFunctionalGroup);
                FindAndReplace(volumeDefinitionObject, 0x200170A3u, 0x00209116u, 0x00200037u, false, null, perFrameFunctionalGroup);
            }
            else
            {
                // Orientation is copied for every depth; only the position is derived.
                FindAndReplace(volumeDefinitionObject, 0x200170A3u, 0x00209116u, 0x00200037u, false, null, perFrameFunctionalGroup);
                double spacing = DAIUtil.GetDoubleValue(volumeDefinitionObject, 0x200170A5u);
                // Reverse, resize, reverse keeps the last three values. For example, nine values
                // a..i become g, h, i, the step vector. FindAndReplace gives the orientation
                // attribute the values before those three.
                double[] _vectors = DAIUtil.GetDoubleArrayValue(volumeDefinitionObject, 0x200170A3u);
                //Frame point = previous frame point + spacing * vector
                Array.Reverse(_vectors);
                Array.Resize(ref _vectors, 3);
                Array.Reverse(_vectors);
                // Slot index-1 was filled by an earlier pass of the depth loop, so this relies on
                // the caller's slot order.
                IDataObject[] posSeq = DAIUtil.GetDataObjectArrayValue(perFrameFunGroupSequence[index - 1], 0x00209113u);
                double[] prevPat = DAIUtil.GetDoubleArrayValue(posSeq[0], 0x00200032u);

                double[] pat = new double[3];
                for (int ind = 0; ind < 3; ind++)
                {
                    // Each position steps from the previous frame by spacing along the vector. For
                    // example, previous (0,0,10), spacing 2 and vector (0,0,1) give (0,0,12).
                    pat[ind] = prevPat[ind] + (double)(spacing * _vectors[ind]);
                }

                IDataObject patientCenterObject = (IDataObject)contextBroker.CreateInstance("IDataObject");
                patientCenterObject.Init(null);
                DAIUtil.SetDoubleStringArrayValue(patientCenterObject, 0x00200032u, pat);

                IDataObjectArray patCentSeq = (IDataObjectArray)contextBroker.CreateInstance("IDataObjectArray");
                patCentSeq.Init(1);
                patCentSeq.set_Element(0, patientCenterObject);
                // The computed position is wrapped in its own one-item sequence on this frame's
                // group.
                perFrameFunctionalGroup.SetAttributeValue(0x00209113u, 20, 17, patCentSeq);
            }
        }

        /// <summary>
        /// FindAndReplace function will move attribute/attributes value from one dataobject to another in required sequence
        /// </summary>
        /// <param name="findObject">Object from which the attribute value is read</param>
        /// <param name="findTag">Tag in the findObject whose value is taken</param>
        /// <param name="replaceSequenceTag">Sequence to which the values will be placed</param>
        /// <param name="replaceTag">Tag(attribute) to which the value will be placed</param>
        /// <param name="addToExistingSequence">Value to indicate whether to create new sequence or to use the existing sequence</param>
        /// <param name="existingSeq">Existing dataobject array which can be used</param>
        /// <param name="composite">Dataobject in which the values will be moved</param>
        /// <returns></returns>
        private IDataObjectArray FindAndReplace(IDataObject findObject, uint findTag, uint replaceSequenceTag, uint replaceTag, bool addToExistingSequence, IDataObjectArray existingSeq, IDataObject composite)
        {
            // When the object is null or lacks the tag, nothing is written and existingSeq is
            // returned as passed.
            if (findObject != null && findObject.HasAttribute(findTag))
            {
                double[] findvalue = DAIUtil.GetDoubleArrayValue(findObject, findTag);
                if (replaceTag == 0x00200037u)
                {
                    // For the orientation target the last three values are dropped, keeping the
                    // part that ConvertPlaneOrientionAndPosition does not use as the step vector.
                    Array.Resize(ref findvalue, findvalue.Length - 3);
                }
                // With addToExistingSequence false, any passed sequence is ignored and a new
                // one-item array is built.
                if (!addToExistingSequence)
                {
                    IDataObjectArray doArr = (IDataObjectArray)contextBroker.CreateInstance("IDataObjectArray");
                    doArr.Init(1);
                    IDataObject doObj = (IDataObject)contextBroker.CreateInstance("IDataObject");
                    doObj.Init(null);
                    doArr.set_Element(0, doObj);
                    existingSeq = doArr;
                }
                if (existingSeq != null)
                {
                    DAIUtil.SetDoubleStringArrayValue(existingSeq.get_Element(0), replaceTag, findvalue);
                }

                // The sequence is set on composite even when existingSeq is null and no value was
                // written.
                composite.SetAttributeValue(replaceSequenceTag, 20, 17, existingSeq);
            }
            // The returned array lets a later call add another value into the same item, as
            // Convert does for the two spacing tags.
            return existingSeq;
        }
        #endregion
    }
}
