/*
 * Lazily decodes a DICOM sequence value stored at a known offset and length in a file on disk.
 * Init only records the location, dictionary and transfer syntax; PopulateElementData runs on the
 * first Encode, Compare, NrOfElements, Capacity or GetEncodedSQValueLength call. Values up to
 * SQDecodeWindowSize bytes are read whole through a FileStream into memory, larger ones are parsed
 * through a windowed file connection, and both paths feed one sequence reader. The parsed items
 * have their syntax attributes removed, are typed from the tag given to the constructor and reach
 * the base class through InitWith.
 */
using System;
using System.IO;
using System.Text;

using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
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
    public class DICOMFileMappedDataObjectArray : DICOMDataObjectArray, IFileMappedArray
    {
        private const    int                     DicomRepresentationSQ    = 17;
        /// <summary>
        /// Byte-length threshold between the two load paths: a length of 131072 or less is read
        /// into memory, while for example a length of 200000 is parsed through the windowed
        /// connection.
        /// </summary>
        private const    int                     SQDecodeWindowSize       = 131072;

        private          int                     length;
        private          string                  fileName                 = string.Empty;
        private          long                    byteArrayOffSet;
        /// <summary>
        /// Each decoded item that implements both IDICOMDataObject and IPkgDataObject has its type
        /// deduced from this tag.
        /// </summary>
        private          uint                    tag;
        private          IDataDictionary         dictionary;
        private          IDICOMTransferSyntax    transferSyntax;

        /// <summary>
        /// The tag is fixed here; Init must still be called before any member that checks the
        /// initialized flag.
        /// </summary>
        public DICOMFileMappedDataObjectArray(uint inTag)
        {
            nrOfElements = 0;
            tag = inTag;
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
            // A second Init is refused, so the location and decoding context cannot change once
            // set.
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
            // An uninitialized object fails here before the representation is checked; only the
            // sequence representation loads the items and reaches the base encoder.
            if (!initialized)
            {
                throw new FailException("This object is not yet initialized.");
            }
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

        /// <summary>implements <see cref="DICOMDataObjectArray.NrOfElements">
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
                // cached; a sequence that decodes to no items keeps zero and repeats this branch
                // on later reads.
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
                // Capacity reports decoded items, not bytes: a 5000-byte value with three items
                // gives Capacity 3 while Length stays 5000.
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
            // Only the null test guards loading: a decode that throws leaves elementData null, so
            // the next caller reads and parses the file again.
            if (null == elementData)
            {
                if (LogEvent.unknown.isOn)
                {
                    Log.LogInfo(LogEvent.unknown, " Decoding triggered for bulky sequence of length " + length);
                }

                byte[] rawData = null;
                IByteInputStream sqStream = null;
                DICOMDataObjectInputStream reader = null;

                // Longer values are parsed through a WindowedReadOnlyFileConnection bounded by the
                // stored offset and offset plus length; offset 1000 and length 200000 give bounds
                // 1000 and 201000.
                if (length > SQDecodeWindowSize)
                {
                    sqStream = new WindowedReadOnlyFileConnection(fileName,
                                                                  byteArrayOffSet,
                                                                  byteArrayOffSet + length);

                    reader = new DICOMDataObjectInputStream(sqStream, dictionary);
                    // Only on the windowed path is the reader given the media file path.
                    reader.MediaFilePath = fileName;
                }
                else
                {
                    // The buffer is one byte longer than the length read, so after the data it
                    // ends in a single zero byte.
                    rawData = new byte[length + 1];

                    System.IO.FileStream fs = null;
                    try
                    {
                        // Opening and reading happen before the try that handles parse errors, so
                        // their failures reach the caller without the fallback; the finally below
                        // closes the file even when CopyInto throws.
                        OpenForRead(out fs);
                        CopyInto(fs, rawData, length);
                    }
                    finally
                    {
                        if (null != fs)
                        {
                            fs.Close();
                            fs = null;
                        }
                    }
            
                    // The bytes are wrapped in an in-memory stream so the reader is driven the
                    // same way as on the windowed path.
                    sqStream = new ByteInputStreamByteArray();
                    ((ByteInputStreamByteArray)sqStream).Init(rawData);
                    reader = new DICOMDataObjectInputStream(sqStream, dictionary);

                }
                try
                {
                    // Transfer syntax and start offset are set on the reader from either path;
                    // parsing starts 12 bytes in for explicit VR and 8 bytes in otherwise.
                    reader.TransferSyntax = transferSyntax;
                    if (transferSyntax.UseExplicitVR) { reader.Offset = 12; }
                    else                              { reader.Offset = 8;  }

                    IDataObject[] dataObjectArray = null;
                    dataObjectArray = reader.ReadDataObjectArray();

                    // Null entries and objects that are not IDICOMDataObject are left untouched
                    // and still stored.
                    for (var i = 0; ((null != dataObjectArray) && (i < dataObjectArray.Length)); i++)
                    {
                        if (null != dataObjectArray[i] && dataObjectArray[i] is IDICOMDataObject)
                        {
                            ((IDICOMDataObject)dataObjectArray[i]).RemoveDICOMSyntaxAttributes();
                            var pkgObject = dataObjectArray[i] as IPkgDataObject;
                            if (null != pkgObject)
                            {
                                // Type deduction uses the constructor's tag and null for the
                                // second argument.
                                pkgObject.DeduceTypeFromTag(tag, null);
                            }
                        }
                    }

                    // The parsed items go to the base class through InitWith; a null result from
                    // the reader is passed on unchanged.
                    InitWith(dataObjectArray);
                }
                catch (IOException ioExcp)
                {
                    // An IOException during parsing is wrapped in FailException with the
                    // exception's type name as message, and no fallback is tried.
                    throw new FailException(ioExcp.GetType().FullName, ioExcp);
                }
                catch (Exception ex)
                {
                    Log.LogInfo(LogEvent.unknown, "Error while decoding bulk sequence" + ex.GetType().FullName);
                    // Other errors are logged; if the root setting tryForgivingSQDecodeHack is on,
                    // with true passed as its default, the fallback decoder gets rawData from
                    // offset 0, and rawData is filled only on the in-memory path. A successful
                    // fallback returns; otherwise a bare throw keeps the original stack trace.
                    if (Wall.RootGetBoolean("tryForgivingSQDecodeHack", true) && TryForgivingDecodeHack(rawData, dictionary, 0, transferSyntax, DicomRepresentationSQ))
                        return;
                    throw;
                }
                finally
                {
                    // Whichever stream was created is closed here if it implements IIOControl, on
                    // success, error and fallback alike.
                    var closableStream = sqStream as IIOControl;
                    if (null != closableStream)
                    {
                        closableStream.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Opens the file read-only with FileShare.Read so other readers may also open it, then
        /// positions at the stored offset; an IOException while opening or seeking is wrapped in a
        /// plain Exception.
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
                throw new Exception("DataObject Array not initialized", e);
            }
        }

        private void CopyInto(System.IO.FileStream fs, byte[] buffer, int size)
        {
            // Reads until size bytes are filled; the end of the file before that throws.
            var total = 0;
            while (total < size)
            {
                // FileStream.Read may return fewer bytes than asked, so the loop keeps filling the
                // rest of the buffer and a return of zero means the file ended early; size 100
                // with reads of 60 and 40 ends at total 100.
                var read = fs.Read(buffer, total, size - total);
                if (read <= 0)
                {
                    throw new EndOfStreamException("DataObject Array data is shorter than its length");
                }
                total += read;
            }
        }
    }
}
