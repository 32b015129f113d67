/*
 * Prints data objects in Unicode mode through a print writer taken from the DEFAULT broker. It
 * writes either to a caller-supplied byte stream or to a file opened for appending. In file mode
 * it closes the file after each object and reopens it on the next write, so repeated writes add to
 * one file in call order, while a caller's stream stays open.
 */
namespace Zentevik.EvvaVex.Private.Connectivity.MultiFormat
{
    using System.IO;
    using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
    using Zentevik.EvvaVex.Private.Base.Utilities.IO;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
    using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
    using Zentevik.EvvaVex.Private.Interfaces.Dicom;
    using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
    using Zentevik.EvvaVex.Private.Base.Utilities.Logging;

    /*
    ** ---------------------------------------------------------------------------
    **  Class Type: UNICODEStreamer
    ** ---------------------------------------------------------------------------
    */
    /// <summary>
    /// Class used to write UNICODE datastreams.
    /// </summary>
    public class UNICODEStreamer : IMultiFormatStreamer, IDataObjectOutput
    {
        private IDataObject configurationData;
        private IByteOutputStream outputStream;
        /// <summary>
        /// Set only in file mode and cleared whenever a write or re-initialisation closes it.
        /// </summary>
        private FileStream writeStream;
        /// <summary>
        /// Kept so WriteDataObject can reopen the file after an earlier write closed it; null means
        /// output goes to the caller's stream.
        /// </summary>
        private string outputFileName;


        /*
        ** -----------------------------------------------------------------------
        **  Method:      Constructor
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Constructor
        /// </summary>
        public UNICODEStreamer()
		{
            if (LogEvent.streamer.isOn)
            {
                Log.LogInfo(LogEvent.streamer, "Instantiating UNICODEStreamer");
            }
        }


        /*
        ** -----------------------------------------------------------------------
        **  Method:      Init (interface implementation of IDataObjectStream)
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Initialize the UNICODE streamer to an output stream
        /// </summary>
        public virtual void Init(IByteOutputStream theOutputSteam, IDataObject config)
        {
            // Any file from a previous file-mode Init is closed, and the name is cleared, so later
            // writes go only to the supplied stream.
            CloseWriteStream();
            outputFileName = null;

            outputStream = theOutputSteam;

            configurationData = config;
        }


        /*
        ** -----------------------------------------------------------------------
        **  Method:      Init (interface implementation of IMultiFormatStream)
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Initialize the UNICODEstreamer, by opening a file stream
        /// </summary>
        public virtual void Init(string fileName, IDataObject config)
        {
            // Releases the previous file before opening the new one, so switching files does not
            // leave a handle open.
            CloseWriteStream();

            FileStream theWriteStream =
                FileUtil.GetFullAccessStreamForWrite(fileName, FileMode.Append);

            writeStream = theWriteStream;
            outputFileName = fileName;
            outputStream = new StreamToByteOutputStreamConverter(theWriteStream);

            configurationData = config;
        }


        /*
        ** -----------------------------------------------------------------------
        **  Method:      IDataObjectOutput
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Returns the image file extension
        /// </summary>
        public virtual string FileExtension
        {
            get 
            {
                return ".uni";
            }
        }


        /*
        ** -----------------------------------------------------------------------
        **  Method:      WriteDataObject(IDataObjectOutput.WriteDataObject)
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Writes the specified Data Object in UNICODE mode
        /// </summary>
        public virtual void WriteDataObject(IDataObject dataObject)
        {  
            IDICOMObjectPrintWriter printWriter =
                (IDICOMObjectPrintWriter)
                Broker.GetBroker("DEFAULT").CreateInstance("IDICOMObjectPrintWriter");

            // Reopens the file in append mode when an earlier write has closed it. Example: after
            // Init(fileName), the first write uses the stream Init opened, and the second reopens
            // it here so its text follows the first object's.
            if (outputFileName != null && writeStream == null)
            {
                writeStream = FileUtil.GetFullAccessStreamForWrite(outputFileName, FileMode.Append);
                outputStream = new StreamToByteOutputStreamConverter(writeStream);
            }

            try
            {
                // The print writer takes a Stream, so the byte output stream is wrapped; in file
                // mode the wrapped stream writes into the file opened above or by Init.
                ByteOutputStreamToStreamConverter stream = new ByteOutputStreamToStreamConverter(outputStream);

                // Unicode mode is switched on for every call, so a shared print writer instance
                // would still print this object in that mode.
                printWriter.UnicodeMode = true;
                printWriter.OutputStream = stream;
                printWriter.PrintDataObject(dataObject);
                // Flushed so the printed text reaches the underlying stream before returning; a
                // file opened by Init is closed below.
                stream.Flush();
            }
            finally
            {
                // Runs even when printing fails, so a file opened in file mode is always released;
                // in stream mode nothing is closed.
                CloseWriteStream();
            }
        }

        private void CloseWriteStream()
        {
            if (writeStream != null)
            {
                writeStream.Close();
                writeStream = null;
            }
        }
    }
}
