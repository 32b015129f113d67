using System;
using System.IO;
using System.Text;

using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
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
    /// <summary>
    /// Byte attribute value whose bytes stay in an injected stream until first read; the stream
    /// must be random access or loading throws.
    /// </summary>
    public class DICOMExtensibleFileMappedByteArray : DICOMByteArrayAttributeValue, IFileMappedArray
    {
        private const    int               DicomRepresentationOB = 12;
        private const    int               DicomRepresentationOW = 23;

        private          string            fileName              = string.Empty;
        private          int               length;
        private          long              byteArrayOffSet;
        private          IByteInputStream  byteInputStream;
        /// <summary>
        /// constructor
        /// </summary>
        public DICOMExtensibleFileMappedByteArray()
        {
            nrOfElements = 0;
        }

        /// <summary>
        /// The stream may also be supplied later through ByteInputStream, but it must be set before
        /// the first read of the data.
        /// </summary>
        public DICOMExtensibleFileMappedByteArray(IByteInputStream inputStream)
        {
            byteInputStream = inputStream;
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
        /// <param name="transferSyntax">transfersyntax to be used</param>
        /// <exception cref="FailException">if array was already initialized</exception>
        public virtual void Init(string filePathName, long offset, int paramLength, IDataDictionary dataDictionary, IDICOMTransferSyntax transferSyntax)
        {
            // Init may run only once per instance; a second call throws instead of rebinding to
            // another offset.
            if (initialized)
            {
                throw new FailException("Array is already initialized");
            }
            nrOfElements = 0;
            initialized = true;
            fileName = filePathName;
            byteArrayOffSet = offset;
            length = paramLength;

            // The file name and offset go to the log only while this event is switched on.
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

        public virtual string FileName
        {
            get
            {
                return fileName;
            }
        }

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

        /// <summary>length of the array we know from the init</summary> 
        public override int Capacity
        {
            get
            {
                // Capacity is the length given to Init, so it is known before any bytes are
                // loaded.
                if (!initialized)
                {
                    throw new FailException("Array is not yet initialized");
                }
                return length;
            }
        }

        /// <summary>gets or sets the element at the given index</summary>
        public override byte this[int index]
        {
            get
            {
                // Bounds are checked against NrOfElements before loading, so an out-of-range index
                // fails without touching the stream.
                DataAttributeValueUtil.CheckGetIndexWithinNrOfElements(initialized, index, NrOfElements);
                PopulateElementData();
                return elementData[index];
            }

            set
            {
                // The setter also checks against Capacity, so writes can never go past the length
                // given to Init.
                DataAttributeValueUtil.CheckSetIndexWithinNrOfElements(initialized, index, NrOfElements, Capacity);
                PopulateElementData();
                elementData[index] = value;
            }
        }

        public override byte[] GetElementsRange(int beginIndex, int endIndex)
        {
            DataAttributeValueUtil.CheckGetIndicesWithinNrOfElements(initialized, beginIndex, endIndex, NrOfElements);
            PopulateElementData();

            // Both indices are inclusive; for example begin 2 and end 5 copy 4 bytes.
            var vRange = new byte[endIndex + 1 - beginIndex];
            Array.Copy(elementData, beginIndex, vRange, 0, (endIndex + 1 - beginIndex));
            return vRange;
        }

        public override void SetElementsRange(int beginIndex, int endIndex, byte[] rangeValues)
        {
            DataAttributeValueUtil.CheckSetIndicesWithinNrOfElements(initialized, beginIndex, endIndex, NrOfElements, Capacity);
            PopulateElementData();

            var setRangeLength = endIndex - beginIndex + 1;
            Array.Copy(rangeValues, 0, elementData, beginIndex, setRangeLength);
            // nrOfElements only grows here; a write that ends below the current count leaves it
            // unchanged.
            if ((endIndex + 1) > nrOfElements)
            {
                nrOfElements = endIndex + 1;
            }
        }
        /// <summary>returns the <seealso cref="IDataAttribute">IDataAttribute</seealso> number of elements in the array</summary>
        /// <value>number of elements</value>
        public override int NrOfElements
        {
            get
            {
                if (!initialized)
                {
                    throw new FailException("Array is not yet initialized");
                }
                // Before loading, the count is the length from Init; after loading it is the
                // buffer length, which equals it (length 7 gives 7, then 7).
                var nrOfElements = length;
                if (elementData != null)
                {
                    nrOfElements = elementData.Length;
                }
                return nrOfElements;
            }
        }

        /// <param name="compareValue">value to compare with </param> 
        /// <returns> <seealso cref="CompareResult.Equal">CompareResult.Equal</seealso> if both array have same values Or 
        ///  <seealso cref="CompareResult.NotEqual">CompareResult.NotEqual</seealso> if both array doesnt have same values.</returns>
        public override CompareResult Compare(IDataAttributeValue compareValue)
        {
            // The data is loaded first so the base comparison sees the bytes and not an empty
            // buffer.
            PopulateElementData();
            return base.Compare(compareValue);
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
            byte[] encodedValue;
            switch (dicomRepresentation)
            {
                case DicomRepresentationOB:
                case DicomRepresentationOW:
                    PopulateElementData();
                    // The size is rounded up to an even number and the padding byte stays zero;
                    // for example length 7 gives 8 and length 8 gives 8.
                    encodedValue = new byte[length + 1 & 0xFFFFFFFE];
                    Buffer.BlockCopy(elementData, 0, encodedValue, 0, length);
                    return encodedValue;
            }
            throw new FailException("Unsupported DICOM-VR/DORLELIO-VR combination");
        }

        private void PopulateElementData()
        {
            // Loading happens again whenever the buffer is shorter than length, not only when it
            // is null.
            if ((null == elementData) || (elementData.Length < length))
            {
                if (LogEvent.unknown.IsOn)
                {
                    Log.LogInfo(LogEvent.unknown, " Decoding triggered for bulky sequence of length " + length);
                }
                // The buffer is allocated with exactly length bytes, all filled from the stream.
                elementData = new byte[length];
                var rvisInstance = byteInputStream as IRandomAccessByteInputStream;
                if (rvisInstance != null)
                {
                    // The stream is moved to the start offset before every load, because a shared
                    // stream may be somewhere else.
                    rvisInstance.Offset = byteArrayOffSet;
                }
                else
                {
                    // The file name is anonymized before it goes into the exception message.
                    var tMsgString = "DataObject Array can-not be initialized Reason:\nstream does not implement IRandomAccessByteInputStream " + PatientAnonymization.AnonymizePatientInfoForDeployment(fileName);
                    throw new Exception(tMsgString);
                }
                
                var size = length;
                CopyInto(byteInputStream , elementData, size);
            }
        }

        /// <summary>
        /// Reads exactly size bytes into the start of the buffer, then deactivates the stream if it
        /// supports that, so an idle stream is released after each load.
        /// </summary>
        private void CopyInto(IByteInputStream stream, byte[] buffer, int size)
        {
            stream.ReadBytesExact(size, 0, buffer);

            var deactivate = stream as IDeactivate;
            if (deactivate != null)
            {
                deactivate.Deactivate();
            }
        }
    }
}
