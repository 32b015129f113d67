/*
 * Splits one volume object into an array of single-frame CT image objects, one for each frame of
 * each element in its volume-definition sequence. Convert builds a template from the input's
 * composite attributes. For each element it derives a per-element template, then clones it frame
 * by frame. Each frame gets its own number, UIDs, plane position and a window onto the shared
 * pixel bulk data from SetCTImagePixelData. Each clone starts from the previous frame, so computed
 * positions carry forward. The predecessor and successor fields link stream windows between calls,
 * so frames must be made in order. CanConvert needs ContextData set first, because only its setter
 * fills supportedSOPs.
 */
using System;
using System.Collections.Generic;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Public.Exceptions;
using System.Globalization;
using System.Collections;

namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
    public class Volume2CTConverter : IMultipleConversion, IContextData
    {
        private IDataDictionary dicomDictionary = DAIDictionaryUtil.DICOMDictionary;
        private Broker contextBroker = Broker.GetBroker("DICOM");
        private IDataObject contextData;

        /// <summary>
        /// List read from tag 0x40016400 of the context data in the ContextData setter; it stays
        /// null until that setter runs.
        /// </summary>
        private IList supportedSOPs;
        /// <summary>
        /// Tags copied from each volume-definition element into that element's image template; the
        /// last two also get defaults in Convert when the element lacks them.
        /// </summary>
        private static uint[] ctImageTags = {0x280010, 0x280011, 0x280103, 0x80008, 0x280002, 0x280004,
				                                0x280100, 0x280101, 0x280102, 0x281053, 0x281052};


        /// <summary>
        /// Stream window built for the previous frame, passed as the predecessor when the next
        /// frame's window is initialised.
        /// </summary>
        private IBulkDataWindowStream predecessor;
        /// <summary>
        /// Stream window created one frame ahead, so the current frame can be linked to it before
        /// it is itself initialised.
        /// </summary>
        private IBulkDataWindowStream successor;
        /// <summary>
        /// Tags of the "CTComposite" type definition, looked up on first use and then kept for
        /// later calls on this instance.
        /// </summary>
        private IList ctCompositeAttributes = null;

        public virtual IDataObject[] Convert(IDataObject dataObjectIn)
        {
            if (dataObjectIn.HasAttribute(0x700080))
            {
                var sourceCode = DAIUtil.GetStringValue(dataObjectIn, 0x700080);

                // The match ignores case, so "created at import" also makes the method return null
                // with no images.
                if (String.Compare(sourceCode, "Created at Import", true, CultureInfo.InvariantCulture) == 0 ||
                    String.Compare(sourceCode, "New at Import", true, CultureInfo.InvariantCulture) == 0)
                {
                    return null;
                }
            }

            if (LogEvent.multipleConversion.isOn)
                Log.LogInfo(LogEvent.multipleConversion, "Converting " + dataObjectIn.Type + " to CTImages");

            IDataObject[] result = null;

            // Shared template: it holds the composite attributes, and every image made later
            // starts as a copy of it or of a later image.
            var ctImage = (IDataObject)contextBroker.CreateInstance("IDataObject");
            ctImage.Init(null);

            if (ctCompositeAttributes == null)
            {
                ctCompositeAttributes = GetAttributeTags("CTComposite");
            }
            for (int i = 0; i < ctCompositeAttributes.Count; i++)
            {
                var tag = (uint)ctCompositeAttributes[i];

                DataItemsFactoryUtil.CopyAttribute((IDataObjectReadAccess)dataObjectIn, (IDataObjectWriteAccess)ctImage, tag);
            }

            var sopInstanceUID = DAIUtil.GetStringValue(dataObjectIn, 0x80018);

            var composite = (IDataObjectArray)dataObjectIn.GetAttributeValue(0x200170A7);

            IDataObject elementObject = null;
            int compNrOfFrames = 0;
            int volumeDefinitionSize = ((IDataAttributeValue)composite).NrOfElements;
            var bulkData = DAIUtil.GetBulkDataValue(dataObjectIn, 0x7FE00010);
            long FrameOffset = 0;
            for (int comp_index = 0; comp_index < volumeDefinitionSize; comp_index++)
            {
                elementObject = composite.get_Element(comp_index);

                // The frame count comes from the first element that gives a non-zero count, and
                // the result array is sized from it. For example, 3 elements of 10 frames give 30
                // slots.
                if (compNrOfFrames == 0)
                {
                    compNrOfFrames = DAIUtil.GetUInt16Value(elementObject, 0x200170A6);

                    result = new IDataObject[volumeDefinitionSize * compNrOfFrames];
                }

                // Starts a fresh template from the last image made, so attributes from the
                // previous element stay unless this element overwrites them.
                var nextCtImage = (IDataObject)contextBroker.CreateInstance("IDataObject");
                nextCtImage.InitFrom(ctImage);
                ctImage = nextCtImage;

                DataItemsFactoryUtil.CopyAttributesViaReadAccess((IDataObjectReadAccess)elementObject, (IDataObjectWriteAccess)ctImage, null, ctImageTags,
                    dicomDictionary, null);

                if (!ctImage.HasAttribute(0x281053))
                    DAIUtil.SetDoubleStringValue(ctImage, 0x281053, 1);
                if (!ctImage.HasAttribute(0x281052))
                    DAIUtil.SetDoubleStringValue(ctImage, 0x281052, 0);

                FindAndSetAttribute(elementObject, ctImage, 0x200170A5, 0x180050);
                FindAndSetAttribute(elementObject, ctImage, 0x200170A4, 0x280030);

                ((IDataObjectWriteAccess)ctImage).SetString(0x80016, 15, 21, new[] { "1.2.840.10008.5.1.4.1.1.2" });

                if (!ctImage.HasAttribute(0x80008))
                    ((IDataObjectWriteAccess)ctImage).SetString(0x80008, 16, 3, new[] { "Derived" });

                // Checked inside the loop, so a volume with no elements returns null without the
                // pixel data ever being checked.
                if (bulkData == null)
                {
                    throw (new FailException("Invalid Volume Data provided with no PixelData"));
                }

                int ctImageSize = MultiFrameUtils.GetFrameSize(elementObject);

                // Frame numbers run from 1, and SetCTImagePixelData relies on this order to build
                // its stream window chain.
                for (int i = 1; i <= compNrOfFrames; i++)
                {
                    IDataObject resultCTImage = (IDataObject)contextBroker.CreateInstance("IDataObject");

                    resultCTImage.InitFrom(ctImage);

                    // Numbers run on across elements. For example, element index 1 with 10 frames
                    // per element and frame 3 gives image 13, stored in result slot 12.
                    int fullImageNumber = comp_index * compNrOfFrames + i;

                    DAIUtil.SetInt32Value(resultCTImage, 0x200013, fullImageNumber);

                    // Passes a zero-based frame index: frame 0 takes the element's own position,
                    // and later frames step from the position copied from the previous image.
                    ConvertPlaneOrientionAndPosition(elementObject, resultCTImage, i - 1);

                    // With input UID "U", element index 1 and image 13, the SOP instance UID
                    // becomes "U.2.13" and the series UID "U.2".
                    string seriesConcat = sopInstanceUID + "." + (comp_index + 1) + "." + fullImageNumber.ToString();

                    DAIUtil.SetStringValue(resultCTImage, 0x80018, seriesConcat);
                    DAIUtil.SetStringValue(resultCTImage, 0x20000E, (sopInstanceUID) + "." + (comp_index + 1));

                    SetCTImagePixelData(resultCTImage, ctImageSize, i, FrameOffset,
                        compNrOfFrames, bulkData);

                    // The offset is never reset between elements, so all frames of all elements
                    // are read one after another from the same bulk data.
                    FrameOffset += ctImageSize;

                    result[fullImageNumber - 1] = resultCTImage;
                    // The next frame is cloned from this one, which is how it inherits the
                    // position that ConvertPlaneOrientionAndPosition moves along.
                    ctImage = resultCTImage;
                }
            }

            return result;
        }

        /// <summary>
        /// Collects the tag of every attribute definition of the named object type, in definition
        /// order.
        /// </summary>
        private IList GetAttributeTags(string objectType)
        {
            IDataObjectTypeDefinition td = dicomDictionary.GetObjectTypeDefinition(objectType);

            IList attributes = td.AttributeDefinitions;
            IList result = new ArrayList(10);

            for (int i = 0; i < attributes.Count; i++)
            {
                var attr = (IDataAttributeDefinition)attributes[i];
                result.Add(attr.Tag);
            }
            return result;
        }

        /// <summary>
        /// Attaches to ctImage, as tag 0x7FE00010, a window of ctImageSize bytes starting at
        /// frameOffset in bulkData. If bulkData supports neither random nor stream access, no pixel
        /// data is set.
        /// </summary>
        private void SetCTImagePixelData(IDataObject ctImage, int ctImageSize, int imageNumber, long frameOffset,
            int numberOfCTImages, IBulkData bulkData)
        {
            if (ctImageSize <= 0)
            {
                Log.LogNonRecoverableError(LogEvent.unknown, "ctImageSize is not proper");
                throw new FailException("ctImageSize is not proper");
            }

            if (numberOfCTImages <= 0)
            {
                Log.LogNonRecoverableError(LogEvent.unknown, "Number of volume Defns invalid");
                throw new FailException("Number of volume Defns invalid");
            }

            if (bulkData == null)
            {
                Log.LogNonRecoverableError(LogEvent.unknown, "invalid bulk");
                throw new FailException("invalid bulk");
            }

            if (bulkData is IBulkDataRandomAccess)
            {
                // Random access needs no links between frames, so each window stands alone.
                var bulk = (IBulkDataWindow)Broker.GetBroker("DORLELIO_DICOM").CreateInstance("IBulkDataWindow");
                bulk.Init(frameOffset, ctImageSize, bulkData);
                ((IDataObjectAttributeModify)ctImage).SetAttributeValue(0x7FE00010, 21, 13, (IDataAttributeValue)bulk);
                return;

            }
            if (bulkData is IBulkDataStreamAccess)
            {
                IBulkDataWindowStream bulk = null;
                // Stream windows form a chain. With 3 images: image 1 makes A and B, image 2 uses
                // B and makes C linked back to A, and image 3 uses C with no successor. With only
                // 1 image, this first branch runs and no successor is made.
                if (imageNumber == 1)
                {
                    predecessor = null;
                    bulk = (IBulkDataWindowStream)Broker.GetBroker("DORLELIO_DICOM").CreateInstance("IBulkDataWindowStream");
                    successor = numberOfCTImages == 1 ? null : (IBulkDataWindowStream)Broker.GetBroker("DORLELIO_DICOM").CreateInstance("IBulkDataWindowStream");
                }
                else if (imageNumber == numberOfCTImages)
                {
                    bulk = successor;
                    successor = null;
                }
                else
                {
                    bulk = successor;
                    successor = (IBulkDataWindowStream)Broker.GetBroker("DORLELIO_DICOM").CreateInstance("IBulkDataWindowStream");
                }
                bulk.Init(frameOffset, ctImageSize, (IBulkDataStreamAccess)bulkData, false, predecessor, successor, false);
                ((IDataObjectAttributeModify)ctImage).SetAttributeValue(0x7FE00010, 21, 13, (IDataAttributeValue)bulk);
                predecessor = bulk;
            }

        }

        /// <summary>
        /// Copies findTag from source to target as replaceTag, only when the source has it. For
        /// replaceTag 0x200037, the last three values are dropped, so 9 values become 6. Fewer than
        /// 3 values makes Array.Resize throw.
        /// </summary>
        private void FindAndSetAttribute(IDataObject sourceObject, IDataObject targetObject, uint findTag,
                                         uint replaceTag)
        {
            if (sourceObject.HasAttribute(findTag))
            {
                var findValue = DAIUtil.GetDoubleArrayValue(sourceObject, findTag);
                if (replaceTag == 0x200037)
                {
                    Array.Resize(ref findValue, findValue.Length - 3);
                }
                DAIUtil.SetDoubleStringArrayValue(targetObject, replaceTag, findValue);
            }
        }

        /// <summary>
        /// For frame index 0, copies the element's position and orientation. For later frames, it
        /// adds spacing times the last three orientation values to the position already on the
        /// target.
        /// </summary>
        private void ConvertPlaneOrientionAndPosition(IDataObject volumeDefinitionObject, IDataObject targetObject, int index)
        {
            if (index == 0)
            {
                FindAndSetAttribute(volumeDefinitionObject, targetObject, 0x200170A2, 0x200032);
                FindAndSetAttribute(volumeDefinitionObject, targetObject, 0x200170A3, 0x200037);
                return;
            }

            FindAndSetAttribute(volumeDefinitionObject, targetObject, 0x200170A3, 0x200037);
            double volSpacing = DAIUtil.GetDoubleValue(volumeDefinitionObject, 0x200170A5);
            var volDefPlaneOrient = DAIUtil.GetDoubleArrayValue(volumeDefinitionObject, 0x200170A3);
            // Reverse, cut to 3, reverse keeps the last three values in order, so values a to i
            // give g, h, i.
            Array.Reverse(volDefPlaneOrient);
            Array.Resize(ref volDefPlaneOrient, 3);
            Array.Reverse(volDefPlaneOrient);

            var planeOrigin = DAIUtil.GetDoubleArrayValue(targetObject, 0x200032);
            var planeOffsetFromOrigin = new double[3];

            // For example, a position of (0, 0, 10), spacing 2.5 and a vector of (0, 0, 1) give
            // (0, 0, 12.5).
            for (int i = 0; i < 3; i++)
            {
                planeOffsetFromOrigin[i] = planeOrigin[i] + volSpacing * volDefPlaneOrient[i];
            }

            IDataObject dummyDataObject = (IDataObject)contextBroker.CreateInstance("IDataObject");
            dummyDataObject.Init(null);

            DAIUtil.SetDoubleArrayValue(targetObject, 0x200032, planeOffsetFromOrigin);
        }


        /// <summary>
        /// True only when the context's supported list holds the CT class string and the input's
        /// 0x80016 value equals the second string exactly, case included.
        /// </summary>
        public bool CanConvert(IDataObject dataobjectIn)
        {
            if (supportedSOPs.Contains("1.2.840.10008.5.1.4.1.1.2"))
            {
                var dataObjectSOPClass = DAIUtil.GetStringValue(dataobjectIn, 0x80016);
                return (dataObjectSOPClass != null && dataObjectSOPClass.Equals("1.3.46.670589.2.11.1.1",
                                                                               StringComparison.InvariantCulture));
            }
            return false;
        }



        #region IContextData Members

        public IDataObject ContextData
        {
            set
            {
                contextData = value;
                supportedSOPs = ((IDataObjectReadAccess)contextData).GetString(0x40016400);
            }
            get
            {
                return contextData;
            }
        }

        #endregion
    }
}
