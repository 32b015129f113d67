namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject
{
    using System;
    using System.IO;
    using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
    using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
    using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;
    using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
    using Zentevik.EvvaVex.Public.Exceptions;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

    /// <summary>
    /// This class provides a DICOM bulkdata implementation. 
    /// A DICOMStreamedBulkData object points to a file and an offset in this file. Encoding/Decoding is handled in this.CanonicalCodec
    /// </summary>
    public class DICOMFileStreamedBulkData : IFileMappedBulkData
    {
        /// <summary>
        /// Empty until Init runs; OpenForRead opens whatever name is stored here, so reading before
        /// Init has no file to open.
        /// </summary>
        private string fileName = string.Empty;
        /// <summary>
        /// Opened lazily on the first ReadNext or SkipNext and closed once the read position
        /// reaches the length; stays null until then.
        /// </summary>
        private FileStream fs;
        private long length = 0;
        /// <summary>
        /// Counts bytes consumed relative to bulkOffSet, not the absolute file position; it ranges
        /// from 0 to length.
        /// </summary>
        private long streamReadPosition = 0;
        private long bulkOffSet = 0;

        /// <summary>
        /// Initializes the instance (using the default constructor, the instance is not yet ready to use)
        /// </summary>
        public virtual void Init(string filePathName, long offset, long paramLength)
        {
            this.fileName = filePathName;
            this.bulkOffSet = offset;
            this.length = paramLength;
            // The message is built only when the log event is enabled, so a disabled log costs no
            // string work.
            if (LogEvent.unknown.isOn)
            {
                var x = new System.Text.StringBuilder("File Streaming succeeded. ");
                x.Append("FileName: ");
                x.Append(filePathName);
                x.Append("Length: ");
                x.Append(this.length);
                Log.LogInfoAlways(LogEvent.unknown, x.ToString());
            }
        }

        /// <summary>
        /// Obtain the File Path name where this object pointst to
        /// </summary>
        public virtual string FileName
        {
            get
            {
                return this.fileName;
            }
        }

        /// <summary>
        /// Obtain the File offset where this object pointst to
        /// </summary>
        public virtual long OffSet
        {
            get
            {
                return this.bulkOffSet;
            }
        }

        /// <summary>
        /// Obtain the lenght of the management object pointed to.
        /// </summary>
        public virtual long Length
        {
            get
            {
                return this.length;
            }
        }
        #region IDataAttributeValue methods
        /// <summary>
        /// Compares this with another object (of the same type)
        /// Even though the latter parameter declared as IDataAttributeValue, it must be of this same type
        /// </summary>
        /// <param name="compareValue"> IDataAttributeValue (of same type as this)</param>
        /// <returns>the result of the compare </returns>
        public CompareResult Compare(IDataAttributeValue compareValue)
        {
            if (compareValue == null)
            {
                return CompareResult.CompareResultDifferent;
            }

            try
            {
                #region get the data and compare
                IBulkData compareData = (IBulkData)compareValue;
                // Only size and IsFixed take part in the comparison; file contents are never read,
                // so two objects of equal size that are both fixed compare equal.
                long size = this.Size;
                if (size != compareData.Size)
                {
                    // A smaller size orders earlier, while a larger size gives Different rather
                    // than a later result, so this ordering is not symmetric.
                    if (size < compareData.Size)
                    {
                        return CompareResult.CompareResultEarlier;
                    }
                    else
                    {
                        return CompareResult.CompareResultDifferent;
                    }
                }

                // IsFixed is always true here, so this branch is reached only when the other
                // object reports false.
                if (this.IsFixed != compareData.IsFixed)
                {
                    if (this.IsFixed)
                    {
                        return CompareResult.CompareResultEarlier;
                    }
                    else
                    {
                        return CompareResult.CompareResultDifferent;
                    }
                }

                // Zero or negative sizes are equal once sizes and IsFixed match; the final return
                // gives the same result for positive sizes.
                if (size <= 0)
                {
                    return CompareResult.CompareResultEqual;
                }
                #endregion
            }
            catch (InvalidCastException e)
            {
                // Any compared value that is not IBulkData ends up here rather than returning a
                // result.
                throw new FailException("UNEQUAL_COMPARE_TYPES", e);
            }

            return CompareResult.CompareResultEqual;
        }

        /// <summary>
        /// Only Meant to be used by DataAttributeValueFactory for initialization purposes. Preferably use the default Constructor for Constructing this object
        /// </summary>
        /// <param name="value">IDataAttributeValue to initialize from</param>
        public void InitFrom(IDataAttributeValue value)
        {
            throw new FailException("Not implemented");
        }
        #endregion

        #region public IBulkDataStreamAccess implementation
        /// <summary>
        /// Gets the number of elements.
        /// </summary>
        /// <value>The number of elements.</value>
        public int NrOfElements
        {
            get
            {
                // The whole file region counts as a single element whatever its byte length.
                return 1;
            }
        }

        /// <summary>
        /// Gets the size.
        /// </summary>
        /// <value>The size.</value>
        public long Size
        {
            get
            {
                return this.length;
            }
        }

        /// <summary>
        /// Determines whether this instance is fixed.
        /// </summary>
        /// <returns> true if fixed; otherwise, false </returns>
        public bool IsFixed
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Reads the next elements
        /// </summary>
        /// <param name="numToReadMinimum">the minimum amount to read</param>
        /// <param name="numToReadMaximum"> The maximum amount to read</param>
        /// <param name="buffer"> The buffer to write the read data in </param>
        /// <param name="offsetInBuffer"> the buffer offset</param>
        /// <param name="atEnd"> parameter</param>
        /// <returns> number of elements written in the buffer</returns>
        public long ReadNext(long numToReadMinimum, long numToReadMaximum, ref byte[] buffer, long offsetInBuffer, out bool atEnd)
        {
            // init if needed
            if (this.fs == null)
            {
                // The first read opens the file and seeks to bulkOffSet, so the read position
                // starts at 0 relative to that offset.
                this.OpenForRead();
            }

            // determine the amount to read
            if (numToReadMaximum < 0)
            {
                throw new Exception("Illegal argument (negative size)");
            }
            
            int toRead = 0;
            bool fileEnded = false;
            // Clamps the request to the bytes left, e.g. length 100 and position 90 with a maximum
            // of 50 reads 10; the cast to int assumes a single read stays below 2 GB.
            if (this.length - this.streamReadPosition < numToReadMaximum)
            {
                toRead = (int)(this.length - this.streamReadPosition);
            }
            else
            {
                toRead = (int)numToReadMaximum;
            }

            // now read the amount
            if (toRead > 0)
            {
                // Data lands at offsetInBuffer in buffer; numToReadMinimum is not used, and buffer
                // must hold at least offsetInBuffer plus toRead bytes.
                int totalRead = 0;
                while (totalRead < toRead)
                {
                    int n = this.fs.Read(buffer, (int)offsetInBuffer + totalRead, toRead - totalRead);
                    if (n <= 0)
                    {
                        fileEnded = true;
                        break;
                    }

                    totalRead += n;
                }

                // The position advances by the count FileStream.Read actually returned.
                toRead = totalRead;
                this.streamReadPosition += toRead;
            }

            // atEnd is computed even when nothing was read, so a read at or past the end closes
            // the stream and reports atEnd.
            atEnd = fileEnded || this.streamReadPosition >= this.length;
            if (atEnd && this.fs != null)
            {
                this.fs.Close();
            }

            return toRead;
        }

        /// <summary>
        /// Do not read this amount of bytes beyond the limitations of this object
        /// </summary>
        /// <param name="numToSkip">the amount of bytes to skip (read)</param>
        /// <param name="atEnd"> Set to true if all have been read</param>
        /// <returns> the number of bytes actually skipped (not read)</returns>
        public long SkipNext(long numToSkip, out bool atEnd)
        {
            // initialize if necessary
            if (this.fs == null)
            {
                this.OpenForRead();
            }

            // determine the amount to read
            if (numToSkip < 0)
            {
                throw new Exception("Illegal argument (negative size)");
            }

            long toSkip = 0;
            // Same clamping as ReadNext, e.g. 30 bytes left and a skip of 100 advances only 30.
            if (this.length - this.streamReadPosition < numToSkip)
            {
                toSkip = this.length - this.streamReadPosition;
            }
            else
            {
                toSkip = numToSkip;
            }

            // now skip the amount
            this.AdvanceFileStream(toSkip);
            this.streamReadPosition += toSkip;

            atEnd = this.streamReadPosition >= this.length;
            if (atEnd && this.fs != null)
            {
                this.fs.Close();
            }

            return toSkip;
        }

        /// <summary>
        /// Gets the number of bytes read.
        /// </summary>
        /// <value>The number of bytes read.</value>
        public virtual long NrOfBytesRead
        {
            get
            {
                return this.streamReadPosition;
            }
        }
        #endregion

        #region IDisposable implementation
        /// <summary>
        /// to dispose resouces
        /// </summary>
        public void Dispose()
        {
            // Any exception on close is swallowed so Dispose never throws.
            try
            {
                if (this.fs != null)
                {
                    this.fs.Close();
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region IDICOMDataAttributeValue methods
        /// <summary>
        /// Decodes the specified DICOM value.
        /// </summary>
        /// <param name="dicomValue">The DICOM value</param>
        /// <param name="dataDictionary">The DORLELIO DataDictionary object.</param>
        /// <param name="offsetInStream">The offset in the List<byte> stream</param>
        /// <param name="transferSyntax">DICOM Transfer Syntax</param>
        /// <param name="actualDicomRepresentation">The actual Dicom representation.</param>
        public void Decode(byte[] dicomValue, IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int actualDicomRepresentation)
        {
            // Bulk data is reached through the file region only; both codec entry points always
            // throw.
            throw new Exception("Don't Encode/Decode BulkData (access only the BulkData object)");
        }

        /// <summary>
        /// To Encode a DataAttributeValue into a DICOM Data Stream
        /// </summary>
        /// <param name="dataDictionary">The DORLELIO datadictionary.</param>
        /// <param name="offsetInStream">The offset in the List<byte> stream</param>
        /// <param name="transferSyntax">DICOM Transfer Syntax</param>
        /// <param name="dicomRepresentation">Choice in VR-contextuality depending on DICOM Transfer Syntax</param>
        /// <returns>byte[] contain the encoded stream</returns>
        public byte[] Encode(IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int dicomRepresentation)
        {
            throw new Exception("Don't Encode/Decode BulkData (access only the BulkData object)");
        }
        #endregion

        #region private methods
        /// <summary>
        /// Opens for read.
        /// </summary>
        private void OpenForRead()
        {
            try
            {
                // FileShare.Read lets other readers open the file at the same time but blocks
                // writers while this stream is open.
                this.fs = new FileStream(this.fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                this.fs.Seek(this.bulkOffSet, SeekOrigin.Begin);
            }
            catch (IOException e)
            {
                // Leaves fs null after a failed open so a later call tries to open again.
                this.fs = null;
                throw new Exception("BulkData not initialized", e);                
            }
        }

        /// <summary>
        /// Advances the file pointer
        /// </summary>
        /// <param name="skip"> the amount to skip in the file pointer</param>
        private void AdvanceFileStream(long skip)
        {
            this.fs.Seek(skip, SeekOrigin.Current);
        }
        #endregion
    }
}
