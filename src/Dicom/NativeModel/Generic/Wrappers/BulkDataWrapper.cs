using System;
using System.Runtime.InteropServices;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DeviceAccess.Repository;
using Zentevik.EvvaVex.Public.Utilities.Base.Native;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Generic.Wrappers
{
    /// <summary>
    /// Bulk data wrapper class - This serves as wrapper class for BulkData(pixels Attribute) in Dicom to the data model.
    /// </summary>
    public class BulkDataWrapper : IBulkDataRandomAccess
    {
        /// <summary>
        /// Zero means the pixels are not loaded yet. Every read path checks for zero and loads
        /// lazily, and a release that drops the count to zero sets it back to zero.
        /// </summary>
        private IntPtr memPtr = IntPtr.Zero;
        private int fullLength;
        private ILoadableDicomObject loadableDicomObject;
        /// <summary>
        /// This counts the holders of the raw pointer handed out by ProcessSharedUnsafeBulkRef. The
        /// native object is disposed only when this count drops back to zero.
        /// </summary>
        private int referenceCount;
        private bool disposed = false;

        /// <summary>
        /// BulkDataWrapper constructor.
        /// </summary>
        /// <param name="loadableDicomObj">instance of Iloadable dicom object</param>
        /// <param name="inFullLength">Total Length of the Bulk Data</param>
        public BulkDataWrapper(ILoadableDicomObject loadableDicomObj, int inFullLength)
        {
            this.fullLength = inFullLength;
            this.loadableDicomObject = loadableDicomObj;
        }
        #region IBulkDataRandomAccess Members
        /// <summary>
        /// Gets the Bulk Data Segment 
        /// </summary>
        /// <param name="offset">Starting offset from which data could be read</param>
        /// <param name="length">Number of element(bytes) to read</param>
        /// <param name="bulk">Instance of byte array to update with pixels data</param>
        /// <param name="offsetInBulk">offset in the array at which the pixels should be read from</param>
        /// <returns>Number of element read</returns>
        public long GetBulkSegment(long offset, long length, ref byte[] bulk, long offsetInBulk)
        {
            // Negative arguments are rejected before any load happens, so a bad call never
            // triggers a native pixel fetch.
            if (offset < 0 || length < 0 || offsetInBulk < 0)
            {
                Log.LogFatalError(LogEvent.bulkDataWrapper, "Offset Out of range");
                throw new FailException("Offset Out of range");
            }
            //Get MemoryPtr
            if (memPtr == IntPtr.Zero)
            {
                // Pixels are fetched on first use only. Later calls reuse the same pointer until
                // it is released.
                LoadPixels();
            }
            long copyLength;
            // Check for length to read
            if (fullLength - offset < length)
            {
                copyLength = fullLength - offset;
                if (copyLength < 0)
                {
                    copyLength = 0;
                }
            }
            else
            {
                copyLength = length;
            }
            // Created only when performance logging is on. The finally block reads the same flag,
            // so the timer is non-null wherever it is stopped.
            HighPerformanceTimer elapsedTime = null;
            IntPtr src = memPtr;
            try
            {
                // LogEvent.performanceTimers logging
                if (LogEvent.performanceTimers.isOn)
                {
                    elapsedTime = new HighPerformanceTimer();
                    elapsedTime.Start();
                }
                if (offset > 0)
                {
                    // Adding the offset to the 64-bit address keeps the pointer arithmetic correct
                    // in a 64-bit process.
                    src = new IntPtr(memPtr.ToInt64() + (int)offset);
                }
                // Convert.ToInt32 throws OverflowException for values above int.MaxValue, so a
                // single segment cannot exceed 2 GB. A destination array that is too small makes
                // Marshal.Copy throw, and that exception is logged and rethrown.
                Marshal.Copy(src, bulk, Convert.ToInt32(offsetInBulk), Convert.ToInt32(copyLength));
            }
            catch (Exception ex)
            {
                Log.LogFailed(LogEvent.bulkDataWrapper, "Could not Copy into location : Reason : " + ex.Message);
                throw;
            }
            finally
            {
                // LogEvent.performanceTimers logging
                if (LogEvent.performanceTimers.isOn)
                {
                    elapsedTime.Stop();
                    Log.LogInfo(LogEvent.performanceTimers, "PerLog:: Time taken to copy pixels from Memory Ptr to Byte array fromStartIndex: " + offset + " to :" + (offset + copyLength) + " is " + elapsedTime.RunningMilli + " ms");
                }
            }
            // The caller learns how many bytes were actually copied. The result can be less than
            // the requested length, or 0, at the end of the data.
            return copyLength;
        }

        /// <summary>
        /// Checks if Bulk Data is Fixed
        /// </summary>
        /// <value></value>
        public bool IsFixed
        {
            // The bulk size comes from the constructor and never changes during the object's
            // lifetime.
            get { return true; }
        }

        /// <summary>
        /// Returns Size
        /// </summary>
        /// <value></value>
        public long Size
        {
            get { return fullLength; }
        }
        #endregion
        #region IDataAttributeValue Members
        /// <summary>
        /// Compare Method, Throwing Not Implemented Exception.
        /// </summary>
        /// <param name="compareValue"></param>
        /// <returns></returns>
        public CompareResult Compare(IDataAttributeValue compareValue)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Init Method, Throwing Not Implemented Exception
        /// </summary>
        /// <param name="val"></param>
        public void InitFrom(IDataAttributeValue val)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Return number of element in bulk data.
        /// </summary>
        /// <value></value>
        public int NrOfElements
        {
            // The whole pixel block counts as one value.
            get { return 1; }
        }
        #endregion

        #region IBulkDataAccess Members
        /// <summary>
        /// GetBulk of bulkdata object from PDO
        /// </summary>
        /// <param name="max">size of pixels</param>
        /// <param name="bulk">reference to bulk data array</param>
        /// <returns>total no of bytes read</returns>
        public long GetBulk(long max, ref byte[] bulk)
        {
            Log.LogDebug(LogEvent.bulkDataWrapper,"Invoking IBulkDataAccess.GetBulk()");
            // GetBulk does not allocate. The caller must supply an array of at least fullLength
            // bytes.
            if(bulk == null)
            {
                throw new FailException("BulkData not initialized");
            }
            //Get MemoryPtr
            if (memPtr == IntPtr.Zero)
            {
                LoadPixels();
            }
            // Only a full read is allowed. If max is smaller than the full length, the call fails
            // instead of copying part of the data.
            if (max < fullLength)
            {
                Log.LogFatalError(LogEvent.bulkDataWrapper,"buffer too small. Not requesting the complete size");
                throw new FailException("buffer too small. Not requesting the complete bulk");
            }
            Marshal.Copy(memPtr, bulk, 0, fullLength);
            return fullLength;
        }

        #endregion
        #region IBulkDataProcessSharedAccessUnsafe Members

        /// <summary>
        /// AddProcessSharedUnsafeBulkRef Method, Increment the referencecount
        /// </summary>		
        public void AddProcessSharedUnsafeBulkRef()
        {
            referenceCount++;
        }

        /// <summary>
        /// ProcessSharedUnsafeBulkRef Property to access IntPtr which load pixels from access if not alreay loaded
        /// Incremets reference count also
        /// </summary>		
        public IntPtr ProcessSharedUnsafeBulkRef
        {
            // Every read of this property takes a reference. Each read must be paired with one
            // ReleaseProcessSharedUnsafeBulkRef call, or the native object stays alive.
            get
            {
                Log.LogDebug(LogEvent.bulkDataWrapper,"IBulkDataProcessSharedAccess :: ProcessSharedBulkRef called..");
                // Get Pixels from Native Access
                if (memPtr == IntPtr.Zero)
                {
                    LoadPixels();
                }
                AddProcessSharedUnsafeBulkRef();
                return memPtr;
            }
        }

        /// <summary>
        /// ReleaseProcessSharedUnsafeBulkRef Method ,Decrement the reference count. If count becomes zero release DeviceAccess object
        /// </summary>
        public void ReleaseProcessSharedUnsafeBulkRef()
        {
            // Extra releases are ignored once the count is zero, so the count never goes negative
            // and the native object is not disposed twice through this path.
            if (referenceCount > 0)
            {
                referenceCount--;
                if ((referenceCount == 0))
                {
                    // Disposing the owner invalidates the memory, so the cached pointer is
                    // cleared. A later access then reloads the pixels through LoadPixels.
                    loadableDicomObject.Dispose();
                    memPtr = IntPtr.Zero;
                }
            }
        }

        #endregion
        #region Private Method
        /// <summary>
        /// This method Load Pixels from Object.
        /// </summary>
        private void LoadPixels()
        {
            HighPerformanceTimer elapsedTime=null;
            if (LogEvent.performanceTimers.isOn)
            {
                elapsedTime = new HighPerformanceTimer();
                elapsedTime.Start();
            }
            try
            {
                // Reading Pixels goes to the native object and may be slow. Any failure is wrapped
                // in FailException with the original exception kept as the inner exception.
                memPtr = loadableDicomObject.Pixels;
            }
            catch (Exception e)
            {
                throw new FailException("Could not load Pixel Data..", e);
            }
            finally
            {
                if (LogEvent.performanceTimers.isOn)
                {
                    elapsedTime.Stop();
                    Log.LogDebug(LogEvent.performanceTimers, " PerfLog:: Time taken to get Pixles from Device Access is " + elapsedTime.RunningMilli + " ms");
                }
            }
        }
        #endregion
        #region IDisposable Members

        /// <summary>
        /// Dispose method of IDisposable interface.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Overload function of the Dispose.
        /// </summary>
        /// <param name="disposing">true if object is being disposed</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                // The native object is disposed here while references are outstanding or pixels are
                // still loaded. Otherwise the last release has already disposed it.
                if (this.referenceCount!= 0 || memPtr != IntPtr.Zero)
                {
                        loadableDicomObject.Dispose();
                        memPtr = IntPtr.Zero;
                }
                this.disposed = true;
            }
        }

        #endregion
    }
}
