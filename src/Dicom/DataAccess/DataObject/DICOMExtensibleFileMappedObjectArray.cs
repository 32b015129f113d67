/*
 * Lazily decodes a DICOM sequence value whose raw bytes sit in a file, reading them through an
 * injected byte input stream. Init only records the file name, offset, byte length, dictionary and
 * transfer syntax. The first Encode, Compare, NrOfElements, Capacity or GetEncodedSQValueLength
 * call runs PopulateElementData, which positions the stream at the stored offset, copies the
 * bytes, parses them into data objects and passes them to the base class through InitWith. The
 * stream must be set, through the constructor or the ByteInputStream property, before the first of
 * those calls.
 */
using System;
using System.IO;
using System.Text;

using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
//******************************************************//
//*********************** Types ************************//
//******************************************************//
namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject
{
    public class DICOMExtensibleFileMappedObjectArray : DICOMDataObjectArray, IFileMappedArray
    {
        /// <summary>
        /// Encode accepts only this representation code; any other value raises FailException.
        /// </summary>
        private const    int                     DicomRepresentationSQ    = 17;

        private          int                     length;
        private          string                  fileName                 = string.Empty;
        private          long                    byteArrayOffSet;
        /// <summary>
        /// Source of the raw bytes; at load time it must implement IRandomAccessByteInputStream, or
        /// PopulateElementData throws.
        /// </summary>
        private          IByteInputStream        byteInputStream;
        /// <summary>
        /// Captured by Init and used only when the bytes are parsed, so they apply at the first
        /// lazy load, not at Init time.
        /// </summary>
        private          IDataDictionary         dictionary;
        private          IDICOMTransferSyntax    transferSyntax;

        /// <summary>
        /// constructor
        /// </summary>
        public DICOMExtensibleFileMappedObjectArray()
        {
            nrOfElements = 0;
        }

        /// <summary>
        /// Stores the stream but leaves the object uninitialized; Init must still be called before
        /// any member that checks the initialized flag.
        /// </summary>
        public DICOMExtensibleFileMappedObjectArray(IByteInputStream inputstream)
        {
            byteInputStream = inputstream;
            nrOfElements = 0;
        }

        /// <summary> Property to inject a stream</summary>
        public IByteInputStream ByteInputStream
        {
            get
            {
                return this.byteInputStream;
            }
            set
            {
                this.byteInputStream = value;
            }
        }

        /// <summary>This method inits the bulk array</summary>
        /// <param name="filePathName">filename on disk</param>
        /// <param name="offset">offset in the file where the array starts</param>
        /// <param name="paramLength">the length of the array</param>
        /// <param name="dataDictionary">dataDictionary</param>
        /// <param name="syntax">transfersyntax to be used</param>
        /// <exception cref="FailException">if array was already initialized</exception>
        public virtual void Init(string filePathName, long offset, int paramLength, IDataDictionary dataDictionary, IDICOMTransferSyntax syntax)
        {
            // A second Init is refused, so an instance's file location is fixed once set.
            if (initialized)
            {
                throw new FailException("Array is already initialized");
            }
            nrOfElements = 0;
            initialized = true;
            fileName = filePathName;
            byteArrayOffSet = offset;
            length = paramLength;
            dictionary = dataDictionary;
            transferSyntax = syntax;

            // At this point only the location has been recorded; no bytes have been read yet.
            if (LogEvent.unknown.isOn)
            {
                var tBuilder = new StringBuilder("File Streaming succeeded. ");
    		    tBuilder.Append(" FileName: ");
		        tBuilder.Append(filePathName);
    		    tBuilder.Append(" Length: ");
    		    tBuilder.Append(length);
		        tBuilder.Append(" Offset: ");
		        tBuilder.Append(offset);
                Log.LogInfoAlways(LogEvent.unknown, tBuilder.ToString());
            }
        }

        /// <summary> Returns bulk array file name.</summary> 
        public virtual string FileName
        {
            get
            {
                return fileName;
            }
        }

        /// <summary> Returns bulk array offset on disk.</summary> 
        public virtual long OffSet
        {
            get
            {
                return byteArrayOffSet;
            }
        }

        /// <summary> Method returns length of the bulk array.</summary> 
        public virtual int Length
        {
            get
            {
                return length;
            }
        }

        /// <param name="dataDictionary">dicom dictionary (not used)</param>				
        /// <param name="offsetInStream">the offset of the first dicom element of the attribute value (not used)</param>
        /// <param name="transferSyntax">the transfer syntax used in enkoding the attribute value (not used)</param>
        /// <param name="dicomRepresentation">the DICOMRepresentation to encode the value to</param>
        /// <returns>the partially built DICOM syntactical value, based on the given arguments (not used)</returns>
        /// <exception cref="FailException">if this object is not yet initialized</exception>
        /// <exception cref="FailException">if dicomRepresentation is unsupported</exception>
        public override byte[] Encode(IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int dicomRepresentation)
        {
            if (!initialized)
            {
                throw new FailException("This object is not yet initialized.");
            }
            // For the sequence representation the items are decoded first so the base encoder
            // works on them; every other representation is rejected without touching the stream.
            switch (dicomRepresentation)
            {
                case DicomRepresentationSQ:
                    PopulateElementData();
                    break;
                default:
                    throw new FailException("Unsupported DICOM-VR/DORLELIO-VR combination");
            }

            return base.Encode(dataDictionary, offsetInStream, transferSyntax, dicomRepresentation);
        }

        /// <param name="compareValue">value to compare with </param> 
        /// <returns> <seealso cref="CompareResult.Equal">CompareResult.Equal</seealso> if both array have same values Or 
        ///  <seealso cref="CompareResult.NotEqual">CompareResult.NotEqual</seealso> if both array doesnt have same values.</returns>
        public override CompareResult Compare(IDataAttributeValue compareValue)
        {
            PopulateElementData();
            return base.Compare(compareValue);
        }

        /// <summary>implements <see cref="Zentevik.EvvaVex.Private.Base.DataAccess.DataObject.DICOMDataObjectArray.NrOfElements">
        /// DICOMDataObjectArray.NrOfElements</see></summary>
        public override int NrOfElements
        {
            get
            {
                if (!initialized)
                {
                    throw new FailException("Array is not yet initialized");
                }
                // A zero count means not yet counted, so the items are loaded and their number
                // cached; a sequence that decodes to no items keeps zero and runs this branch
                // again on each read.
                if (nrOfElements == 0)
                {
                    PopulateElementData();
                    nrOfElements = elementData.Length;
                }
                return nrOfElements;
            }
        }

        /// <summary>implements <see cref="Zentevik.EvvaVex.Private.Base.DataAccess.DataObject.DICOMDataObjectArray.Capacity">
        /// DICOMDataObjectArray.Capacity</see></summary>
        public override int Capacity
        {
            get
            {
                if (!initialized)
                {
                    throw new FailException("Array is not yet initialized");
                }
                // Capacity is the number of decoded items, not the byte length from Init: a
                // 5000-byte value holding three items gives Capacity 3 while Length stays 5000.
                PopulateElementData();
                return elementData.Length;
            }
        }

        /// <summary>Implementation of IDataAttributeValue.GetEncodedSQValueLength</summary>
        /// <param name="dataDictionary">the DICOM information model root</param> 
        /// <param name="offsetInStream">the actual byte offset in the stream for the first header element</param> 
        /// <param name="transferSyntax">the actual transfer syntax to use</param> 
        /// <param name="dicomRepresentation">the DICOMRepresentation to encode the value to</param> 
        public override int GetEncodedSQValueLength(IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int dicomRepresentation)
        {
            PopulateElementData();
            return base.GetEncodedSQValueLength(dataDictionary, offsetInStream, transferSyntax, dicomRepresentation);
        }

        private void PopulateElementData()
        {
            // Only the null test guards the load: while elementData is null every caller re-reads
            // and re-parses the stream, and a decode that throws leaves it null.
            if (null == elementData)
            {
                if (LogEvent.unknown.isOn)
                {
                    Log.LogInfo(LogEvent.unknown, " Decoding triggered for bulky sequence of length " + length);
                }

                // The buffer is one byte longer than what is read, so for a length of 100 bytes 0
                // to 99 come from the stream and byte 100 stays zero.
                var rawData = new byte[length + 1];
                // A null or sequential-only stream fails this cast and leads to the exception
                // below, because the stored offset can only be applied through the random-access
                // interface.
                var rvisInstance = byteInputStream as IRandomAccessByteInputStream;
                if (rvisInstance != null)
                {
                    rvisInstance.Offset = byteArrayOffSet;
                }
                else
                {
                    // The file name goes through the anonymization helper before it enters the
                    // message.
                    var tMsgString = "DataObject Array can-not be initialized Reason:\nstream does not implement IRandomAccessByteInputStream " + PatientAnonymization.AnonymizePatientInfoForDeployment(fileName);
                    throw new Exception(tMsgString);
                }

                // CopyInto runs outside the try below, so a read failure reaches the caller
                // unchanged, without wrapping and without the forgiving fallback.
                var size = length;
                CopyInto(byteInputStream, rawData, size);

                try
                {
                    // CreateInternalInputstream
                    var fInStream = new ByteInputStreamByteArray();
                    fInStream.Init(rawData);

                    var sqInputStream = new DICOMDataObjectInputStream(fInStream, dictionary);
                    sqInputStream.TransferSyntax = transferSyntax;
                    // Parsing starts 12 bytes into the buffer for explicit VR and 8 bytes in
                    // otherwise, chosen only from the transfer syntax captured by Init.
                    if (transferSyntax.UseExplicitVR) { sqInputStream.Offset = 12; }
                    else                              { sqInputStream.Offset = 8;  }

                    IDataObject[] dataObjectArray = null;

                    dataObjectArray = sqInputStream.ReadDataObjectArray();

                    // Null entries and items that are not IDICOMDataObject are kept as they are;
                    // the others have RemoveDICOMSyntaxAttributes called before being stored.
                    for (var i = 0; ((null != dataObjectArray) && (i < dataObjectArray.Length)); i++)
                    {
                        if (null != dataObjectArray[i] && dataObjectArray[i] is IDICOMDataObject)
                        {
                            ((IDICOMDataObject)dataObjectArray[i]).RemoveDICOMSyntaxAttributes();
                        }
                    }

                    // The parsed items go to the base class through InitWith; a null result from
                    // the reader is passed on as is.
                    InitWith(dataObjectArray);
                }
                catch (IOException ioExcp)
                {
                    // An IOException from parsing is wrapped in FailException with the exception's
                    // type name, and the fallback is not tried.
                    throw new FailException(ioExcp.GetType().FullName, ioExcp);
                }
                catch (Exception ex)
                {
                    Log.LogInfo(LogEvent.unknown, "Error while decoding bulk sequence" + ex.GetType().FullName);
                    // Other parse errors are logged; if the root setting tryForgivingSQDecodeHack
                    // is on, with true passed as its default, the fallback decoder gets the raw
                    // buffer from offset 0, and its success returns without rethrowing.
                    if (Wall.RootGetBoolean("tryForgivingSQDecodeHack", true) && TryForgivingDecodeHack(rawData, dictionary, 0, transferSyntax, DicomRepresentationSQ))
                        return;
                    // A bare throw keeps the original exception and stack trace when the fallback
                    // is off or fails.
                    throw;
                }
            }
        }

        private void CopyInto(IByteInputStream stream, byte[] buffer, int size)
        {
            // The read starts at the position PopulateElementData set just before; afterwards the
            // stream is deactivated if it implements IDeactivate.
            stream.ReadBytesExact(size, 0, buffer);

            var deactivate = stream as IDeactivate;
            if (deactivate != null)
            {
                deactivate.Deactivate();
            }
        }
    }
}
