/*
 * Converts a DICOM composite into a PIIM-compliant composite by modifying the object in place.
 * Convert first checks mandatory UIDs and pixel attributes. In import context it then fills or
 * derives missing patient, study and request attributes. After that it re-tags and regroups
 * attributes such as shutters, spatial and grey-level transforms, graphic annotations and
 * multi-frame data, and hands image pixels to a pixel converter obtained from the broker.
 * PartialConvert is a separate, lighter pass that moves curve and overlay repeating groups into
 * sequence items and propagates subtraction settings into mixing items. Setters configure the
 * instance before use: dictionary, converter context, import context, bulk support and pixel
 * conversion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;

using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim;

using Zentevik.EvvaVex.Private.Connectivity.Utilities;

using Zentevik.EvvaVex.Private.Interfaces;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;

using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;

using Zentevik.EvvaVex.Public.Exceptions;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Codes;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;

using DORLELIOCodes = Zentevik.EvvaVex.Public.Interfaces.DataAccess.Codes;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim {
    /// <summary>
    /// One instance carries per-instance caches (SOP class to series type, study UID to generated
    /// patient ID, the pixel converter), so repeated Convert calls on the same instance share them.
    /// </summary>
    public class DICOM2PIIMConvertor : IConversion, ISetDictionary, ISetConverterContext, IImportContext {
        /// <summary>
        /// Starts as true; when false, Convert and ConvertSFImage skip pixel module validation and
        /// the pixel converter entirely.
        /// </summary>
        private bool convertDICOMPixelData = true;
        /// <summary>
        /// Only the values 1 and 2 select work in ConvertMultiFrameComposite; any other value
        /// leaves multi-frame handling out.
        /// </summary>
        private int converterContext;
        /// <summary>
        /// Created lazily from the "DICOM" broker on the first image that needs pixel conversion,
        /// then reused by both Convert and ConvertSFImage.
        /// </summary>
        private IConversion pixelConverter = null;
        /// <summary>
        /// When true, an empty or blank Patient ID is left as it is, even in import context.
        /// </summary>
        private bool allowEmptyPatientID = false;
        /// <summary>
        /// Caches the series type name per SOP class UID, so the dictionary's type lookup runs once
        /// per class; entries are never removed.
        /// </summary>
        private Dictionary<string, string> sopClassToPiimSeries = new Dictionary<string, string>(100);
        /// <summary>
        /// Set through the Dictionary property; ConvertSeries uses it only if it also implements
        /// ISopTypeMapping, while CreateFrameIndexPointer casts it to ISopTypeMapping
        /// unconditionally and needs it set.
        /// </summary>
        private IDataDictionary dataDictForNormalized = null;
        /// <summary>
        /// Static dictionary passed to DataItemsFactoryUtil.SetAttribute when a target object lacks
        /// IDataObjectAttributeModify.
        /// </summary>
        private static IDataDictionary piimDicomDictionary = DAIDictionaryUtil.PIIMDICOMDictionary;
        private bool importContext = false;
        /// <summary>
        /// Created on the first import that has an empty Patient ID, and kept for the lifetime of
        /// the instance so all images of one study receive the same generated ID.
        /// </summary>
        private Dictionary<string, string> studyUIDvsPatientID = null;
        /// <summary>
        /// When false, CheckDataObjectValidity skips the check that pixel data is present as bulk
        /// data.
        /// </summary>
        private bool supportsBulkData = true;
        /// <summary>
        /// Only stored and returned through TransferInProgress; no conversion step in this class
        /// reads it.
        /// </summary>
        private bool importContextTransferInProgress = false;
        /// <summary>
        /// Static, so it is read once for the type through Wall.RootGetBoolean with the class name,
        /// key and true; it gates only the repeating-group step of PartialConvert.
        /// </summary>
        private static bool allowConvertRepeatingGroups = Wall.RootGetBoolean("DICOM2PIIMConvertor",
                                                                              "allowConvertRepeatingGroups", true);

        /// <summary>
        /// Nine candidate tags in group 0x0054. CreateFrameIndexPointer lists those present on the
        /// object, keeping this table's order.
        /// </summary>
        private static readonly uint[] frameIndexPointerTags = {
			Tag.ToTag( 0x0054, 0x0010 ),
			Tag.ToTag( 0x0054, 0x0020 ),
			Tag.ToTag( 0x0054, 0x0030 ),
			Tag.ToTag( 0x0054, 0x0050 ),
			Tag.ToTag( 0x0054, 0x0060 ),
			Tag.ToTag( 0x0054, 0x0070 ),
			Tag.ToTag( 0x0054, 0x0080 ),
			Tag.ToTag( 0x0054, 0x0090 ),
			Tag.ToTag( 0x0054, 0x0100 )
		};

        /// <summary>
        /// Write-only; the value is read only by the pixel-data presence check in
        /// CheckDataObjectValidity.
        /// </summary>
        public bool SupportsBulkData
        {
            set { supportsBulkData = value; }
        }

        /// <summary>
        /// Write-only; it affects only the Patient ID step that runs in import context.
        /// </summary>
        public bool AllowEmptyPatientID
        {
            set { allowEmptyPatientID = value; }
        }

        /// <summary>
        /// Converts the specified data object in from DICOM to PIIM composite. 
        /// The conversion happens on the same object. Caller need not specify  the data object out. 
        /// </summary>
        /// <param name="dataObjectIn">Data Object to be converted to PIIM composite.</param>  
        public virtual IDataObject Convert(IDataObject dataObjectIn)
        {
            if (LogEvent.dorlelioConverter.isOn)
            {
                Log.LogInfo(LogEvent.dorlelioConverter, "Converting DICOM to PIIM-compliant-composite.");
            }

            // Validation runs before any change, so an invalid object throws a FailException
            // carrying FailRetry and is returned untouched.
            CheckDataObjectValidity(dataObjectIn);

            // Remove DICOM transfer syntax attribute groups

            if (dataObjectIn is IDICOMDataObject)
            {
                ((IDICOMDataObject) dataObjectIn).RemoveDICOMSyntaxAttributes();
            }

            // Only the import path repairs identity and request attributes; outside import context
            // the object goes straight to the structural conversions below.
            if (importContext)
            {
                // Check PatientID

                string patientId = DAIUtil.GetStringValue(dataObjectIn, Tag.ToTag(0x10, 0x20));

                // Null, empty and whitespace-only IDs all count as missing. For example, "   "
                // trims to "" and triggers ID generation.
                if (!allowEmptyPatientID &&
                    (patientId == null || String.IsNullOrEmpty(patientId.Trim())))
                {
                    // Lazily created with ordinal comparison, so study UIDs match byte for byte
                    // after trimming.
                    if (studyUIDvsPatientID == null)
                    {
                        studyUIDvsPatientID = new Dictionary<string, string>(5, StringComparer.Ordinal);
                    }

                    // The Study Instance UID is trimmed before the lookup, so "1.2.3 " and "1.2.3"
                    // share one cached patient ID.
                    string studyId = DAIUtil.GetStringValue(dataObjectIn, Tag.ToTag(0x20, 0x0D));
                    if (studyId != null)
                    {
                        studyId = studyId.Trim();
                        // TryGetValue sets patientId to null on a miss, so a blank original ID
                        // cannot survive into the null test below.
                        studyUIDvsPatientID.TryGetValue(studyId, out patientId);
                    }

                    // Reached when there is no study UID or the study has not been seen yet; a
                    // null studyId means the generated ID is not cached.
                    if (patientId == null)
                    {
                        // For example, the first image of study "1.2.3" gets a generated ID that
                        // is stored under "1.2.3"; the second image of that study takes it from
                        // the cache, and GeneratePatientId is not called again.
                        patientId = DICOMUtils.GeneratePatientId(dataObjectIn);

                        if (studyId != null)
                        {
                            // Remember patientId to be used for other images of the same study

                            studyUIDvsPatientID[studyId] = patientId;
                        }
                    }

                    ((IDataObjectWriteAccess) dataObjectIn).SetString(Tag.ToTag(0x10, 0x20), 15, 10, new[] {patientId});
                }

                // Study ID: if absent, take the Requested Procedure ID of the first request attributes item

                if (DAIUtil.GetStringValue(dataObjectIn, Tag.ToTag(0x20, 0x10)) == null)
                {
                    // Only the first item of the request attributes sequence is consulted; later
                    // items are ignored even when the first has no procedure ID.
                    IDataObject[] requestAttributes = DAIUtil.GetDataObjectArrayValue(dataObjectIn, Tag.ToTag(0x40, 0x0275));

                    if (requestAttributes != null &&
                        requestAttributes.Length > 0)
                    {
                        IDataObject temp = requestAttributes[0];

                        string procedureId = DAIUtil.GetStringValue(temp, Tag.ToTag(0x40, 0x1001));

                        if (procedureId != null)
                        {
                            // The Study ID is filled only when it is absent and the first request
                            // item has a Requested Procedure ID.
                            DataItemsFactoryUtil.SetIString((IDataObjectWriteAccess) dataObjectIn, Tag.ToTag(0x20, 0x10), procedureId);
                        }
                    }
                }


                // Ensure obligatory PIIM/PET attributes, by synthesis

                EnsureAttributeHasValue(dataObjectIn, Tag.ToTag(0x20, 0x10), Tag.ToTag(0x40, 0x1001), false);

                // The non-empty test picks the fallback source for the private attribute below:
                // the value read from (0x0040,0x0253) when it has one, otherwise the Study
                // Instance UID, which must then succeed because isRequired is true.
                string stringVal = DAIUtil.GetStringValue(dataObjectIn, Tag.ToTag(0x40, 0x0253));

                // Choosing the branch here keeps a required failure from being raised when a
                // usable first source is available.
                if (!String.IsNullOrEmpty(stringVal))
                {
                    EnsureAttributeHasValue(dataObjectIn, Tag.ToTag(0x2001, 0x116C), Tag.ToTag(0x40, 0x0253), false);
                }
                else
                {
                    // The Study Instance UID is known to be non-empty because
                    // CheckDataObjectValidity ran first, so this required derivation fails only if
                    // the value cannot be copied, for example because the representations differ.
                    EnsureAttributeHasValue(dataObjectIn, Tag.ToTag(0x2001, 0x116C), Tag.ToTag(0x20, 0x0d), true);
                }

                // Obligatory for PIIM and PET

                EnsureAttribute(dataObjectIn, Tag.ToTag(0x40, 0x0253), Tag.ToTag(0x20, 0x10), true);
                // (0x0040,0x0244) is derived from (0x0008,0x0020) and (0x0040,0x0245) from
                // (0x0008,0x0030). Both are required, so a missing source throws a FailException
                // carrying FailRetry.
                EnsureAttribute(dataObjectIn, Tag.ToTag(0x40, 0x0244), Tag.ToTag(0x08, 0x20), true);
                EnsureAttribute(dataObjectIn, Tag.ToTag(0x40, 0x0245), Tag.ToTag(0x08, 0x30), true);

                // Not required, so a missing (0x0008,0x1030) at most logs an info message and
                // leaves (0x0040,0x0254) absent.
                EnsureAttribute(dataObjectIn, Tag.ToTag(0x40, 0x0254), Tag.ToTag(0x08, 0x1030), false);

                // An absent value and the values "LOCAL" and "RIS" all end up as "ELSEWHERE"; any
                // other existing value is kept. The comparison is case-sensitive, so "local" is
                // kept as it is.
                if (!dataObjectIn.HasAttribute(Tag.ToTag(0x2001, 0x1063)))
                {
                    DataItemsFactoryUtil.SetIString((IDataObjectWriteAccess)dataObjectIn, Tag.ToTag(0x2001, 0x1063), "ELSEWHERE");
                }
                else
                {
                    string transactScuStatus = DAIUtil.GetStringValue(dataObjectIn, Tag.ToTag(0x2001, 0x1063));

                    if ("LOCAL".Equals(transactScuStatus) ||
                        "RIS".Equals(transactScuStatus))
                    {
                        DataItemsFactoryUtil.SetIString((IDataObjectWriteAccess)dataObjectIn, Tag.ToTag(0x2001, 0x1063), "ELSEWHERE");
                    }
                }

                // Written unconditionally on every import, overwriting any earlier value.
                DAIUtil.SetStringValue(dataObjectIn, Tag.ToTag(0x1001, 0x101B), "RETRIEVED");
            }

            // The steps below run in both import and non-import context. Each one checks for its
            // own source attributes and does nothing when they are absent.
            ConvertReferencedStudyComponentSequence(dataObjectIn);

            // Always writes the series type attribute, falling back to "GeneralSeries".
            ConvertSeries(dataObjectIn);

            ConvertDisplayShutter(dataObjectIn);

            // Runs before the pixel converter, so a multi-frame object with zero frames fails
            // before any pixel work.
            ConvertMultiFrameComposite(dataObjectIn);

            // The result replaces dataObjectIn, so later steps and the return value use whatever
            // object ConvertLookupTableData yields.
            dataObjectIn = DICOMUtils.ConvertLookupTableData(dataObjectIn);

            string sopClassUID = DAIUtil.GetStringValue(dataObjectIn, Tag.ToTag(0x08, 0x16));
            // The SOP class UID is non-null here because validation rejected empty values; this
            // UID is the DICOM PET Image Storage class, so only PET images get their index
            // attributes computed.
            if (sopClassUID.Equals("1.2.840.10008.5.1.4.1.1.128"))
            {
                PopulatePETIndexAttributes(dataObjectIn);
            }

            // Objects of this SOP class skip both presentation-state conversion and pixel
            // conversion.
            if (!sopClassUID.Equals("1.3.46.670589.2.11.1.1"))
            {
                // Presentation states get their transforms and annotations regrouped; other
                // objects go to the pixel converter instead, never both.
                if (DICOMUtils.IsPIIMPresentationState(sopClassUID))
                {
                    ConvertSpatialTransformation(dataObjectIn);

                    CreateModalityGLTrafoSequence(dataObjectIn);

                    ConvertGLTrafo(dataObjectIn);

                    ConvertGraphicAnnotation(dataObjectIn);
                }
                else if (convertDICOMPixelData && ValidateDICOMImagePixelModule(dataObjectIn))
                {
                    // The broker instance is created once and cached in pixelConverter, so later
                    // images reuse the same converter.
                    if (pixelConverter == null)
                    {
                        pixelConverter =
                            (IConversion) Broker.GetBroker("DICOM").CreateInstance("IDICOM2PIIMPixelConverter");
                    }

                    // The pixel converter may return a different object, which becomes the return
                    // value of Convert.
                    dataObjectIn = pixelConverter.Convert(dataObjectIn);
                }
            }

            // Callers that ignore the return value still see the in-place changes, but not an
            // object substituted by the lookup-table or pixel conversion.
            return dataObjectIn;
        }

        /// <summary>
        /// Every failure throws a FailException carrying FailRetry. The checks run in this order:
        /// high bit, pixel data presence, Study Instance UID, Series Instance UID, SOP Class UID
        /// and SOP Instance UID.
        /// </summary>
        private void CheckDataObjectValidity(IDataObject dataObjectIn)
        {
            IDataObjectTypeDefinition dataObjectTypeDef =
                DAIDictionaryUtil.DICOMDictionary.GetObjectTypeDefinition(dataObjectIn.Type);

            // Check if high bit in high bits per pixel is correctly set

            if (dataObjectTypeDef != null &&
                dataObjectTypeDef.HasAttributeDefinition(DicomPixelTags.HIGH_BIT))
            {
                // Both values are read only when the DICOM dictionary says the object type can
                // carry a high bit.
                ushort highBit = DAIUtil.GetUInt16Value(dataObjectIn, DicomPixelTags.HIGH_BIT);
                ushort bitsAllocated = DAIUtil.GetUInt16Value(dataObjectIn, DicomPixelTags.BITS_ALLOCATED);

                // High bit is a zero-based bit index, so it has to be below the bit count. For
                // example, with 16 bits allocated a high bit of 15 passes and 16 fails.
                if (highBit >= bitsAllocated)
                {
                    ThrowFailException("Dataobject contains incorrectly set high bit value",
                                       (int) McsException.ApplicationErrorCode.FailRetry);
                }
            }

            // Check the existence of Pixel Data in the Composite. If the composite has pixel module,
            // the existence of  pixel data is mandatory.

            if (dataObjectTypeDef != null &&
                dataObjectTypeDef.HasAttributeDefinition(DicomPixelTags.PIXEL_DATA) &&
                supportsBulkData)
            {
                // The object must support IDataObjectReadAccess here; the cast throws otherwise.
                IDataObjectReadAccess readAccess = (IDataObjectReadAccess) dataObjectIn;
                IBulkData[] bulkData = readAccess.GetBulkData(DicomPixelTags.PIXEL_DATA);

                // Both a null result and an empty array count as missing pixel data.
                if (bulkData == null ||
                    bulkData.Length <= 0)
                {
                    // An object carrying (0x1001,0x100E), the same tag that holds the single-frame
                    // image array in converter context 2, is exempt from needing its own pixel
                    // data.
                    if (!dataObjectIn.HasAttribute(Tag.ToTag(0x1001, 0x100E)))
                    {
                        ThrowFailException("Dataobject does not contain Pixel data",
                                           (int) McsException.ApplicationErrorCode.FailRetry);
                    }
                }
            }

            // GetStringValue returning null or "" both fail, so an attribute that is present but
            // empty is rejected like a missing one.
            if (String.IsNullOrEmpty(DAIUtil.GetStringValue(dataObjectIn, Tag.ToTag(0x20, 0x0d))))
            {
                ThrowFailException("Dataobject does not contain a DICOM Study Instance UID",
                                   (int)McsException.ApplicationErrorCode.FailRetry);
            }

            if (String.IsNullOrEmpty(DAIUtil.GetStringValue(dataObjectIn, Tag.ToTag(0x20, 0x0e))))
            {
                ThrowFailException("Dataobject does not contain a DICOM Series Instance UID",
                                   (int)McsException.ApplicationErrorCode.FailRetry);
            }

            if (String.IsNullOrEmpty(DAIUtil.GetStringValue(dataObjectIn, Tag.ToTag(0x08, 0x16))))
            {
                ThrowFailException("Dataobject does not contain a DICOM SOP class UID",
                                   (int)McsException.ApplicationErrorCode.FailRetry);
            }

            if (String.IsNullOrEmpty(DAIUtil.GetStringValue(dataObjectIn, Tag.ToTag(0x08, 0x18))))
            {
                ThrowFailException("Dataobject does not contain a DICOM SOP Instance UID",
                                   (int)McsException.ApplicationErrorCode.FailRetry);
            }
        }

        /// <summary>
        /// Always throws; callers rely on it to stop their method, although the compiler cannot see
        /// that.
        /// </summary>
        private static void ThrowFailException(string errorComment, int errorCode)
        {
            FailException exception = new FailException(errorComment);
            exception.ErrorCode = errorCode;
            throw exception;
        }

        #region ISetConverterContext Members

        /// <summary>
        /// Write-only; the value selects the multi-frame path in ConvertMultiFrameComposite (1 for
        /// multi-frame image context, 2 for conversion of single frames into a multi-frame image).
        /// </summary>
        public virtual int ConverterContext
        {
            set { converterContext = value; }
        }

        #endregion

        #region ISetDictionary Members

        /// <summary>
        /// Supplies the normalized dictionary used for SOP-class-to-type mapping in ConvertSeries
        /// and CreateFrameIndexPointer.
        /// </summary>
        public virtual IDataDictionary Dictionary
        {
            set { dataDictForNormalized = value; }
        }

        #endregion

        #region IImportContext Members

        /// <summary>
        /// When true, Convert runs the identity and request attribute repairs before the structural
        /// conversions.
        /// </summary>
        public virtual bool ImportContext
        {
            get { return importContext; }

            set { importContext = value; }
        }

        /// <summary>
        /// Only stores and returns the flag; this class does not otherwise use it.
        /// </summary>
        public virtual bool TransferInProgress
        {
            get { return importContextTransferInProgress; }

            set { importContextTransferInProgress = value; }
        }

        #endregion

        /// <summary>
        /// No validation runs here; a null SOP class UID goes to IsPIIMPresentationState as it is.
        /// The object is changed in place and returned.
        /// </summary>
        public IDataObject PartialConvert(IDataObject dataObjectIn)
        {
            String sopClassUID = DAIUtil.GetStringValue(dataObjectIn, Tag.ToTag(0x08, 0x16));

            // Curves and overlays are regrouped first, and mixing is handled only for presentation
            // states.
            if (allowConvertRepeatingGroups)
            {
                ConvertRepeatingGroups(dataObjectIn);
            }

            if (DICOMUtils.IsPIIMPresentationState(sopClassUID))
            {
                ConvertMixing(dataObjectIn);
            }

            return dataObjectIn;
        }

        /// <summary>
        /// DICOM to PIIM image Pixel converter DLL is optional. This property controls PixelConversion.
        /// </summary>
        public bool ConvertDICOMImagePixelModule
        {
            set { convertDICOMPixelData = value; }
        }

        /// <summary>
        /// Returns false when there is no pixel data, so the pixel converter is skipped. When pixel
        /// data exists without all five attributes it throws instead of returning false.
        /// </summary>
        private bool ValidateDICOMImagePixelModule(IDataObject dataObject)
        {
            bool status = false;
            if (dataObject.HasAttribute(DicomPixelTags.PIXEL_DATA))
            {
                // The five attributes are bits allocated, bits stored, high bit, Rows
                // (0x0028,0x0010) and Columns (0x0028,0x0011).
                status = dataObject.HasAttribute(DicomPixelTags.BITS_ALLOCATED) &&
                         dataObject.HasAttribute(DicomPixelTags.BITS_STORED) &&
                         dataObject.HasAttribute(DicomPixelTags.HIGH_BIT) &&
                         dataObject.HasAttribute(Tag.ToTag(0x28, 0x10)) &&
                         dataObject.HasAttribute(Tag.ToTag(0x28, 0x11));
                if (!status)
                {
                    throw new FailException(
                        "Invalid Pixel Module. Not all Mandatory information is present in the Composite to Decode the Pixel Data");
                }
            }
            return status;
        }

        /// <summary>
        /// Copies the value of fromTagFallBack into a new requiredTag attribute when requiredTag is
        /// absent. On failure it throws a FailException with FailRetry if isRequired is set, and
        /// otherwise only logs when logging is on.
        /// </summary>
        private void EnsureAttribute(IDataObject dataObjectToModify, uint requiredTag, uint fromTagFallBack, bool isRequired)
        {
            // Mere presence is enough here, even without a value; EnsureAttributeHasValue is the
            // variant that checks values.
            if (dataObjectToModify.HasAttribute(requiredTag))
            {
                return;
            }

            IDataAttribute attr = null;
            bool ensureStatus = false;
            string failReason = null;

            try
            {
                // Any exception in this block, including one from the casts below, is turned into
                // a failure reason naming the exception type.
                IDataAttribute checkAttr = DAIUtil.GetAttribute(dataObjectToModify, fromTagFallBack);

                if (checkAttr == null)
                {
                    failReason = "Fallback tag not present.";
                }
                else
                {
                    // The new attribute is initialised with the object's own dictionary, which
                    // sets its expected representation for requiredTag.
                    attr = DataItemsFactoryUtil.CreateIDataAttribute(DataItemsFactoryUtil.DicomContext);

                    // The object must implement IGetDataDictionary; otherwise the cast throws and
                    // is reported through the catch below.
                    IDataDictionary dataDict = ((IGetDataDictionary) dataObjectToModify).Dictionary;

                    ((IPkgDataAttribute) attr).Init(requiredTag, dataDict);

                    // Without a dictionary, the representation is taken from the source, so the
                    // match test below always passes.
                    if (dataDict == null)
                    {
                        ((IPkgDataAttribute) attr).DORLELIORepresentation = checkAttr.DORLELIORepresentation;
                    }

                    // Copying happens only between equal representations. For example, a date
                    // source and a string target do not match and yield "DORLELIO representations
                    // don't match."
                    if (checkAttr.DORLELIORepresentation == attr.DORLELIORepresentation)
                    {
                        // The value goes through a temporary attribute initialised from the source
                        // instead of being assigned directly from checkAttr.
                        IDataAttribute tempAttr = DataItemsFactoryUtil.CreateIDataAttribute(DataItemsFactoryUtil.DicomContext);

                        tempAttr.InitFrom(checkAttr);
                        ((IDataAttributeModifyValue) attr).Value = tempAttr.Value;

                        ensureStatus = true;
                    }
                    else
                    {
                        failReason = "DORLELIO representations don't match.";
                    }
                }
            }
            catch (Exception e)
            {
                // A thrown exception always leaves ensureStatus false, even when it was raised
                // after the copy succeeded.
                ensureStatus = false;

                if (LogEvent.dorlelioDicomCodec.IsOn)
                {
                    Log.LogStackTrace(LogEvent.dorlelioDicomCodec, e);
                }

                // Only the exception type name reaches the failure message; the stack trace goes
                // to the codec log when that log is on.
                failReason = e.GetType().FullName;
            }

            // The attribute is added only after everything succeeded, so a failure never leaves a
            // half-initialised attribute on the object.
            if (ensureStatus)
            {
                ((IDataObjectModify) dataObjectToModify).AddAttribute(attr);
            }
            else
            {
                // A required failure is always logged as non-recoverable before the throw; an
                // optional one is logged only when converter logging is on.
                if (isRequired)
                {
                    string fail = "Can't ensure presence of tag " + Tag.ToString(requiredTag) + ", " + failReason;

                    Log.LogNonRecoverableError(LogEvent.dorlelioConverter, fail);

                    FailException exception = new FailException(fail);
                    exception.ErrorCode = (int)McsException.ApplicationErrorCode.FailRetry;
                    throw exception;
                }
                else
                {
                    if (LogEvent.dorlelioConverter.isOn)
                    {
                        string warning = "Can't ensure presence of tag " + Tag.ToString(requiredTag) + ", " + failReason;

                        Log.LogInfo(LogEvent.dorlelioConverter, warning);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike EnsureAttribute, this also handles a requiredTag that is present with a null
        /// value, overwriting that value from fromTagFallBack.
        /// </summary>
        private void EnsureAttributeHasValue(IDataObject dataObjectToModify, uint requiredTag, uint fromTagFallBack, bool isRequired)
        {
            // A non-null value is kept as it is, so an existing value is never replaced by the
            // fallback.
            if (DAIUtil.GetAttributeValue(dataObjectToModify, requiredTag) != null)
            {
                return;
            }

            bool ensureStatus = false;
            string failReason = null;

            // The failure reason is built only when it will be thrown or logged. With isRequired
            // false and logging off it stays null and nothing happens.
            if (DAIUtil.GetAttributeValue(dataObjectToModify, fromTagFallBack) == null)
            {
                if (isRequired ||
                    LogEvent.dorlelioConverter.isOn)
                {
                    failReason = "Can't derive required tag " + Tag.ToString(requiredTag) + " from " + Tag.ToString(fromTagFallBack);
                }
            }
            else
            {
                try
                {
                    // A null attribute means the tag is absent, so EnsureAttribute can add it;
                    // otherwise the tag is present with an empty value.
                    IDataAttribute attr = DAIUtil.GetAttribute(dataObjectToModify, requiredTag);

                    if (attr == null)
                    {
                        // EnsureAttribute already throws or logs its own failure, so ensureStatus
                        // is set to true here to avoid a second report.
                        EnsureAttribute(dataObjectToModify, requiredTag, fromTagFallBack, isRequired);
                        ensureStatus = true;
                    }
                    else
                    {
                        // The fallback attribute is non-null here because its value was found
                        // non-null above.
                        IDataAttribute checkAttr = DAIUtil.GetAttribute(dataObjectToModify, fromTagFallBack);

                        // The value is copied only when both attributes share a DORLELIO
                        // representation. A mismatch fails, or only logs when not required.
                        if (checkAttr.DORLELIORepresentation == attr.DORLELIORepresentation)
                        {
                            IDataAttribute tempAttr = DataItemsFactoryUtil.CreateIDataAttribute(DataItemsFactoryUtil.DicomContext);

                            tempAttr.InitFrom(checkAttr);
                            ((IDataAttributeModifyValue) attr).Value = tempAttr.Value;

                            ensureStatus = true;
                        }
                        else
                        {
                            failReason = "DORLELIO representations don't match.";
                        }
                    }
                }
                catch (Exception e)
                {
                    ensureStatus = false;
                    failReason = e.GetType().FullName;

                    if (LogEvent.dorlelioDicomCodec.IsOn)
                    {
                        Log.LogStackTrace(LogEvent.dorlelioDicomCodec, e);
                    }
                }
            }

            // A failure is reported the same way as in EnsureAttribute: thrown with FailRetry when
            // required, otherwise logged only when converter logging is on.
            if (!ensureStatus)
            {
                if (isRequired)
                {
                    string fail = "Can't ensure required tag has value: " + failReason;

                    Log.LogNonRecoverableError(LogEvent.dorlelioConverter, fail);

                    FailException exception = new FailException(fail);
                    exception.ErrorCode = (int)McsException.ApplicationErrorCode.FailRetry;
                    throw exception;
                }
                else
                {
                    if (LogEvent.dorlelioConverter.isOn)
                    {
                        string warning = "Can't ensure required tag has value: " + failReason;

                        Log.LogInfo(LogEvent.dorlelioConverter, warning);
                    }
                }
            }
        }

        /// <summary>
        /// Within the first item of (0x0008,0x1111), the Referenced SOP Instance UID
        /// (0x0008,0x1155) is renamed to SOP Instance UID (0x0008,0x0018) and the Referenced SOP
        /// Class UID (0x0008,0x1150) to SOP Class UID (0x0008,0x0016).
        /// </summary>
        private void ConvertReferencedStudyComponentSequence(IDataObject dataObjectIn)
        {
            IDataObject[] referencedStudyComponents = DAIUtil.GetDataObjectArrayValue(dataObjectIn, Tag.ToTag(0x8, 0x1111));

            if (referencedStudyComponents != null &&
                referencedStudyComponents.Length > 0)
            {
                // Later items of the sequence are left unchanged; a null first item skips the
                // whole step.
                IDataObject temp = referencedStudyComponents[0];

                if (temp != null)
                {
                    ChangeDataAttributeTag(temp, Tag.ToTag(0x8, 0x1155), Tag.ToTag(0x8, 0x18));
                    ChangeDataAttributeTag(temp, Tag.ToTag(0x8, 0x1150), Tag.ToTag(0x8, 0x16));
                }
            }
        }

        /// <summary>
        /// Works out the series type name from the SOP class and writes it to (0x2001,0x106E). The
        /// name comes from the parent of the data object type the dictionary maps the class to; the
        /// result is cached per class.
        /// </summary>
        private void ConvertSeries(IDataObject tmpDataObject)
        {
            uint seriesTypeTag = Tag.ToTag(0x2001, 0x106E);
            string piimSeries = "GeneralSeries";

            string sopClass = DAIUtil.GetStringValue(tmpDataObject, Tag.ToTag(0x08, 0x16));

            if (sopClass != null)
            {
                bool known = false;
                // On a miss, TryGetValue sets piimSeries to null, overwriting the "GeneralSeries"
                // default; the empty check below restores it.
                known = sopClassToPiimSeries.TryGetValue(sopClass, out piimSeries);

                // The dictionary mapping is tried only when a dictionary is set and implements
                // ISopTypeMapping; otherwise the class falls back to "GeneralSeries".
                if (!known &&
                    dataDictForNormalized is ISopTypeMapping)
                {
                    ISopTypeMapping mapper = (ISopTypeMapping) dataDictForNormalized;
                    string dataType = mapper.SopClassUIDToDataObjectType(sopClass);

                    if (dataType != null)
                    {
                        IDataObjectTypeDefinition def = dataDictForNormalized.GetObjectTypeDefinition(dataType);

                        if (def != null)
                        {
                            // A type without a parent leaves piimSeries null and no cache entry is
                            // written here; the fallback below then caches "GeneralSeries" for
                            // that class.
                            IDataObjectTypeDefinition parentDef = def.Parent;

                            if (parentDef != null)
                            {
                                piimSeries = parentDef.Name;

                                // Caching here means later objects of the same class skip the
                                // dictionary lookup.
                                sopClassToPiimSeries[sopClass] = piimSeries;
                            }
                        }
                    }
                }
            }
            else
            {
                string temp =
                    "Tag: " + Tag.ToString(Tag.ToTag(0x08, 0x16)) + " not found to determine SeriesType: " + Tag.ToString(seriesTypeTag);

                Log.LogWarning(LogEvent.dorlelioConverter, temp);
            }

            // Catches both a cached empty name and the null left by a cache miss. For example, an
            // unknown class with no dictionary becomes "GeneralSeries" and is cached as such.
            if (String.IsNullOrEmpty(piimSeries))
            {
                piimSeries = "GeneralSeries";

                if (sopClass != null)
                {
                    sopClassToPiimSeries[sopClass] = piimSeries;
                }
            }

            // Written even when the SOP class is missing, in which case the value is
            // "GeneralSeries".
            DataItemsFactoryUtil.SetIString((IDataObjectWriteAccess)tmpDataObject, seriesTypeTag, piimSeries);
        }

        /// <summary>
        /// Moves the DICOM display shutter attributes of a presentation state into a new
        /// DisplayShutter item stored under (0x2001,0x1069). The step runs only when Shutter Shape
        /// (0x0018,0x1600) is present and the SOP class is the one compared below.
        /// </summary>
        private void ConvertDisplayShutter(IDataObject tmpDataObject)
        {
            if (!tmpDataObject.HasAttribute(Tag.ToTag(0x0018, 0x1600)))
            {
                return;
            }

            string sopClassUid = DAIUtil.GetStringValue(tmpDataObject, Tag.ToTag(0x08, 0x16));
            // The ordinal, case-sensitive comparison of UID strings is done with the invariant
            // culture; a null UID compares unequal, so the method returns.
            if (String.Compare(sopClassUid, "1.2.840.10008.5.1.4.1.1.11.1", false, CultureInfo.InvariantCulture) != 0)
            {
                return;
            }

            try
            {
                // Get the shutter values, it is a multivalue with at most 3 shapes

                string[] shutterValue = ((IDataObjectReadAccess) tmpDataObject).GetString(Tag.ToTag(0x18, 0x1600));
                if (shutterValue != null &&
                    shutterValue.Length > 0)
                {
                    // Shutter Shape is multi-valued with at most three shapes. For example,
                    // "RECTANGULAR\CIRCULAR" has two values and passes, while four values fail
                    // with FailRetry.
                    if (shutterValue.Length > 3)
                    {
                        string temp = "Too many shutter shapes in DICOM object";

                        Log.LogNonRecoverableError(LogEvent.dorlelioConverter, temp);

                        FailException exception = new FailException(temp);
                        exception.ErrorCode = (int) McsException.ApplicationErrorCode.FailRetry;
                        throw exception;
                    }

                    // The new item is created with a null dictionary in the "DICOM" context.
                    IDataObject imageProcessingProperties = DataItemsFactoryUtil.CreateDataObject(
                        "DisplayShutter", null, "DICOM");

                    // Nine shutter attributes are moved, so they no longer remain on the top-level
                    // composite; a missing one may raise NotPresentException, which the outer
                    // catch swallows.
                    DAIUpdateUtil.MoveDataAttribute(Tag.ToTag(0x18, 0x1600), tmpDataObject, imageProcessingProperties);

                    DAIUpdateUtil.MoveDataAttribute(Tag.ToTag(0x18, 0x1622), tmpDataObject, imageProcessingProperties);
                    DAIUpdateUtil.MoveDataAttribute(Tag.ToTag(0x18, 0x1602), tmpDataObject, imageProcessingProperties);
                    DAIUpdateUtil.MoveDataAttribute(Tag.ToTag(0x18, 0x1604), tmpDataObject, imageProcessingProperties);
                    DAIUpdateUtil.MoveDataAttribute(Tag.ToTag(0x18, 0x1606), tmpDataObject, imageProcessingProperties);
                    DAIUpdateUtil.MoveDataAttribute(Tag.ToTag(0x18, 0x1608), tmpDataObject, imageProcessingProperties);
                    DAIUpdateUtil.MoveDataAttribute(Tag.ToTag(0x18, 0x1610), tmpDataObject, imageProcessingProperties);
                    DAIUpdateUtil.MoveDataAttribute(Tag.ToTag(0x18, 0x1612), tmpDataObject, imageProcessingProperties);
                    DAIUpdateUtil.MoveDataAttribute(Tag.ToTag(0x18, 0x1620), tmpDataObject, imageProcessingProperties);

                    // The overlay group number is reduced to its low byte and stored as the plane
                    // ID. For example, 0x6002 becomes 2.
                    if (tmpDataObject.HasAttribute(Tag.ToTag(0x18, 0x1623)))
                    {
                        try
                        {
                            // The read happens before the removal so the value is not lost.
                            ushort overlayPlaneID = DAIUtil.GetUInt16Value(tmpDataObject, Tag.ToTag(0x18, 0x1623));

                            // Remove the old attribute, this is initialized to zero (dicomexport -> remove overlay if present)

                            ((IDataObjectWriteAccess) tmpDataObject).RemoveTag(Tag.ToTag(0x18, 0x1623));

                            // The mask keeps only the low byte of the 16-bit group number.
                            DataItemsFactoryUtil.SetIInt32((IDataObjectWriteAccess) imageProcessingProperties,
                                                           Tag.ToTag(0x2001, 0x1051), overlayPlaneID & 0xFF);
                        }
                        catch (Exception e)
                        {
                            string temp = "Error setting overlay plane id for shutter, " +
                                "Caught Exception : " + e.GetType().FullName;

                            Log.LogNonRecoverableError(LogEvent.dorlelioConverter, temp, e);

                            throw new FailException(temp, e, (int) McsException.ApplicationErrorCode.FailRetry);
                        }
                    }

                    // The shutter item is attached as a one-element sequence.
                    IDataObject[] obj = {imageProcessingProperties};
                    ((IDataObjectWriteAccess) tmpDataObject).SetDataObject(Tag.ToTag(0x2001, 0x1069), 20, 17, obj);
                }
            }
            catch (NotPresentException)
            {
                // Not Present in Composite, nothing to do
            }
        }

        /// <summary>
        /// Context 1 treats the object as a multi-frame image: it defaults Number of Frames to 1,
        /// rejects zero frames and then lists the frame index pointers. Context 2 converts every
        /// single-frame image held under (0x1001,0x100E).
        /// </summary>
        private void ConvertMultiFrameComposite(IDataObject dataObject)
        {
            if (converterContext == 1)
            {
                if (LogEvent.dorlelioConverter.isOn)
                {
                    Log.LogInfo(LogEvent.dorlelioConverter, "Converting DICOM Composite in MFImage Context");
                }

                uint timeSliceIndex = Tag.ToTag(0x0028, 0x0008);

                // A missing Number of Frames (0x0028,0x0008) means one frame, so a single-frame
                // object still passes through the multi-frame path.
                if (!dataObject.HasAttribute(timeSliceIndex))
                {
                    int noOfTimeSlices = 1;

                    DataItemsFactoryUtil.SetIInt32((IDataObjectWriteAccess)dataObject, timeSliceIndex, noOfTimeSlices);
                }
                else
                {
                    // Zero frames fails with FailRetry; any other value, including a negative one,
                    // is accepted here.
                    int noOfFrames = DAIUtil.GetIntegerValue(dataObject, timeSliceIndex);

                    if (noOfFrames == 0)
                    {
                        FailException exception = new FailException("The MF image contains zero frames");
                        exception.ErrorCode = (int)McsException.ApplicationErrorCode.FailRetry;
                        throw exception;
                    }
                }

                // Runs in both branches above, after the frame count is known to be present.
                CreateFrameIndexPointer(dataObject);
            }
            else if (converterContext == 2)
            {
                if (LogEvent.dorlelioConverter.isOn)
                {
                    Log.LogInfo(LogEvent.dorlelioConverter, "Converting DICOM Composite in Convert2MFImage Context");
                }

                // This is the same tag that exempts the container from the pixel data check in
                // CheckDataObjectValidity.
                uint sfImageArrayTag = Tag.ToTag(0x1001, 0x100E);

                if (dataObject.HasAttribute(sfImageArrayTag))
                {
                    // sfImages is dereferenced without a null check, so a present tag with a null
                    // array would throw.
                    IDataObject[] sfImages = DAIUtil.GetDataObjectArrayValue(dataObject, sfImageArrayTag);
                    int noOfSfImages = sfImages.Length;

                    // Each converted image is stored back into its array slot in order, so index i
                    // still refers to the same single frame.
                    for (int i = 0; i < noOfSfImages; i++)
                    {
                        IDataObject dataObjectIn = sfImages[i];

                        dataObjectIn = ConvertSFImage(dataObjectIn);

                        sfImages[i] = dataObjectIn;
                    }
                }
            }
        }

        /// <summary>
        /// Converts a single frame with the same repeating-group and pixel steps as the full path,
        /// skipping the identity, series and presentation steps.
        /// </summary>
        private IDataObject ConvertSFImage(IDataObject dataObjectIn)
        {
            if (LogEvent.dorlelioConverter.isOn)
            {
                Log.LogInfo(LogEvent.dorlelioConverter, "Converting DICOM SF IMAGE to PIIM-compliant-Image.");
            }

            // Runs regardless of allowConvertRepeatingGroups, which gates only PartialConvert.
            ConvertRepeatingGroups(dataObjectIn);

            // An image without pixel data skips the converter; an image with pixel data but an
            // incomplete pixel module throws.
            if (convertDICOMPixelData &&
                ValidateDICOMImagePixelModule(dataObjectIn))
            {
                if (pixelConverter == null)
                {
                    pixelConverter =
                        (IConversion)Broker.GetBroker("DICOM").CreateInstance("IDICOM2PIIMPixelConverter");
                }

                dataObjectIn = pixelConverter.Convert(dataObjectIn);
            }

            return dataObjectIn;
        }

        #region Modality Transformation Methods

        /// <summary>
        /// This method moves the DICOM spatial transformation attributes found in the Presentation State object
        /// to a new PIIM SpatialTransformation.
        /// </summary>
        /// <param name="dataObjectIn">DICOM Presentation State composite</param>
        private void ConvertSpatialTransformation(IDataObject dataObjectIn)
        {
            // Moves Image Rotation (0x0070,0x0042) and Image Horizontal Flip (0x0070,0x0041) into
            // a SpatialTransformation item under (0x2001,0x106A).
            try
            {
                // The flip is moved only when rotation is present; a flip without a rotation stays
                // on the presentation state.
                if (dataObjectIn.HasAttribute(Tag.ToTag(0x0070, 0x0042)))
                {
                    IDataObject spatialTransformation = DataItemsFactoryUtil.CreateDataObject(
                        "SpatialTransformation", null, "DICOM");

                    DAIUpdateUtil.MoveDataAttribute(
                        Tag.ToTag(0x0070, 0x0042), dataObjectIn, spatialTransformation);

                    DAIUpdateUtil.MoveDataAttribute(
                        Tag.ToTag(0x0070, 0x0041), dataObjectIn, spatialTransformation);

                    IDataObject[] obj = {spatialTransformation};
                    ((IDataObjectWriteAccess) dataObjectIn).SetDataObject(Tag.ToTag(0x2001, 0x106A), 20, 17, obj);
                }
            }
            catch (NotPresentException)
            {
                // Object is not present in PS, nothing to do.
            }
        }

        /// <summary>
        /// This method creates the PIIM GLTrafo sequence based on the DICOM  Modality LUT Attribute exists in the Presentation State Composite.
        /// If the mapping is linear, the DICOM object consists of rescale slope and intercept. The Nonlinear mapping consists of the Nonlinear LUT Sequence
        /// </summary>
        /// <param name="dataObjectIn">DICOM Presentation State Composite</param>
        private void CreateModalityGLTrafoSequence(IDataObject dataObjectIn)
        {
            // A linear mapping takes priority: when Rescale Intercept (0x0028,0x1052) exists, the
            // Modality LUT Sequence is not looked at even if present.
            try
            {
                // Rescale intercept, slope (0x0028,0x1053) and type (0x0028,0x1054) move together
                // into one item tagged "LINEARMODALITY".
                if (dataObjectIn.HasAttribute(Tag.ToTag(0x0028, 0x1052)))
                {
                    IDataObject linearModalityGLTrafo = DataItemsFactoryUtil.CreateDataObject(
                        "LinearModalityGLTrafo", null, "DICOM");

                    DAIUpdateUtil.MoveDataAttribute(
                        Tag.ToTag(0x0028, 0x1052), dataObjectIn, linearModalityGLTrafo);

                    DAIUpdateUtil.MoveDataAttribute(
                        Tag.ToTag(0x0028, 0x1053), dataObjectIn, linearModalityGLTrafo);

                    DAIUpdateUtil.MoveDataAttribute(
                        Tag.ToTag(0x0028, 0x1054), dataObjectIn, linearModalityGLTrafo);

                    DataItemsFactoryUtil.SetIString((IDataObjectWriteAccess)linearModalityGLTrafo, Tag.ToTag(0x2001, 0x1077), "LINEARMODALITY");

                    IDataObject[] obj = {linearModalityGLTrafo};
                    ((IDataObjectWriteAccess) dataObjectIn).SetDataObject(Tag.ToTag(0x2001, 0x1068), 20, 17, obj);
                }
                else if (dataObjectIn.HasAttribute(Tag.ToTag(0x0028, 0x3000)))
                {
                    // The Modality LUT Sequence (0x0028,0x3000) moves into an item tagged
                    // "NL_MODALITY"; both branches write the single item under (0x2001,0x1068).
                    IDataObject nonLinearModalityGLTrafo = DataItemsFactoryUtil.CreateDataObject(
                        "NonLinearModalityGLTrafo", null, "DICOM");

                    DAIUpdateUtil.MoveDataAttribute(
                        Tag.ToTag(0x0028, 0x3000), dataObjectIn, nonLinearModalityGLTrafo);

                    DataItemsFactoryUtil.SetIString(
                        (IDataObjectWriteAccess) nonLinearModalityGLTrafo, Tag.ToTag(0x2001, 0x1077), "NL_MODALITY");

                    IDataObject[] obj = {nonLinearModalityGLTrafo};
                    ((IDataObjectWriteAccess) dataObjectIn).SetDataObject(Tag.ToTag(0x2001, 0x1068), 20, 17, obj);
                }
            }
            catch (NotPresentException)
            {
                // Not Present in Composite, nothing to do
            }
        }

        /// <summary>
        /// This method determines the presentation type from the presence of either the linear-vioi or the nonlinear vioi sequence.
        /// The VOI transformation sequence contains a list of VOIGLTrafos. The dataobject or the dataobjects of the type 
        /// Linear or Nonlinear vioi should be converted to appropriet data objects respectively (based on DICOM.def to PIIM.def)
        /// </summary>
        /// <param name="tmpDataObject">DICOM Presenation State composite</param>
        private void ConvertGLTrafo(IDataObject tmpDataObject)
        {
            // The same private tag marks both the overall presentation type on the composite and
            // the type of each VOI item.
            uint voiApplicableTypeTag = Tag.ToTag(0x2001, 0x1077);

            // (0x2050,0x0020) wins over (0x2050,0x0010); with neither present, no presentation
            // type is written.
            if (tmpDataObject.HasAttribute(Tag.ToTag(0x2050, 0x0020)))
            {
                DataItemsFactoryUtil.SetIString(
                    (IDataObjectWriteAccess) tmpDataObject, voiApplicableTypeTag, "L_PRESENTATION");
            }
            else if (tmpDataObject.HasAttribute(Tag.ToTag(0x2050, 0x0010)))
            {
                DataItemsFactoryUtil.SetIString(
                    (IDataObjectWriteAccess) tmpDataObject, voiApplicableTypeTag, "NL_PRESENTATION");
            }

            // Handling for multiple VOI transformations present  - the GLTrafo for either Linear VOI or 
            // Nonlinear VOI should be changed to LInearVOIGLTrafo or NonLinearVOIGLTrafo

            if (tmpDataObject.HasAttribute(Tag.ToTag(0x0028, 0x3110)))
            {
                // Each item of the VOI LUT sequence (0x0028,0x3110) is classified: Window Center
                // (0x0028,0x1050) makes it linear, a VOI LUT Sequence (0x0028,0x3010) makes it
                // non-linear, and neither throws.
                IDataObject[] voiGLTrafoObject = DAIUtil.GetDataObjectArrayValue(
                    tmpDataObject, Tag.ToTag(0x0028, 0x3110));

                // A present tag with a null array gives zero items, so the loops do nothing.
                int numVOIGLTrafo = 0;

                if (voiGLTrafoObject != null)
                {
                    numVOIGLTrafo = voiGLTrafoObject.Length;
                }

                // Set when any item cannot be retyped in place; the whole sequence is then rebuilt
                // below.
                bool changeVOIGLTrafoSequence = false;

                // Linear is tested first, so an item carrying both a window center and a VOI LUT
                // becomes linear.
                for (int voiIndex = 0; voiIndex < numVOIGLTrafo; voiIndex++)
                {
                    IDataObject cComposite = voiGLTrafoObject[voiIndex];

                    if (cComposite.HasAttribute(Tag.ToTag(0x0028, 0x1050)))
                    {
                        DataItemsFactoryUtil.SetIString(
                            (IDataObjectWriteAccess) cComposite, voiApplicableTypeTag, "LINEARVOI");

                        // Items exposing IPkgDataObject are retyped in place and need no copy.
                        IPkgDataObject cCompositePkg = cComposite as IPkgDataObject;

                        if (cCompositePkg != null)
                        {
                            cCompositePkg.Type = "LinearVOIGLTrafo";
                        }
                        else
                        {
                            // The type tag was already written onto the old item, so it is carried
                            // into the rebuilt item by MoveAllAttributes.
                            changeVOIGLTrafoSequence = true;
                        }
                    }
                    else if (cComposite.HasAttribute(Tag.ToTag(0x0028, 0x3010)))
                    {
                        DataItemsFactoryUtil.SetIString(
                            (IDataObjectWriteAccess) cComposite, voiApplicableTypeTag, "NONLINEARVOI");

                        IPkgDataObject cCompositePkg = cComposite as IPkgDataObject;

                        if (cCompositePkg != null)
                        {
                            cCompositePkg.Type = "NonLinearVOIGLTrafo";
                        }
                        else
                        {
                            changeVOIGLTrafoSequence = true;
                        }
                    }
                    else
                    {
                        // An unclassifiable item aborts the whole conversion with FailRetry,
                        // leaving items already processed retyped.
                        string temp = "Error determining VOIGLTrafo type";

                        Log.LogNonRecoverableError(LogEvent.dorlelioConverter, temp);

                        FailException exception = new FailException(temp);
                        exception.ErrorCode = (int) McsException.ApplicationErrorCode.FailRetry;

                        changeVOIGLTrafoSequence = false;

                        throw exception;
                    }
                }

                // Only reached if every item was classified, so each slot of the new array is
                // filled.
                if (changeVOIGLTrafoSequence)
                {
                    // In the rebuild, retyped items are also replaced, because the loop rebuilds
                    // every item and not only the ones that failed.
                    IDataObject[] dataObjects = new IDataObject[numVOIGLTrafo];

                    for (int voiIndex = 0; voiIndex < numVOIGLTrafo; voiIndex++)
                    {
                        IDataObject cComposite = voiGLTrafoObject[voiIndex];
                        if (cComposite.HasAttribute(Tag.ToTag(0x0028, 0x1050)))
                        {
                            IDataObject vOIGLTrafo = DataItemsFactoryUtil.CreateDataObject(
                                "LinearVOIGLTrafo", null, "DICOM");

                            // All attributes leave the old item, so the old items end up empty.
                            DAIUpdateUtil.MoveAllAttributes(cComposite, vOIGLTrafo);

                            dataObjects[voiIndex] = vOIGLTrafo;
                        }
                        else if (cComposite.HasAttribute(Tag.ToTag(0x0028, 0x3010)))
                        {
                            IDataObject vOIGLTrafo = DataItemsFactoryUtil.CreateDataObject(
                                "NonLinearVOIGLTrafo", null, "DICOM");

                            DAIUpdateUtil.MoveAllAttributes(cComposite, vOIGLTrafo);

                            dataObjects[voiIndex] = vOIGLTrafo;
                        }
                    }

                    // The rebuilt array replaces the sequence on the composite.
                    DAIUtil.SetDataObjectArrayValue(tmpDataObject, Tag.ToTag(0x0028, 0x3110), dataObjects);
                }
            }
        }

        #endregion Modality transformatione methods

        #region Util methods

        /// <summary>
        /// Writes to (0x2001,0x10D0) the list of frame index pointer tags present on the object,
        /// but only when the object's dictionary type defines that attribute.
        /// </summary>
        private void CreateFrameIndexPointer(IDataObject dataObject)
        {
            IDataObjectTypeDefinition objectTypeDefinition = null;

            string sopClassUID = DAIUtil.GetStringValue(dataObject, Tag.ToTag(0x08, 0x16));

            // Get the PIIM datatype from the SOPClass, using the information model
            string dataType = ((ISopTypeMapping) dataDictForNormalized).SopClassUIDToDataObjectType(sopClassUID);

            // A dictionary miss becomes a FailException wrapping the NotPresentException, with no
            // error code set.
            try
            {
                objectTypeDefinition = dataDictForNormalized.GetObjectTypeDefinition(dataType);
            }
            catch (NotPresentException e)
            {
                throw new FailException("createFrameIndexPointer", (Exception) e);
            }

            // objectTypeDefinition is dereferenced directly, so a lookup that returns null instead
            // of throwing would fail here.
            if (objectTypeDefinition.HasAttributeDefinition(Tag.ToTag(0x2001, 0x10D0)))
            {
                ArrayList uidPresentTagList = new ArrayList(10);

                // Tags are collected in table order. For example, an object with only
                // (0x0054,0x0010) and (0x0054,0x0080) gets those two, in that order.
                for (int index = 0; index < frameIndexPointerTags.Length; index++)
                {
                    if (dataObject.HasAttribute(frameIndexPointerTags[index]))
                    {
                        uidPresentTagList.Add(frameIndexPointerTags[index]);
                    }
                }

                // The pointer array may be empty when none of the tags are present; it is still
                // written.
                uint[] pointers = new uint[uidPresentTagList.Count];
                for (int i = 0; i < pointers.Length; i++)
                {
                    pointers[i] = (uint) uidPresentTagList[i];
                }

                DataItemsFactoryUtil.SetIUInt32Array((IDataObjectWriteAccess) dataObject, Tag.ToTag(0x2001, 0x10D0), pointers);
            }
        }

        #endregion

        #region Mixing Methods

        /// <summary>
        /// Reads the subtraction-active value and removes it from the composite, so the value is
        /// consumed once; a missing tag gives "NO".
        /// </summary>
        internal virtual string GetPSSubtractionActiveValue(IDataObject tmpDataObject)
        {
            string psSubtractionActiveValue;
            uint psSubtractionActiveTag = Tag.ToTag(0x2001, 0x1026);

            if (tmpDataObject.HasAttribute(psSubtractionActiveTag))
            {
                // A present tag can still yield a null value, which is returned as null rather
                // than "NO".
                psSubtractionActiveValue = DAIUtil.GetStringValue(tmpDataObject, psSubtractionActiveTag);

                if (tmpDataObject.HasAttribute(psSubtractionActiveTag))
                {
                    ((IDataObjectWriteAccess) tmpDataObject).RemoveTag(psSubtractionActiveTag);
                }
            }
            else
            {
                // The default used by ConvertMixing for subtraction items when the presentation
                // state carries no setting.
                psSubtractionActiveValue = "NO";
            }
            return psSubtractionActiveValue;
        }

        /// <returns>true if it is of Log/Lin subtraction type. False, otherwise</returns>
        internal virtual bool IsOfKindSubtraction(IDataObject mixingObject)
        {
            // The comparison ignores case, so "log", "Lin" and "LOG" all count as subtraction; a
            // null value matches neither.
            string mixingMethodValue = DAIUtil.GetStringValue(mixingObject, Tag.ToTag(0x2001, 0x1037));

            if (String.Compare(mixingMethodValue, "LOG", true, CultureInfo.InvariantCulture) == 0 ||
                String.Compare(mixingMethodValue, "LIN", true, CultureInfo.InvariantCulture) == 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Pushes the presentation state's subtraction-active setting down into each
        /// subtraction-type mixing item under (0x2001,0x106F) that does not already carry one.
        /// </summary>
        private void ConvertMixing(IDataObject tmpDataObject)
        {
            // The setting is read and removed only when mixing items exist as an attribute, even
            // if the array turns out empty.
            if (tmpDataObject.HasAttribute(Tag.ToTag(0x2001, 0x106F)))
            {
                // Read PSSubtractionActive value
                string psSubtractionActive = GetPSSubtractionActiveValue(tmpDataObject);

                // Load Mixing Objects
                IDataObject[] mixingObjects = null;
                // An empty or null array returns early, after the top-level setting has already
                // been removed.
                IDataObject[] mixObjTemp = DAIUtil.GetDataObjectArrayValue(tmpDataObject, Tag.ToTag(0x2001, 0x106F));
                if (mixObjTemp != null)
                {
                    int noOfMixingObjects = mixObjTemp.Length;
                    if (noOfMixingObjects > 0)
                    {
                        mixingObjects = new IDataObject[noOfMixingObjects];
                        // CopyTo copies only the references, so writes below still reach the items
                        // in the sequence.
                        mixObjTemp.CopyTo(mixingObjects, 0);
                    }
                }

                // if there are no mixing objects, return.
                if (mixingObjects == null)
                {
                    return;
                }

                for (int index = 0; index < mixingObjects.Length; index++)
                {
                    // An item's own setting is never overwritten; non-subtraction items are left
                    // without one.
                    if (IsOfKindSubtraction(mixingObjects[index]) &&
                        !(mixingObjects[index]).HasAttribute(Tag.ToTag(0x2001, 0x1026)))
                    {
                        // Set PSSubtractionActive value to Subtraction mixing object
                        DataItemsFactoryUtil.SetIString(
                            (IDataObjectWriteAccess)mixingObjects[index], Tag.ToTag(0x2001, 0x1026), psSubtractionActive);
                    }
                }
            }
        }

        #endregion

        #region Graphic Annotation methods

        /// <summary>
        /// Within every graphic annotation item, graphic and text colours gain an opaque alpha
        /// byte, and a missing graphic layer order is filled from the item's position.
        /// </summary>
        private void ConvertGraphicAnnotation(IDataObject tmpDataObject)
        {
            IDataObject[] graphicAnnotationObjects =
                DAIUtil.GetDataObjectArrayValue(tmpDataObject, DicomPresentationStateTags.GRAPHIC_ANNOTATION_SEQUENCE);

            int numGraphicAnnotation = 0;
            if (graphicAnnotationObjects != null)
            {
                numGraphicAnnotation = graphicAnnotationObjects.Length;
            }

            // The counter is a short, which also becomes the layer order value.
            for (short count = 0; count < numGraphicAnnotation; count++)
            {
                IDataObject graphicAnnotationObject = graphicAnnotationObjects[count];

                IDataObject[] graphicObjects;

                // Graphic objects are preferred: an annotation holding both sequences has only its
                // graphic colours converted.
                if (graphicAnnotationObject.HasAttribute(DicomPresentationStateTags.GRAPHIC_OBJECT_SEQUENCE))
                {
                    graphicObjects = DAIUtil.GetDataObjectArrayValue(
                        graphicAnnotationObject, DicomPresentationStateTags.GRAPHIC_OBJECT_SEQUENCE);

                    if (graphicObjects != null)
                    {
                        for (int index = 0; index < graphicObjects.Length; index++)
                        {
                            ConvertRGB2ARGB(graphicObjects[index], Tag.ToTag(0x0070, 0x0231)); // Graphic Group Color
                            ConvertRGB2ARGB(graphicObjects[index], Tag.ToTag(0x0070, 0x001D)); // Graphic Color
                        }
                    }
                }
                else if (graphicAnnotationObject.HasAttribute(DicomPresentationStateTags.TEXT_OBJECT_SEQUENCE))
                {
                    graphicObjects = DAIUtil.GetDataObjectArrayValue(
                        graphicAnnotationObject, DicomPresentationStateTags.TEXT_OBJECT_SEQUENCE);

                    if (graphicObjects != null)
                    {
                        for (int index = 0, count2 = graphicObjects.Length; index < count2; index++)
                        {
                            ConvertRGB2ARGB(graphicObjects[index], Tag.ToTag(0x0070, 0x0241)); // Bounding Box Text Colour
                            ConvertRGB2ARGB(graphicObjects[index], Tag.ToTag(0x0070, 0x0243)); // Anchor Point Colour
                        }
                    }
                }

                // check reports whether a layer order value was found; only when it is not found
                // is a value written.
                bool check = false;

                DAIUtil.GetInt16Value(
                    graphicAnnotationObject, DicomPresentationStateTags.GRAPHIC_LAYER_ORDER, ref check);

                // Layer order is one-based from the item position. For example, the third
                // annotation gets 3 when it has no order of its own.
                if (!check)
                {
                    DataItemsFactoryUtil.SetIInt16(
                        (IDataObjectWriteAccess) graphicAnnotationObject, DicomPresentationStateTags.GRAPHIC_LAYER_ORDER, (short) (count + 1));
                }
            }
        }

        /// <summary>
        /// Turns a 0x00RRGGBB colour into 0xFFRRGGBB by adding a fully opaque alpha byte, leaving
        /// values that already have alpha unchanged.
        /// </summary>
        private void ConvertRGB2ARGB(IDataObject dataObject, uint tag)
        {
            if (dataObject.HasAttribute(tag))
            {
                uint val = DAIUtil.GetUInt32Value(dataObject, tag);

                // Only the top byte is tested. For example, 0x00FF8000 has alpha 0 and becomes
                // 0xFFFF8000, while 0x80FF8000 is kept.
                uint alpha = val & 0xff000000;

                // The rewrite happens only when alpha was zero, so an object is not touched when
                // nothing changes.
                if (alpha == 0)
                {
                    val |= 0xff000000;

                    ((IDataObjectWriteAccess) dataObject).SetUInt32(tag, 7, 22, new[] {val});
                }
            }
        }

        #endregion

        /// <summary>
        /// This method adds a container object to hold repeating group DataObjects.
        /// </summary>
        /// <param name="compositeObject"></param>  
        private void ConvertRepeatingGroups(IDataObject compositeObject)
        {
            // Moves each curve and overlay repeating-group attribute into one data object per
            // group, keyed by group number. The groups are then written as the sequences
            // (0x9108,0x0009) and (0x9108,0x0008). For presentation composites, curve labels
            // become a graphic layer instead.
            uint[] tags = compositeObject.AttributeTags;
            Hashtable curveGroup = null;
            Hashtable overlayGroup = null;

            // The object's own dictionary is used when it offers one, otherwise the DICOM
            // dictionary; it types the new group objects and the OW override below.
            IGetDataDictionary getDictionary = compositeObject as IGetDataDictionary;
            IDataDictionary dataDictionary = DAIDictionaryUtil.DICOMDictionary;
            if (getDictionary != null)
            {
                dataDictionary = getDictionary.Dictionary;
            }

            // Each tag is processed once; tags outside both group ranges are left untouched.
            for (int index = 0, count = tags.Length; index < count; index++)
            {
                uint key = tags[index];
                // Only the group part decides membership; the element part becomes the tag inside
                // the group object.
                uint key1 = Tag.GetGroup(key);

                IDataObject oneGroup = null;

                // A group qualifies when it is even and between the base and base+60, which gives
                // 31 possible groups. For example, base+4 qualifies and base+3 does not.
                if (key1 >= DicomCurveTags.CurveBaseGroup &&
                    key1 <= DicomCurveTags.CurveBaseGroup + 30 * 2 && 
                    key1 % 2 == 0)
                {
                    if (curveGroup == null)
                    {
                        curveGroup = new Hashtable();
                    }

                    // Later attributes of an already-seen group join the same object.
                    if (curveGroup.ContainsKey(key1))
                    {
                        oneGroup = (IDataObject) curveGroup[key1];
                    }
                    else
                    {
                        // Presentation composites never add entries to curveGroup, so every
                        // curve-group tag reaches this branch.
                        if (compositeObject.IsKindOfType(DataObjectType.PRESENTATION_COMPOSITE))
                        {
                            // Once CURVES has been removed, the remaining curve-group tags of a
                            // presentation composite take this continue and stay on the composite
                            // unchanged.
                            if (!compositeObject.HasAttribute(DicomCurveTags.CURVES))
                            {
                                continue;
                            }

                            // Only the first label value names the new graphic layer.
                            string[] curveLabel = ((IDataObjectReadAccess)compositeObject).GetString(DicomCurveTags.CURVES);

                            if (curveLabel != null)
                            {
                                // The layer type is set to ADDITIONAL and the layer name to the
                                // curve label.
                                oneGroup = DataItemsFactoryUtil.CreateDataObject(
                                    DataObjectType.GRAPHIC_LAYER, dataDictionary, ObjectIdentifier.DICOMBROKER);

                                DataItemsFactoryUtil.SetIInt32(
                                   (IDataObjectWriteAccess)oneGroup, Tag.ToDORLELIOTag(0x9107, 0x0062), DORLELIOCodes.GraphicLayerType.ADDITIONAL);

                                DataItemsFactoryUtil.SetIString(
                                   (IDataObjectWriteAccess)oneGroup, Tag.ToDORLELIOTag(0x9107, 0x0002), curveLabel[0]);

                                // Existing layers keep their positions and the new layer is
                                // appended. For example, two layers become three with the new one
                                // at index 2.
                                if (compositeObject.HasAttribute(Tag.ToTag(0x7014, 0x0002)))
                                {
                                    IDataObject[] gLayerObjects = DAIUtil.GetDataObjectArrayValue(compositeObject, Tag.ToTag(0x7014, 0x0002));

                                    int numGraphicLayer = 0;

                                    if (gLayerObjects != null)
                                    {
                                        numGraphicLayer = gLayerObjects.Length;
                                    }

                                    IDataObject[] graphicLayerObjects = new IDataObject[numGraphicLayer + 1];

                                    // Copies the existing layers and appends the new layer at the
                                    // end. If the attribute is present but yields null,
                                    // numGraphicLayer stays 0 and nothing is copied.
                                    if (gLayerObjects != null)
                                    {
                                        gLayerObjects.CopyTo(graphicLayerObjects, 0);
                                    }

                                    graphicLayerObjects[numGraphicLayer] = oneGroup;

                                    ((IDataObjectWriteAccess)compositeObject).SetDataObject(Tag.ToTag(0x7014, 0x0002), 20, 17, graphicLayerObjects);
                                }
                                else
                                {
                                    DataItemsFactoryUtil.SetIDataObject(
                                        (IDataObjectWriteAccess)compositeObject, Tag.ToTag(0x7014, 0x0002), oneGroup);
                                }
                            }

                            ((IDataObjectWriteAccess) compositeObject).RemoveTag(DicomCurveTags.CURVES);

                            // Skips the move and removal below, since no curve group object exists
                            // on this path.
                            continue;
                        }
                        else
                        {
                            // The curve object is registered before any attribute is added, so
                            // other tags of the same group find it.
                            oneGroup = DataItemsFactoryUtil.CreateDataObject(
                                DataObjectType.CURVE, dataDictionary, ObjectIdentifier.DICOMBROKER);

                            curveGroup[key1] = oneGroup;

                            // Records the low byte of the group number as the curve identifier.
                            DataItemsFactoryUtil.SetIInt32(
                                (IDataObjectWriteAccess) oneGroup, Tag.ToTag(0x9108, 0x0001), (int) key1 & 0xff);
                        }
                    }

                    // The element stays the same while the group is replaced by the curve mask, so
                    // attributes from every curve group use the same tag inside their own object.
                    uint newKey = Tag.GetTag(DicomCurveTags.CurveTagMask, Tag.GetElement(key));

                    ((IDataObjectAttributeModify) oneGroup).SetAttributeValue(newKey,
                                                                              DAIUtil.GetDORLELIOValueRepresentation(
                                                                                  compositeObject, tags[index]),
                                                                              DAIUtil.GetDicomValueRepresentation(
                                                                                  compositeObject, tags[index]),
                                                                              compositeObject.GetAttributeValue(
                                                                                  tags[index]));

                    ((IDataObjectWriteAccess) compositeObject).RemoveTag(tags[index]);
                }
                else if (key1 >= DicomOverlayTags.OVERLAY_BASE_GROUP &&
                         key1 <= DicomOverlayTags.OVERLAY_BASE_GROUP + 30 * 2 && 
                         key1 % 2 == 0)
                {
                    // Overlays follow the same grouping as curves, without the
                    // presentation-composite special case.
                    if (overlayGroup == null)
                    {
                        overlayGroup = new Hashtable();
                    }

                    if (overlayGroup.ContainsKey(key1))
                    {
                        oneGroup = (IDataObject) overlayGroup[key1];
                    }
                    else
                    {
                        oneGroup = DataItemsFactoryUtil.CreateDataObject(
                            DataObjectType.OVERLAY_PLANE, dataDictionary, ObjectIdentifier.DICOMBROKER);

                        overlayGroup[key1] = oneGroup;

                        // Records the low byte of the overlay group number as the plane
                        // identifier.
                        DataItemsFactoryUtil.SetIInt32(
                            (IDataObjectWriteAccess) oneGroup, Tag.ToDORLELIOTag(0x9111, 0x0001), (int) key1 & 0xff);
                    }

                    // As for curves, the element is kept and the group is replaced by the overlay
                    // mask.
                    uint newKey = Tag.GetTag(DicomOverlayTags.OVERLAY_TAG_MASK, Tag.GetElement(key));

                    int dorlelioVR = DAIUtil.GetDORLELIOValueRepresentation(compositeObject, tags[index]);
                    int dicomVR = DAIUtil.GetDicomValueRepresentation(compositeObject, tags[index]);

                    // For OW attributes the dictionary's own representation is used when it
                    // defines a plain value type (below DATAOBJECT) for the masked tag; otherwise
                    // the stored representations are kept.
                    if (dicomVR == DICOMVR.OW)
                    {
                        IDataAttributeDefinition attrDef = dataDictionary.GetAttributeDefinition(newKey);

                        if (attrDef != null &&
                            attrDef.Representation < PMSVR.DATAOBJECT)
                        {
                            dorlelioVR = attrDef.Representation;
                            dicomVR = attrDef.DICOMRepresentation;
                        }
                    }

                    // Objects without IDataObjectAttributeModify are written through the factory
                    // with the static PIIM-DICOM dictionary.
                    IDataObjectAttributeModify modifyObject = oneGroup as IDataObjectAttributeModify;
                    if (modifyObject != null)
                    {
                        modifyObject.SetAttributeValue(newKey, dorlelioVR, dicomVR, compositeObject.GetAttributeValue(tags[index]));
                    }
                    else
                    {
                        // The representation pair decided above is passed on unchanged.
                        DataItemsFactoryUtil.SetAttribute((IDataObjectWriteAccess) oneGroup, newKey, dorlelioVR, dicomVR,
                                                          compositeObject.GetAttributeValue(tags[index]), 
                                                          null, piimDicomDictionary);
                    }

                    ((IDataObjectWriteAccess) compositeObject).RemoveTag(tags[index]);
                }
            }

            // Groups are packed in ascending group order; a null result (no group seen) writes
            // nothing.
            IDataObject[] curves = CreateDataObjectArrayFromGroupAttributes(
                curveGroup, Tag.ToTag(0x9108, 0x0009), DicomCurveTags.CurveBaseGroup);
            if (curves != null)
            {
                ((IDataObjectWriteAccess) compositeObject).SetDataObject(Tag.ToTag(0x9108, 0x0009), 20, 17, curves);
            }

            // The variable is reused for overlays; like curves, the sequence is written only when
            // at least one group was found.
            curves = CreateDataObjectArrayFromGroupAttributes(
                overlayGroup, Tag.ToTag(0x9108, 0x0008), DicomOverlayTags.OVERLAY_BASE_GROUP);
            if (curves != null)
            {
                ((IDataObjectWriteAccess) compositeObject).SetDataObject(Tag.ToTag(0x9108, 0x0008), 20, 17, curves);
            }
        }

        /// <summary>
        /// Turns a group-number-to-object table into an array ordered by group number. It returns
        /// null for a null or empty table.
        /// </summary>
        private static IDataObject[] CreateDataObjectArrayFromGroupAttributes(
            Hashtable attributesGroup, uint sequenceTag, uint groupTag)
        {
            if (attributesGroup == null)
            {
                return null;
            }

            IDataObject[] setIn = null;

            int groupCount = attributesGroup.Count;
            if (groupCount > 0)
            {
                setIn = new IDataObject[groupCount];
                int filled = 0;
                // The 31 steps match the even groups base to base+60 accepted in
                // ConvertRepeatingGroups. For example, groups base and base+6 give a two-element
                // array with base+6 second, and the scan stops once both are found.
                for (int index = 0; index <= 30 && filled < groupCount; index++)
                {
                    // Groups are scanned by group number in steps of two, starting at the base
                    // group, and the present ones are packed in ascending group order.
                    uint key = (uint) (groupTag + (index << 1));
                    if (attributesGroup.ContainsKey(key))
                    {
                        setIn[filled++] = (IDataObject) attributesGroup[key];
                    }
                }
            }

            return setIn;
        }

        /// <summary>
        /// Works out the PET plane and frame, or gate and cycle, positions from Image Index
        /// (0x0054,0x1330) and Number of Slices (0x0054,0x0081), according to the first Series Type
        /// (0x0054,0x1000) value.
        /// </summary>
        private void PopulatePETIndexAttributes(IDataObject dataObject)
        {
            // Only the first Series Type value decides the case, trimmed and upper-cased, so "
            // dynamic" counts as "DYNAMIC".
            string[] psTypes = DAIUtil.GetStringArrayValue(dataObject, Tag.ToTag(0x0054, 0x1000));
            ushort imagesInSeries = DAIUtil.GetUInt16Value(dataObject, Tag.ToTag(0x0054, 0x1330));
            ushort planes = DAIUtil.GetUInt16Value(dataObject, Tag.ToTag(0x0054, 0x0081));

            // A missing Series Type leaves the empty string, which reaches the default case and
            // fails.
            string seriesType = String.Empty;
            if (psTypes != null &&
                psTypes.Length > 0 &&
                psTypes[0] != null)
            {
                seriesType = psTypes[0].Trim().ToUpper();
            }

            // Checked before the switch because every case divides by the plane count.
            if (planes == 0)
            {
                ThrowFailException("PET composite contains zero planes",
                                   (int) McsException.ApplicationErrorCode.FailRetry);
            }

            // Matching uses the culture-sensitive upper-case form of the value.
            switch (seriesType)
            {
                // Only the plane position is written. For example, image index 25 with 10 slices
                // gives ((24 % 10) + 1) = 5.
                case "STATIC":
                case "WHOLE BODY":
                case "WHOLEBODY":
                    {
                        // Static or whole body -> only one dimension: multiple plans

                        DataItemsFactoryUtil.SetIUInt16(
                            (IDataObjectWriteAccess) dataObject, Tag.ToTag(0x2001, 0x10DE), (ushort) (((imagesInSeries - 1) % planes) + 1));
                        break;
                    }

                // The plane position repeats every planes images and the second position advances
                // once per block. For example, index 25 with 10 slices gives plane 5 and ((24 /
                // 10) + 1) = 3.
                case "DYNAMIC":
                    {
                        IDataObjectWriteAccess petComposite = (IDataObjectWriteAccess) dataObject;

                        DataItemsFactoryUtil.SetIUInt16(
                            petComposite, Tag.ToTag(0x2001, 0x10DE), (ushort) (((imagesInSeries - 1) % planes) + 1));

                        DataItemsFactoryUtil.SetIUInt16(
                            petComposite, Tag.ToTag(0x2001, 0x10DD), (ushort) (((imagesInSeries - 1) / planes) + 1));
                        break;
                    }

                // Gated data splits the block number further by the number of time slots.
                case "GATED":
                    {
                        IDataObjectWriteAccess petComposite = (IDataObjectWriteAccess) dataObject;

                        DataItemsFactoryUtil.SetIUInt16(
                            petComposite, Tag.ToTag(0x2001, 0x10DE), (ushort) (((imagesInSeries - 1) % planes) + 1));

                        // temp is the zero-based block number. For example, index 25 with 10
                        // slices gives 2.
                        ushort temp = (ushort) ((imagesInSeries - 1) / planes);

                        // Number of Time Slots (0x0054,0x0071) is only needed for gated series,
                        // and zero fails before being used as a divisor.
                        ushort noOfGateTimes = DAIUtil.GetUInt16Value(dataObject, Tag.ToTag(0x0054, 0x0071));

                        if (noOfGateTimes == 0)
                        {
                            ThrowFailException("Gated PET composite contains zero gate time slots",
                                               (int) McsException.ApplicationErrorCode.FailRetry);
                        }

                        // For example, with temp 2 and 4 time slots, (0x2001,0x10DC) becomes (2 %
                        // 4) + 1 = 3 and (0x2001,0x10DB) becomes (2 / 4) + 1 = 1.
                        DataItemsFactoryUtil.SetIUInt16(
                            petComposite, Tag.ToTag(0x2001, 0x10DC), (ushort) ((temp % noOfGateTimes) + 1));

                        DataItemsFactoryUtil.SetIUInt16(
                            petComposite, Tag.ToTag(0x2001, 0x10DB), (ushort) ((temp / noOfGateTimes) + 1));
                        break;
                    }

                // Any other series type fails with FailRetry; the error is logged only when
                // converter logging is on.
                default:
                    {
                        string message = "Illegal Series Type Value 1 for PET composite";

                        if (LogEvent.dorlelioConverter.isOn)
                        {
                            Log.LogNonRecoverableError(LogEvent.dorlelioConverter, message);
                        }

                        FailException exception = new FailException(message);
                        exception.ErrorCode = (int) McsException.ApplicationErrorCode.FailRetry;
                        throw exception;
                    }
            }
        }

        #region Utility methods

        /// <summary>
        /// Renames an attribute in place, keeping its stored value representations; it does nothing
        /// when originalTag is absent.
        /// </summary>
        private static void ChangeDataAttributeTag(IDataObject dataObject, uint originalTag, uint newTag)
        {
            int dorlelioVR = -1;
            int dicomVR = -1;

            if (dataObject.HasAttribute(originalTag))
            {
                // The representations are read before the removal, because both are needed to
                // recreate the attribute under newTag.
                IDataAttribute attr = AttributeInfoUtil.GetStoredVRInformation(dataObject, originalTag, out dorlelioVR, out dicomVR);

                IDataAttributeValue value = null;
                // The value comes from the attribute when its VR information could be read,
                // otherwise straight from the object.
                if (attr != null)
                {
                    value = attr.Value;
                }
                else
                {
                    // The value is captured before RemoveTag, since it cannot be read afterwards.
                    value = dataObject.GetAttributeValue(originalTag);
                }

                ((IDataObjectWriteAccess) dataObject).RemoveTag(originalTag);

                // Objects with IDataObjectAttributeModify keep the exact representation pair;
                // others go through the factory with the static dictionary.
                IDataObjectAttributeModify modify = dataObject as IDataObjectAttributeModify;
                if (modify != null)
                {
                    // A null value still recreates the attribute under newTag, with no value, so
                    // presence is preserved.
                    if (value == null)
                    {
                        modify.SetAttributeNoValue(newTag, dorlelioVR, dicomVR);
                    }
                    else
                    {
                        modify.SetAttributeValue(newTag, dorlelioVR, dicomVR, value);
                    }
                }
                else
                {
                    // On this path a null value is passed on unchanged, together with the
                    // representations read above, which stay -1 if GetStoredVRInformation did not
                    // set them.
                    DataItemsFactoryUtil.SetAttribute((IDataObjectWriteAccess) dataObject, newTag, dorlelioVR, dicomVR, value, null,
                                                      piimDicomDictionary);
                }
            }
        }

        #endregion
    }
}
