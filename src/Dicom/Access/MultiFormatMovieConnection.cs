/*
 * Writes the frames of a multiframe object through one long-lived streamer instead of a new one
 * per call. The streamer is re-initialized with the home directory, file name and streamer
 * extension only when the file name changes. Later calls with the same name keep writing to that
 * target. If writing throws, fileName plus the extension is removed and the exception is rethrown.
 */
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using System.IO;
using System.Text;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Access {
    /// <summary>
    /// A connection to a directory where data files are stored for a multiframe image. Writes a separate file per frame
    /// acquired using the Dicom File Service.
    /// </summary>
    public class MultiFormatMovieConnection : MultiFormatConnection {
        /// <summary>
        /// Constructor
        /// </summary>
        public MultiFormatMovieConnection() {
        }

        /// <summary>
        /// Each incoming name is compared with this one to decide whether to re-initialize the
        /// encoder. It is not reset after a failure, so a retry with the same name reuses the
        /// existing initialization.
        /// </summary>
        private string currentFileName;

        internal IMultiFormatStreamer encoder;


        protected internal override void WriteToFile(string fileName, IDataObject dataObject) {
            if (encoder == null) {
                encoder = (IMultiFormatStreamer)contextBroker.CreateInstance("IMultiFormatStreamer");
            }
            if (dataObject != null && fileName != null) {
                if (!fileName.Equals(currentFileName)) {
                    currentFileName = fileName;
                    StringBuilder fileNameBuilder = new StringBuilder(DICOMHomeDir);
                    fileNameBuilder.Append("\\");
                    fileNameBuilder.Append(fileName);
                    fileNameBuilder.Append(encoder.FileExtension);
                    encoder.Init(fileNameBuilder.ToString(), configurationData);
                }
            }

            // This runs even when dataObject or fileName is null, handing the object to whatever
            // target the encoder was last initialized with.
            try {
                ((IDataObjectOutput)encoder).WriteDataObject(dataObject);
            } catch (IOException) {
                try {
                    // Rm takes the name without the home directory prefix, while Init above was
                    // given the full path.
                    Rm(fileName + encoder.FileExtension);
                } catch (System.Exception) {
                }
                throw;
            } catch (System.Exception) {
                try {
                    Rm(fileName + encoder.FileExtension);
                } catch (System.Exception) {
                }
                throw;
            }
        }
    }
}
