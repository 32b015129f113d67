namespace Zentevik.EvvaVex.Private.Connectivity.MultiFormat
{
    using System.IO;
    using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
    using Zentevik.EvvaVex.Private.Base.Utilities.IO;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
    using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
    using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
    using Zentevik.EvvaVex.Private.Interfaces.Utilities;
    using Zentevik.EvvaVex.Private.Interfaces.Viewing;
    using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
    using Zentevik.EvvaVex.Private.Interfaces.Viewing.Display;

    /*
    ** ---------------------------------------------------------------------------
    **  Class Type: TIFFStreamer
    ** ---------------------------------------------------------------------------
    */
    /// <summary>
    /// Class used to write TIFF datastreams.
    /// </summary>
    public class TIFFStreamer : IMultiFormatStreamer, IDataObjectOutput
    {
        /// <summary>
        /// Given to the codec only when it supports configuration.
        /// </summary>
        private IDataObject configurationData;
        private IByteOutputStream outputStream;
        private FileStream fileWriteStream;

        /// <summary>
        /// Fixed, so the codec always comes from this context.
        /// </summary>
        private readonly string brokerContext = "MULTIFORMAT";


        /*
        ** -----------------------------------------------------------------------
        **  Method:      Constructor
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Constructor
        /// </summary>
        public TIFFStreamer()
        {
            if (LogEvent.streamer.isOn)
            {
                Log.LogInfo(LogEvent.streamer, "Instantiating TIFFStreamer");
            }
        }


        /*
        ** -----------------------------------------------------------------------
        **  Method:      Init (interface implementation of IDataObjectStream)
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Initialize the TIFF streamer to an output stream.
        /// </summary>
        public virtual void Init(IByteOutputStream theOutputSteam, IDataObject config)
        {
            // The caller owns this stream; this class never closes it.
            outputStream = theOutputSteam;

            configurationData = config;
        }


        /*
        ** -----------------------------------------------------------------------
        **  Method:      Init (interface implementation of IMultiFormatStream)
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Initialize the TIFF streamer, by opening a file stream.
        /// </summary>
        /// <param name="fileName">Name of file</param>
        public virtual void Init(string fileName, IDataObject config)
        {
            // FileMode.Create replaces any existing file content.
            FileStream theWriteStream =
                FileUtil.GetFullAccessStreamForWrite(fileName, FileMode.Create);
            fileWriteStream = theWriteStream;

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
                return ".tif";
            }
        }


        /*
        ** -----------------------------------------------------------------------
        **  Method:      WriteDataObject(IDataObjectOutput.WriteDataObject)
        ** -----------------------------------------------------------------------
        */
        /// <summary>
        /// Writes the specified Data Object, by converting it to TIFF format
        /// </summary>
        public virtual void WriteDataObject(IDataObject dataObject)
        {
            // The dataObject has to be created from MultiFormatBroker.
            // The other option is to maintain both the Repository Broker and 
            // MultiFormat broker simultaneously and use appropriate converter - expensive.

            ICodec codec = (ICodec)Broker.GetBroker(brokerContext).CreateInstance("ICodec");

            // Initialise the codec first; the configuration and the encoding both depend on it.
            codec.Init(dataObject);

            if (codec is IConfiguration)
            {
                ((IConfiguration)codec).ConfigurationData = configurationData;
            }
            // The TIFF is built fully in memory before copying, so memory use grows with image
            // size.
            MemoryStream stream = new MemoryStream();

            codec.WriteTiffStream(stream);

            // Copy chunk size in bytes; for example, a 20000-byte image is written as 16384 and
            // 3616 bytes.
            const int blockSize = 16384;

            byte[] buffer = new byte[blockSize];

            // Rewound because encoding leaves the position at the end of the stream.
            stream.Position = 0;

            int nBytes;

            // Stops once Read returns 0, after all encoded bytes have been copied.
            do
            {
                nBytes = stream.Read(buffer, 0, buffer.Length);

                outputStream.WriteBytes(nBytes, 0, buffer);

            } while (nBytes > 0);

            stream.Close();

            if (fileWriteStream != null)
            {
                fileWriteStream.Close();
                fileWriteStream = null;
            }
        }
    }
}
