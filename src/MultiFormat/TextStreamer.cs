/*
 * Writes data objects as text through a streamer taken from the STREAMER broker, with attribute
 * names and DICOM representations switched on. Output goes either to a byte stream the caller
 * supplies or to a named file opened in append mode. In file mode each WriteDataObject closes the
 * file when done and the next call reopens it for appending, so successive objects accumulate in
 * one file in call order; in stream mode the caller's stream is left open.
 */
namespace Zentevik.EvvaVex.Private.Connectivity.MultiFormat
{
    using System.IO;
    using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
    using Zentevik.EvvaVex.Private.Base.Utilities.IO;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
    using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Streamer;
    using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
    using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
    using Zentevik.EvvaVex.Private.Base.Utilities.Logging;

    /*
    ** ---------------------------------------------------------------------------
    **  Class Type: TextStreamer
    ** ---------------------------------------------------------------------------
    */
    /// <summary>
    /// Class used to write text datastreams.
    /// </summary>
    public class TextStreamer : IMultiFormatStreamer, IDataObjectOutput
    {
        private IDataObject configurationData;
        private IByteOutputStream outputStream;
        /// <summary>
        /// Open file handle in file mode; null in stream mode and after each write has closed it.
        /// </summary>
        private FileStream writeStream;
        /// <summary>
        /// Remembered so a later write can reopen the file; null marks stream mode.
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
        public TextStreamer()
        {
            if (LogEvent.streamer.isOn)
            {
                Log.LogInfo(LogEvent.streamer, "Instantiating TextStreamer");
            }
        }


        /*
        ** -----------------------------------------------------------------------
        **  Method:      Init (interface implementation of IDataObjectStream)
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Initialize the textstreamer to an output stream
        /// </summary>
        public virtual void Init(IByteOutputStream theOutputSteam, IDataObject config)
        {
            // Releases any file left by an earlier file-mode Init; clearing the name stops
            // WriteDataObject from reopening that file once writing has switched to the caller's
            // stream.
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
        /// Initialize the textstreamer, by opening a file stream     
        /// </summary>
        public virtual void Init(string fileName, IDataObject config)
        {
            // Closes a previously opened file before switching to the new one, so re-initialising
            // does not leave the old handle open.
            CloseWriteStream();

            // Append keeps the existing content and adds new text at the end, whereas the PNG and
            // TIFF streamers create their files anew.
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
                return ".txt";
            }
        }


        /*
        ** -----------------------------------------------------------------------
        **  Method:      WriteDataObject(IDataObjectOutput.WriteDataObject)
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Writes the specified Data Object as text, including attribute names
        /// and DICOM representations.
        /// </summary>
        public virtual void WriteDataObject(IDataObject dataObject)
        {
            IDataObjectOutputStream streamer =
                (IDataObjectOutputStream)
                Broker.GetBroker("STREAMER").CreateInstance("IDataObjectOutputStream");

            IDataDictionary dictionary = null;

            // Prefers the object's own dictionary and falls back to the default when the object
            // does not offer one or offers null.
            if (dataObject is IGetDataDictionary) 
            {
                dictionary = ((IGetDataDictionary)dataObject).Dictionary;
            }

            if (dictionary == null)
            {
                dictionary = DAIDictionaryUtil.PIIMDictionary;
            }

            IDataObjectOutputStreamCtl outputStreamCtl = (IDataObjectOutputStreamCtl)streamer;

            outputStreamCtl.Dictionary = dictionary;

            outputStreamCtl.IsWritingAttributeNames = true;            

            outputStreamCtl.IsWritingDICOMRepresentation = true; 
            
            // Example: Init with a file name, then two writes. The first write uses the stream
            // Init opened and closes it; the second reopens the file here in append mode, so both
            // objects end up in the file.
            if (outputFileName != null && writeStream == null)
            {
                writeStream = FileUtil.GetFullAccessStreamForWrite(outputFileName, FileMode.Append);
                outputStream = new StreamToByteOutputStreamConverter(writeStream);
            }

            try
            {
                // The streamer writes to a Stream, so the byte output stream is wrapped for it.
                streamer.WriteDataObject(new ByteOutputStreamToStreamConverter(outputStream), dataObject);
            }
            finally
            {
                // Closing in finally releases the file even when writing throws; in stream mode
                // writeStream is null and nothing is closed.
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
