/*
 * Resolves relative file names against a read-only media directory and opens them for reading. The
 * bare name DICOMDIR is taken from a separate mirror directory instead of the home directory. Both
 * directories are read from the configuration data object when it is assigned, and the home
 * directory can also be set through DICOMHomeDir. Every write attempt throws.
 */
using System.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Access
{
    public class MediaDevice : FileDevice, IConfiguration, IMediaStatus  {

        public MediaDevice() {
        }

        public override IByteInputStream OpenFileRead(string filePath) {

            // homeDir must be set before this call. Paths already starting with it are used
            // unchanged. For example, with homeDir C:\media, "IMAGES\IM1" becomes
            // C:\media\IMAGES\IM1 and "DICOMDIR" becomes mirrorDirectory\DICOMDIR. The DICOMDIR
            // match is exact and case-sensitive.
            if (!filePath.StartsWith(homeDir)) {
                if ("DICOMDIR".Equals(filePath)) {
                    filePath = mirrorDirectory + "\\" + filePath;
                } else {
                    filePath = homeDir + "\\" + filePath;
                }
            }
            if (LogEvent.mediaAccess.isOn) {
                Log.LogInfo(LogEvent.mediaAccess, "File - reading: " + filePath);
            }
            return new FileConnection(filePath, false);
        }

        public override IByteOutputStream OpenFileWrite(string filePath) {
            // Writes are refused for any path, and the exception carries an error code that
            // callers can test.
            FailException failException = new FailException("Write not supported on this media");
            failException.ErrorCode = 4100;
            throw failException;
        }

        public override string DICOMHomeDir {
            get {
                return homeDir;
            }
            set {
                homeDir = value;
            }
        }


        /// <summary>
        /// Uses the same resolution as OpenFileRead, so existence checks and reads look at the same
        /// path.
        /// </summary>
        public override bool FileExists(string path) {
            if (!path.StartsWith(homeDir)) {
                if ("DICOMDIR".Equals(path)) {
                    path = mirrorDirectory + "\\" + path;
                } else {
                    path = homeDir + "\\" + path;
                }
            }
            return File.Exists(path);
        }

        /// <summary>
        /// This sets the configuration info needed by this connection
        /// </summary>
        public Public.Interfaces.DataAccess.DataObject.IDataObject ConfigurationData {
            get { 
                return configurationData; 
            }
            set {
                configurationData = value;
                // Assigning null keeps the previous homeDir and mirrorDirectory. Non-null data
                // overwrites both with whatever GetStringValue returns for each tag.
                if ( configurationData != null ) {
                    homeDir = DAIUtil.GetStringValue(configurationData, 0x30011024u);
                    mirrorDirectory = DAIUtil.GetStringValue(configurationData, 0x30011490u);
                }
            }
        }

        private IDataObject configurationData;

        // this is a directory for mirroring a DVD
        private string mirrorDirectory;

        private string homeDir;

    }
}
