/*
 * Writes each data object as its own file in a FileDevice directory, through an
 * IMultiFormatStreamer created by the broker for the current context. Nearly every file-system,
 * eject and media-status member forwards to the FileDevice by casting it to the matching
 * interface. WriteDataObject optionally dumps the object and makes sure the home directory exists.
 * WriteToFile then appends an extension from the streamer or the object's mime type, streams the
 * object and closes the stream, removing the file if writing fails. The constructor's context,
 * MULTIFORMAT_TIFF, selects the broker that creates streamers.
 */
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Media;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using System;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Access {
    /// <summary>
    /// A connection to a directory where data files are stored. Writes separate 
    /// files for each object acquired using the Dicom File Service.
    /// </summary>
    public class MultiFormatConnection : DICOMAccessLevelConnection, IDICOMHomeDir, IFileSystem,
                                                 IEject, IMediaStatus, IDataObjectURLOutput, IGetVolumeLabel {

        /// <summary>
        /// All storage goes through this device. Its home directory comes from the properties, from
        /// the DICOMHomeDir setter, or stays unset.
        /// </summary>
        private FileDevice fileDevice;


        protected internal IBroker contextBroker;

        /// <summary>
        /// Constructor
        /// </summary>
        public MultiFormatConnection() {

            fileDevice = new FileDevice();

            // ReadPropertiesSpecific writes into fileDevice, so the device is created before
            // properties are loaded.
            LoadProperties("Zentevik.EvvaVex.Private.Connectivity.Dicom.Access.Properties.MultiFormatAccessLevelBundle");

            // Assigning BrokerContext also resolves contextBroker, which WriteToFile needs to
            // create its streamer.
            BrokerContext = "MULTIFORMAT_TIFF";
        }


        protected override void ReadPropertiesSpecific(PropertyBundle properties) {
            // If the homeDir key is missing, the device's home directory is left unchanged.
            string readStr = (string)properties["homeDir"];
            if (readStr != null) {
                ((IDICOMHomeDir)fileDevice).DICOMHomeDir = readStr;
            }
        }

        public virtual string DICOMHomeDir {
            get {
                return ((IDICOMHomeDir)fileDevice).DICOMHomeDir;
            }

            set {
                ((IDICOMHomeDir)fileDevice).DICOMHomeDir = value;
            }
        }

        /// <summary>
        /// Accepts a DICOMDIR context; this connection does not use it.
        /// </summary>
        public virtual DICOMDirContext DICOMDirOpenContext {
            set {
            }
        }

        public override string BrokerContext {
            set {
                w = value;
                // The broker is looked up on every assignment, so contextBroker always follows the
                // latest context name stored in w.
                contextBroker = Broker.GetBroker(w);
            }
        }

        public virtual void Rm(string filePath) {
            ((IFileSystem)fileDevice).Rm(filePath);
        }

        public virtual void MkDir(string filePath) {
            ((IFileSystem)fileDevice).MkDir(filePath);
        }

        /// <summary>
        /// List the files in this directory.
        /// </summary>
        public virtual System.Collections.ArrayList Ls(string filePath) {
            return ((IFileSystem)fileDevice).Ls(filePath);
        }

        /// <summary>
        /// Rename the file.
        /// </summary>
        public virtual void Move(string oldFilePath, string newFilePath) {
            ((IFileSystem)fileDevice).Move(oldFilePath, newFilePath);
        }

        public virtual long AvailableFreeSpace {
            get {
                return ((IFileSystem)fileDevice).AvailableFreeSpace;
            }
        }


        public virtual long Capacity {
            get {
                return ((IFileSystem)fileDevice).Capacity;
            }
        }

        public virtual int FileSystemStatus {
            get {
                return ((IFileSystem)fileDevice).FileSystemStatus;
            }
        }

        /// <summary>
        /// A file system can be dirty (i.e., not up to date with the real data) for numerous reasons.
        /// Call this to determine whether it is dirty.
        /// </summary>
        public virtual bool IsDirty() {
            return ((IFileSystem)fileDevice).IsDirty();
        }

        public virtual bool FileExists(string path) {
            return ((IFileSystem)fileDevice).FileExists(path);
        }


        public virtual bool CanEject() {
            return ((IEject)fileDevice).CanEject();
        }

        public virtual void Eject() {
            ((IEject)fileDevice).Eject();
        }

        public virtual void MediaLoad() {
            ((IEject)fileDevice).MediaLoad();
        }

        public virtual bool WritableMedia {
            get {
                return ((IMediaStatus)fileDevice).WritableMedia;
            }
        }
        public virtual long MediaCapacity() {
            return ((IMediaStatus)fileDevice).MediaCapacity();
        }
        public virtual long MediaFreeSpace() {
            return ((IMediaStatus)fileDevice).MediaFreeSpace();
        }

        public virtual void TestMediaStatus() {
            ((IMediaStatus)fileDevice).TestMediaStatus();
        }

        public virtual void WriteDataObject(string fileName, IDataObject dummy, IDataObject dataObject) {

            IDICOMAsciiDumper dumper;
            // && binds tighter than ||. A dump therefore happens when objectDump is on and back
            // doors are enabled, or whenever logDirectoryDataWrite is set, whatever the log flag.
            if (LogEvent.objectDump.isOn && SystemConstants.BackDoors || logDirectoryDataWrite != null) {

                if (dataObject != null) {
                    dumper = (IDICOMAsciiDumper)Broker.GetBroker("DICOM").CreateInstance("IDICOMAsciiDumper");
                    dumper.SetupAndDumpObject(fileName, 105, 204, 303, logDirectoryDataWrite, null, dataObject);
                }
            }

            string homeDir = fileDevice.DICOMHomeDir;
            // A null, empty or whitespace home directory skips this step. Otherwise listing probes
            // whether the directory exists; an IOException triggers MkDir, and a second
            // IOException is swallowed so writing goes ahead either way.
            if ((homeDir != null) && (homeDir.Trim() != "")) {
                try {
                    fileDevice.Ls("");
                } catch (System.IO.IOException) {
                    try {
                        fileDevice.MkDir("");
                    } catch (System.IO.IOException) {
                    }
                }
            }
            WriteToFile(fileName, dataObject);
        }

        ///<summary>
        /// Return the volume label of the media associated with this connection.
        ///</summary>
        public virtual string VolumeLabel {
            get {
                return ((IGetVolumeLabel)fileDevice).VolumeLabel;
            }
        }

        /// <summary>
        /// A null dataObject writes nothing and creates no file. A new encoder is created on each
        /// call, so no encoder state carries over between objects.
        /// </summary>
        protected internal virtual void WriteToFile(string fileName, IDataObject dataObject) {
            if (dataObject != null) {

                IMultiFormatStreamer encoder = (IMultiFormatStreamer)contextBroker.CreateInstance("IMultiFormatStreamer");
                // If GetFileExtension returns null, the concatenation adds nothing and the file
                // keeps the bare name.
                fileName += GetFileExtension(dataObject, encoder);
                IByteOutputStream imageStreamOut = fileDevice.OpenFileWrite(fileName);
                encoder.Init(imageStreamOut, configurationData);
                try {
                    ((IDataObjectOutput)encoder).WriteDataObject(dataObject);
                } catch (Exception) {
                    // On failure the stream is closed first, then the partial file is removed, and
                    // the original exception is rethrown with its stack trace. Errors from closing
                    // or removing are ignored.
                    try {
                        ((IIOControl)imageStreamOut).Close();
                    } catch (Exception) {
                    }
                    try {
                        Rm(fileName);
                    } catch (Exception) {
                    }
                    throw;
                }
                // A close error after a successful write is swallowed, so the caller sees success.
                try {
                    ((IIOControl)imageStreamOut).Close();
                } catch (Exception) {
                }

            }
        }


        private string GetFileExtension(IDataObject dataObject, IMultiFormatStreamer encoder) {
            string extn = encoder.FileExtension;

            //the file extension is null, determine from the mime type tag
            if(extn == null) {
                // For example, "image/jpeg" splits into two parts and yields ".jpeg". "a/b/c"
                // splits into three parts, is logged, and leaves extn null. A missing tag or a
                // value without a slash also returns null.
                string mimeType = DAIUtil.GetStringValue(dataObject, 0x420012u);
                if (mimeType != null && mimeType.Contains("/")) {
                    string[] mimeComponents = mimeType.Split('/');
                    if (mimeComponents.Length != 2) {

                        Log.LogInfo(LogEvent.unknown, "Mime Type is not of the form x/y for " + dataObject.Type +
                            " . Hence no file with no extension would be created.");
                    } else {
                        extn = "." + mimeComponents[1];
                    }
                }
            }
            return extn;
        }

        /// <summary>
        /// return a representation of the file device
        /// </summary>
        public override string ToString() {
            return "MultiFormatConnection: Home Directory = " + ((IDICOMHomeDir)fileDevice).DICOMHomeDir;
        }
    }
}
