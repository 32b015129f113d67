/*
 * Reads a DICOM file's meta header and the dataset after it in separate steps.
 * ReadMetaHeaderAndStream opens the file, reads the meta header and returns the open stream, which
 * ReadDataSet can then read on with the transfer syntax the caller supplies.
 * ReadMetaHeader(string) reads only the header, closes the file and returns where reading stopped.
 * ReadMetaHeader(string) and ReadDataSet pass DICOMException through unchanged and wrap other
 * errors in FailException, while ReadMetaHeaderAndStream wraps both; file names go through
 * PatientAnonymization before they reach a message.
 */
using System;
using System.IO;

using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;


using Zentevik.EvvaVex.Private.Connectivity.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
    public class DICOMCopyUtils
    {
        /// <summary>
        /// Leaves the returned stream open, positioned after the meta header, so the caller can go
        /// on reading the dataset and must close it. On failure the stream is closed here.
        /// </summary>
        public static IByteInputStream ReadMetaHeaderAndStream(string fileName, IDataObject metaHeader)
        {
            // Stays null if opening the file fails, a case CloseAfterFailure allows for.
            IByteInputStream byteInputStream = null;
            try
            {
                byteInputStream = CreateByteInputStream(fileName);
                // metaHeader must implement IGetDataDictionary; its dictionary is the one the
                // header is read against.
                IDataDictionary dictionary = ((IGetDataDictionary)metaHeader).Dictionary;
                DICOMDataObjectInputStream metaHeaderStream = new DICOMDataObjectInputStream (byteInputStream, dictionary);
                ReadMetaHeader(metaHeaderStream, metaHeader, false);
            }
            catch(DICOMException e)
            {
                if(LogEvent.unknown.IsOn)
                {
                    Log.LogStackTrace(LogEvent.unknown,e);
                }
                CloseAfterFailure(byteInputStream);
                // The DICOMException message is kept as the FailException message.
                throw new FailException(e.Message, e);
            }
            catch(Exception exception)
            {
                if(LogEvent.unknown.IsOn)
                {
                    Log.LogStackTrace(LogEvent.unknown,exception);
                }
                CloseAfterFailure(byteInputStream);
                // Other errors report the anonymized file name and the exception's type name.
                throw new FailException("Unable to Open the File " + PatientAnonymization.AnonymizePatientInfoForDeployment(fileName) + " , Caught exception: " + exception.GetType().FullName, exception);      
            }
            return byteInputStream;
        }

        /// <summary>
        /// With a preamble, the meta header is read with a fixed transfer syntax. Without one,
        /// forgivePreamble lets the stream determine the syntax itself; otherwise a DICOMException
        /// is thrown. PauseAfterMetaHeader makes ReadDataObject stop at the end of the meta header,
        /// so the returned Offset is where that reading stopped.
        /// </summary>
        public static int ReadMetaHeader(DICOMDataObjectInputStream dataObjectInputStream, IDataObject metaHeader, bool forgivePreamble)
        {
            bool foundPreamble = dataObjectInputStream.SkipDICOMPreamble();
            if (foundPreamble)
            {
                IDICOMTransferSyntax ts = new DICOMTransferSyntax();
                ts.InitFromUID("1.2.840.10008.1.2.1");
                dataObjectInputStream.TransferSyntax = ts;
            }
            else
            {
                if (forgivePreamble)
                {
                    dataObjectInputStream.DetermineTransferSyntax();
                }
                else
                {
                    throw new DICOMException("Not a DICOM file: No Preamble.");
                }
            }
            dataObjectInputStream.PauseAfterMetaHeader();
            dataObjectInputStream.ReadDataObject((IDataObjectModify)metaHeader);
            return dataObjectInputStream.Offset;
        }

        /// <summary>
        /// Reads the header with the preamble required and returns the offset where reading
        /// stopped; the file is closed in the finally block whenever it was opened.
        /// </summary>
        public static int ReadMetaHeader(string fileName, IDataObject metaHeader)
        {
            int offset = 0;
            IByteInputStream byteInputStream = null;
            try
            {
                byteInputStream = CreateByteInputStream(fileName);
                IDataDictionary dictionary = ((IGetDataDictionary)metaHeader).Dictionary;
                DICOMDataObjectInputStream metaHeaderStream = new DICOMDataObjectInputStream(byteInputStream, dictionary);

                offset = ReadMetaHeader(metaHeaderStream, metaHeader, false);
            }
            catch(DICOMException)
            {
                // DICOMException passes through unwrapped.
                throw;
            }
            catch (Exception exception)
            {
                if (LogEvent.unknown.IsOn)
                {
                    Log.LogStackTrace(LogEvent.unknown, exception);
                }
                throw new FailException("Unable to Read the metaHeader of the file "
                    + PatientAnonymization.AnonymizePatientInfoForDeployment(fileName)+ ". Exception : " + exception.GetType().FullName, exception);
            }
            finally
            {
                // A close failure is thrown from the finally block, so it takes the place of any
                // exception already propagating.
                if(byteInputStream != null)
                {
                    try
                    {
                        ((IIOControl)byteInputStream).Close();
                    }
                    catch(Exception exception)
                    {
                         if (LogEvent.unknown.IsOn)
                        {
                            Log.LogStackTrace(LogEvent.unknown, exception);
                        }
                        throw new FailException("Unable to close byte input stream. Exception : " + exception.GetType().FullName, exception);
                    }
                }
            }
            return offset;
        }

        /// <summary>
        /// Reads the dataset from the stream's current position using the given transfer syntax UID
        /// and the dataset's own dictionary.
        /// </summary>
        public static void ReadDataSet(string transferSyntax, IByteInputStream byteInputStream, bool importContext, IDataObject dataset)
        {
            try
            {
                IDataDictionary dictionary = ((IGetDataDictionary)dataset).Dictionary;
                DICOMDataObjectInputStream inputStream = new DICOMDataObjectInputStream(byteInputStream, dictionary);

                IDICOMTransferSyntax ts = new DICOMTransferSyntax();
                ts.InitFromUID(transferSyntax);
                inputStream.TransferSyntax = ts;
                // Bulk data is set to load lazily, and importContext is passed through unchanged.
                inputStream.SetLazyBulkData = true;
                inputStream.ImportContext = importContext;
                inputStream.ReadDataObject((IDataObjectModify)dataset);
            }
            catch (DICOMException)
            {
                throw;
            }
            catch (Exception exception)
            {
                // Other errors carry the full exception text in the message.
                throw new FailException("Unable to Read the dataset" + exception.ToString(), exception);
            }
        }


        /// <summary>
        /// Creates and returns an Input byte stream from fileName
        /// </summary>
        private static IByteInputStream CreateByteInputStream(string fileName)
        {
            return new FileConnection(fileName, false);
        }

        /// <summary>
        /// Closes a stream that will not be returned; a failure on close is only logged.
        /// </summary>
        private static void CloseAfterFailure(IByteInputStream byteInputStream)
        {
            // Null when the file could not be opened.
            if (byteInputStream == null)
            {
                return;
            }
            try
            {
                ((IIOControl)byteInputStream).Close();
            }
            catch (Exception exception)
            {
                if (LogEvent.unknown.IsOn)
                {
                    Log.LogStackTrace(LogEvent.unknown, exception);
                }
            }
        }
    }
}
