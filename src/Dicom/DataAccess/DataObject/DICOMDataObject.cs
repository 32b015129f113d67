using System;
using System.IO;
using System.Collections;

using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

using Zentevik.EvvaVex.Private.Base.Utilities.IO;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;

using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Access;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject {
    /// <summary>
    /// Data object that can be encoded into and decoded from exactly one SQ item, and that tracks
    /// where its value sits in the surrounding stream.
    /// </summary>
    public class DICOMDataObject : DataObject, IDICOMDataObject, IDICOMDataAttributeValue, IDICOMSQAttribute {

        #region Fields.
        /// <summary>
        /// The old value of this attribute, second item in the number pair.
        /// Used to set another explicit length in SQ attributes,
        /// which is necessary while HPD is not complete
        /// </summary>
        private string writeSQExplicitLength;

        /// <summary>
        /// Contains the offset in the datastream at which the value of this DICOMDataObject is located...
        /// </summary>
        protected internal int offsetInStream = -1;
        #endregion

        public DICOMDataObject() {
        }

        /*----------------------------------------------------------
             * Interface IDICOMDataObject
             *----------------------------------------------------------*/
        #region  Interface IDICOMDataObject
        /// <summary>
        /// Returns the DICOM value of this dataobject (raw data)
        /// </summary>
        /// <param name="tag">
        /// The group element of the attribute to process.
        /// </param>
        /// <returns>
        /// Returns the  Value of the attribute which is ready for transmission.
        /// </returns>
        /// <exception cref="FailException">
        /// if the DataObject is not yet initialized
        /// or no Attribute with indicated tag found
        /// </exception>
        public virtual byte[] GetDICOMValue(uint tag) {
            // The attribute table is only usable after initialization; reading it earlier would
            // give no meaningful value.
            if (!this.initialized) {
                throw new FailException("This object is not yet initialized");
            }

            // get the value of the attribute that matches tag...
            IDICOMDataAttribute eqVal = (IDICOMDataAttribute) GetAttributeTable()[tag];
            // A missing tag is reported as a failure rather than returned as null, so callers
            // never receive a null byte array from this method.
            if (eqVal == null) {
                throw new FailException("No value available.");
            }
            return eqVal.DICOMValue;
        }

        /// <summary>
        /// Get/Set the number of bytes preceding the first byte of the first element of this DICOMDataObject
        /// </summary>
        public virtual int OffsetInStream {
            get {return offsetInStream;}
            set {offsetInStream = value;}
        }

        /// <summary>
        /// Removes all Attributes that have to do with the DICOM syntax,
        /// this and all sub DICOMDataobjects.
        /// Removed Attributes: Attribute Tag 0x00080001
        /// and all Attributes with element-number  being 0.
        /// </summary>
        public virtual void RemoveDICOMSyntaxAttributes() {
            // The loop bound is taken once before removal starts; removing an attribute while
            // stepping by index relies on Attributes returning a list that RemoveAttribute does
            // not shrink.
            IList attrsToRemove = Attributes;
            int size = attrsToRemove.Count;
            for (int i = 0; i < size; i++) {
                IDICOMDataAttribute attr = (IDICOMDataAttribute) attrsToRemove[i];
                // Tag 0x00080001 and every element number 0 attribute are removed here, while all
                // other attributes are searched for nested items.
                if (attr.Tag == 0x00080001u  || attr.Element == 0 ) {
                    RemoveAttribute(attr);
                }
                else {
                    // Step through all the children in this SQ Attribute
                    if (attr.DORLELIORepresentation == (int)RepresentationTypeEnum.ItemInSetType  ||
                        attr.DORLELIORepresentation == (int)RepresentationTypeEnum.SetType) {

                        // A file mapped value is skipped so that the nested items are not loaded
                        // from the file just to be cleaned, and an empty sequence has nothing to
                        // descend into.
                        if ( !(attr.Value is IFileMappedArray) && attr.NrOfElements > 0 ) {
                            IDataObject[] dataObjects=attr.DataObject;
                            int dataObjectCount = dataObjects.Length;
                            for (int j = 0; j < dataObjectCount; j++) {
                                // invoke RemoveDICOMSyntaxAttributes
                                if (dataObjects[j] is IDICOMDataObject) {
                                    ((IDICOMDataObject)dataObjects[j]).RemoveDICOMSyntaxAttributes();
                                }
                            }
                        }
                    }
                }
            }
        }
        #endregion

        /*-----------------------------------------------------------
         * Protected/Private methods
         *-----------------------------------------------------------*/
        #region Private methods
        /// <summary>
        /// Decodes the received bytes, which must hold exactly one SQ-item,
        /// into this <see cref="IDICOMDataObject"></see>.
        /// </summary>
        public virtual void Decode(byte[] dicomValue, IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int actualDicomRepresentation) {
            // Only the SQ representation can be decoded into a data object; every other
            // representation is rejected.
            switch (actualDicomRepresentation) {

            case (int) DicomRepresentationTypeEnum.SQVR:
                if (dicomValue == null) {
                    throw new FailException("Nothing to Decode from.");
                }

                try {
                    // initialize the bytestream to read the data from
                    ByteInputStreamByteArray byteStream = new ByteInputStreamByteArray();
                    byteStream.Init(dicomValue);

                    // initialize the datastream that makes sense of the bytes in the bytestream
                    DICOMDataObjectInputStream dataStream = new DICOMDataObjectInputStream(byteStream, dataDictionary);
                    dataStream.TransferSyntax = transferSyntax;
                    // The header size added to the offset differs between explicit and implicit
                    // VR, so the nested stream offsets match their positions in the full stream.
                    if (transferSyntax.UseExplicitVR) {
                        dataStream.Offset = offsetInStream + DICOMConstants.TAG.SIZE_OF_ATTRIBUTE_HEADER_EXPLICIT_VR;
                    }
                    else {
                        dataStream.Offset = offsetInStream + DICOMConstants.TAG.SIZE_OF_ATTRIBUTE_HEADER_IMPLICIT_VR;
                    }

                    // Read an array of DICOMDataObject's and assign it to the value of this DICOMDataObject
                    IDataObject[] dataObjects = null;
                    dataObjects = dataStream.ReadDataObjectArray();

                    // The input must hold exactly one SQ item; zero or several items fail with the
                    // count in the message, and this object is only changed when the count is one.
                    if (dataObjects.Length == 1) {
                        InitFrom(dataObjects[0]);
                    }
                    else {
                        throw new FailException("Decoding ONE DataObject attribute fails because, instead of ONE SQ-item, the SQ contains " + dataObjects.Length + " SQ-items");
                    }
                }
                catch (IOException ioe) {
                    // IO errors are wrapped in FailException so callers only have to handle that
                    // one exception type.
                    throw new FailException(ioe.GetType().FullName, ioe);
                }

                break;

            default:
                throw new FailException("Unsupported DICOM-VR/DORLELIO-VR combination");
            }
        }

        /// <summary>
        /// Encodes a DICOMDataObject into a byte[] holding one SQ-item.
        /// </summary>
        public virtual byte[] Encode(IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int dicomRepresentation) {
            if (!initialized) {
                throw new FailException("This object is not yet initialized.");
            }

            byte[] dicomValue = null;
            switch (dicomRepresentation) {
            case (int) DicomRepresentationTypeEnum.SQVR:
                try {
                    // determine  the attribute's value length
                    ByteOutputStreamByteArray byteArrayStream = new ByteOutputStreamByteArray();
                    DICOMDataObjectOutputStream dataStream = new DICOMDataObjectOutputStream(byteArrayStream, dataDictionary);
                    // The override is passed on only when it was set, so a null value leaves the
                    // output stream default unchanged.
                    if (writeSQExplicitLength != null) {
                        dataStream.WriteSQExplicitLength = writeSQExplicitLength;
                    }
                    dataStream.TransferSyntax = transferSyntax;
                    if (transferSyntax.UseExplicitVR) {
                        dataStream.Offset = offsetInStream + DICOMConstants.TAG.SIZE_OF_ATTRIBUTE_HEADER_EXPLICIT_VR;
                    }
                    else {
                        dataStream.Offset = offsetInStream + DICOMConstants.TAG.SIZE_OF_ATTRIBUTE_HEADER_IMPLICIT_VR;
                    }

                    // This object is wrapped in a one element array, so the result is one SQ item,
                    // matching what Decode accepts.
                    IDataObject[] dataObjects = new IDataObject[1];
                    dataObjects [0] = this;
                    dataStream.WriteDataObjectArray(dataObjects, 1);
                    dicomValue = byteArrayStream.ByteArray;
                }
                catch (IOException ioe) {
                    throw new FailException("Error during Encode. Caught Exception: " + ioe.GetType().FullName, ioe);
                }

                break;

            default:
                throw new FailException("Unsupported DICOM-VR/DORLELIO-VR combination");
            }
            return dicomValue;
        }

        /// <summary>
        /// Gets the value length as it would appear in the encoded form if this DICOM Data Element was encoded.
        /// The length returned corresponds to the transfersyntax given!.
        /// It is NOT the lenghth in bytes of its this(DICOMDataObject) value attribute, which would be given by DataAttributeValue.valueLength.     
        /// this method is very inefficient
        /// </summary>
        /// <param name="dataDictionary">
        /// The dd to use for this attribute.
        /// </param>
        /// <param name="offsetInStream">
        /// The Offset of the attribut in the byte stream
        /// </param>
        /// <param name="transferSyntax">
        /// The TS to use to encode.
        /// </param>
        /// <param name="dicomRepresentation">
        /// The DICOM representation type to use to calculate the length for.
        /// </param>
        /// <returns>
        /// The Value Length in bytes
        /// </returns>
        /// <exception cref="FailException">
        /// If this attribute is not initialized yet,
        /// or an IOException occurs during the calculations
        /// covering the exception type name of the cause.
        /// </exception>
        public virtual int GetEncodedSQValueLength(IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int dicomRepresentation) {
            if (!initialized) {
                throw new FailException("This object is not yet initialized.");
            }

            int valueLength;
            try {
                // determine  the attribute's value length
                // The ByteOutputStreamCountOnly only counts the output bytes,
                // but doesn't actually write them anywhere...
                ByteOutputStreamCountOnly byteCountStream = new ByteOutputStreamCountOnly();
                DICOMDataObjectOutputStream dataStream = new DICOMDataObjectOutputStream(byteCountStream, dataDictionary);
                if (writeSQExplicitLength != null) {
                    dataStream.WriteSQExplicitLength = writeSQExplicitLength;
                }
                // The flag is set on the caller's transfer syntax object, so it has to be reset on
                // both the success path and the IO error path or later real encodes would stay in
                // length only mode.
                transferSyntax.EncodeForLengthOnly = true;
                dataStream.TransferSyntax = transferSyntax;
                if (transferSyntax.UseExplicitVR) {
                    dataStream.Offset = offsetInStream + DICOMConstants.TAG.SIZE_OF_ATTRIBUTE_HEADER_EXPLICIT_VR;
                }
                else {
                    dataStream.Offset = offsetInStream + DICOMConstants.TAG.SIZE_OF_ATTRIBUTE_HEADER_IMPLICIT_VR;
                }

                IDataObject[] dataObjects = new IDataObject[1];
                dataObjects[0] = this;
                dataStream.WriteDataObjectArray(dataObjects, 1);
                transferSyntax.EncodeForLengthOnly = false;
                // The count only stream discards the bytes, so the length is found without
                // building the buffer; it still walks the whole tree, which is why this is slow.
                valueLength = byteCountStream.NrWrittenBytes;
            }
            catch (IOException ioe) {
                transferSyntax.EncodeForLengthOnly = false;
                throw new FailException(ioe.GetType().FullName, ioe);
            }
            return valueLength;
        }
        #endregion

        /**
         * Get/Set the old value of this attribute, first item in the number pair.
         * Used to set another explicit length in SQ attributes,
         * which is necessary while HPD is not complete
         */
        public virtual String WriteSQExplicitLength {
            get {return writeSQExplicitLength;}
            set {writeSQExplicitLength = value;}
        }
    }
}
