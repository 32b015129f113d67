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
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
//******************************************************//
//*********************** Types ************************//
//******************************************************//

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject
{
    /// <summary>
    /// Byte attribute value that reopens its file at the given offset and reads the bytes on first
    /// access. Each load opens and closes its own read-only handle.
    /// </summary>
    public class DICOMFileMappedByteArray : DICOMByteArrayAttributeValue, IFileMappedArray
    {
        private const    int             DicomRepresentationOB    = 12;
        private const    int             DicomRepresentationOW    = 23;

        private          string          fileName                 = string.Empty;
        private          int             length;
        private          long            byteArrayOffSet;

        /// <summary>
        /// constructor
        /// </summary>
        public DICOMFileMappedByteArray()
        {
            nrOfElements = 0;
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
            if (initialized)
            {
                throw new FailException("Array is already initialized");
            }
            // Init may run only once; the counter and state are set before logging so a logging
            // failure still leaves the instance initialized.
            nrOfElements = 0;
            initialized = true;
            fileName = filePathName;
            byteArrayOffSet = offset;
            length = paramLength;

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
                if (!initialized)
                {
                    throw new FailException("Array is not yet initialized");
                }
                // Capacity is the length from Init, and it is available without reading the file.
                return length;
            }
        }

        /// <summary>gets or sets the element at the given index</summary>
        public override byte this[int index]
        {
            get
            {
                DataAttributeValueUtil.CheckGetIndexWithinNrOfElements(initialized, index, NrOfElements);
                PopulateElementData();
                return elementData[index];
            }

            set
            {
                DataAttributeValueUtil.CheckSetIndexWithinNrOfElements(initialized, index, NrOfElements, Capacity);
                PopulateElementData();
                elementData[index] = value;
            }
        }

        public override byte[] GetElementsRange(int beginIndex, int endIndex)
        {
            DataAttributeValueUtil.CheckGetIndicesWithinNrOfElements(initialized, beginIndex, endIndex, NrOfElements);
            PopulateElementData();

            // Both indices are inclusive: begin 0 and end 3 return 4 bytes.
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
            // The count only grows here, to the last written index plus one.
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
                // The length from Init is reported until the data is loaded; after loading the
                // value is the length of the loaded data.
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
                    // The size is rounded up to even with a zero pad byte: length 5 gives 6.
                    encodedValue = new byte[length + 1 & 0xFFFFFFFE];
                    Buffer.BlockCopy(elementData, 0, encodedValue, 0, length);
                    return encodedValue;
            }
            throw new FailException("Unsupported DICOM-VR/DORLELIO-VR combination");
        }

        private void PopulateElementData()
        {
            // A buffer shorter than length is reloaded, which also discards any earlier writes.
            if ((null == elementData) || (elementData.Length < length))
            {
                if (LogEvent.unknown.IsOn)
                {
                    Log.LogInfo(LogEvent.unknown, " Decoding triggered for bulky sequence of length " + length);
                }

                // The buffer holds exactly the data that is read.
                elementData = new byte[length];

                System.IO.FileStream fs = null;

                try
                {
                    OpenForRead(out fs);
                    var size = length;
                    CopyInto(fs, elementData, size);
                }
                finally
                {
                    if (null != fs)
                    {
                        fs.Close();
                        fs = null;
                    }
                }
            }
        }

        /// <summary>
        /// The file is shared for reading, so other readers can hold it open at the same time. Only
        /// an IOException is wrapped; other exceptions pass through unchanged.
        /// </summary>
        private void OpenForRead(out System.IO.FileStream fs)
        {
            try
            {
                // fileName is containing the full path already in this method
                fs = new FileStream(fileName,
                                       FileMode.Open,
                                       FileAccess.Read,
                                       FileShare.Read);

                fs.Seek(byteArrayOffSet, System.IO.SeekOrigin.Begin);
            }
            catch (IOException e)
            {
                throw new Exception("Byte Array not initialized", e);
            }
        }

        /// <summary>
        /// Reads until size bytes are filled; the end of the file before that throws.
        /// </summary>
        private void CopyInto(System.IO.FileStream fs, byte[] buffer, int size)
        {
            var total = 0;
            while (total < size)
            {
                var read = fs.Read(buffer, total, size - total);
                if (read <= 0)
                {
                    throw new EndOfStreamException("Byte Array data is shorter than its length");
                }
                total += read;
            }
        }
    }
}
