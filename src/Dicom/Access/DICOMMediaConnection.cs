namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Access
{
    using System.IO;
    using System.Collections;
    using System;
    using System.Globalization;
    using System.Collections.Generic;

    using Zentevik.EvvaVex.Public.Exceptions;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
    using Zentevik.EvvaVex.Public.Utilities.Base.Native;
    using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
    using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
    using Zentevik.EvvaVex.Private.Base.Utilities.Config;
    using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
    using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
    using Zentevik.EvvaVex.Private.Base.Utilities.IO;
    using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
    using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Access;
    using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Media;
    using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Media;
    using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
    using Zentevik.EvvaVex.Private.Interfaces.Dicom;
    using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
    using Zentevik.EvvaVex.Private.Interfaces.Job.Performer;
    using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;

    /// <summary>
    /// This class serves as an base class for all the DicomMedia kind of Repositories.
    /// This class provides a transportation layer for the repositories to view the 
    /// generic mediaDevice as a plain File System for traditional File IO.
    /// This class also provides an abstraction for the repository violate from the Media specifics of the 
    /// DICOMMedia Repository.
    /// </summary>
    public abstract class DICOMMediaConnection : DICOMAccessLevelConnection, IFileSystem, IEject, IMediaStatus,
                                                 IDataObjectURLInput, IDataObjectURLOutput, IDICOMStreamInput, IStreamURLOutput,
                                                 IGetVolumeLabel, IMediaAbort, IMediaEvents, IImportContext, Zentevik.EvvaVex.Public.Interfaces.Miscellaneous.IContextAccess, 
                                                 IDICOMExtensible, IOpenFileReadEx
    {
        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        protected DICOMMediaConnection()
        {
        }
        #endregion

        #region Methods

        /// <summary>
        /// Reads the DICOM related settings from the properties, whose details should be consumed by the
        ///     	child classes.
        /// </summary>
        /// <param name="properties"> properties assosiated withe connection.</param>
        protected override void ReadPropertiesSpecific(PropertyBundle properties)
        {
        }

        /// <summary>
        /// Remove a file from the mediaDevice
        /// </summary>
        /// <param name="filePath"> Absolute Path of the file on the media</param>
        /// <exception cref="FailException">If the file can not be removed</exception>
        public virtual void Rm(string filePath)
        {
            ((IFileSystem)mediaDevice).Rm(filePath);
        }

        /// <summary>
        /// Makes a directory on the mediaDevice
        /// </summary>
        /// <param name="filePath"> Absolute path of the directory to be created</param>
        /// <exception cref="FailException">If the dirctory can not be created</exception>
        public virtual void MkDir(string filePath)
        {
            ((IFileSystem)mediaDevice).MkDir(filePath);
        }

        /// <summary>
        /// Scans a given directory and return its files
        /// </summary>
        /// <param name="filePath">The direcotry path</param>
        /// <returns>An ArrayList Containg CLFile Objects</returns>
        /// <exception cref="FailException">If the Ls fails</exception>
        /// <exception cref="NotPresentException">If the file or directory could not be found</exception>
        public virtual ArrayList Ls(string filePath)
        {
            return ((IFileSystem)mediaDevice).Ls(filePath);
        }

        /// <summary>
        /// Moves the file or Directory from the source path to destination path
        /// </summary>
        ///<param name="oldFilePath">The file or directory to be moved</param>
        ///<param name="newFilePath">The path of the new file or directory</param>
        ///<exception cref="FailException">If the file could not be moved</exception>
        public virtual void Move(string oldFilePath, string newFilePath)
        {
            ((IFileSystem)mediaDevice).Move(oldFilePath, newFilePath);
        }

        /// <summary>
        /// The available free space on the mediaDevice
        /// </summary>
        /// <value>Available free space on the mediaDevice.</value>
        public virtual long AvailableFreeSpace
        {
            get { return ((IFileSystem)mediaDevice).AvailableFreeSpace; }
        }

        /// <summary>
        /// The Toal capacity of the mediaDevice
        /// </summary>
        /// <value>Total capacity of the meddiaDevice</value>
        public virtual long Capacity
        {
            get { return ((IFileSystem)mediaDevice).Capacity; }
        }

        /// <summary>
        /// The status of the MediaFileSystem.
        /// </summary>
        public virtual int FileSystemStatus
        {
            get { return ((IFileSystem)mediaDevice).FileSystemStatus; }
        }

        /// <summary>
        /// Checks if the mediaDevice is changed from the last check has been made
        /// </summary>
        /// <returns>returns True if the media has been new loaded / inserted, false otherwise</returns>
        public virtual bool IsDirty()
        {
            return ((IFileSystem)mediaDevice).IsDirty();
        }

        /// <summary>
        /// Checks if a collection of files or directories exists on the mediaDevice or not
        /// </summary>
        /// <param name="path">The file or directory to be checked for</param>
        /// <returns>True if the asked for file or direcory is present in the mediaDevice, false otherwise</returns>
        public virtual bool FileExists(string path)
        {
            return ((IFileSystem)mediaDevice).FileExists(path);
        }

        /// <summary>
        /// Checks to see if the device can eject
        /// </summary>
        /// <returns>True if the device can be ejected</returns>
        public virtual bool CanEject()
        {
            return ((IEject)mediaDevice).CanEject();
        }

        /// <summary>
        /// Ejects the Device if possible
        /// </summary>
        /// <exception cref="MediaEjectException">Thrown if the device cannot be ejected</exception>
        public virtual void Eject()
        {
            ((IEject)mediaDevice).Eject();
        }

        /// <summary>
        /// Loads the media into the device
        /// </summary>
        /// <exception cref="FailException"> Thrown when the mediaDevice needs to be loaded explicitly but does not support 
        /// LoadMedia.</exception>
        /// <exception cref="NotSupportedException">If the mediaDevice needs to be created for the first time and the Media operation for the 
        /// create mediaDevice did not succeed.</exception>
        public virtual void MediaLoad()
        {
            ((IEject)mediaDevice).MediaLoad();
        }

        /// <summary>
        /// Checks if the media loaded is writable or not
        /// </summary>
        /// <value>True if the media is writable, False otherwise</value>
        public virtual bool WritableMedia
        {
            get { return ((IMediaStatus)mediaDevice).WritableMedia; }
        }

        /// <summary>
        /// Gives the capacity of the media
        /// </summary>
        /// <returns>The capcity of the media in bytes</returns>
        /// <exception cref="FailException">Thrown if the mediaDevice does not support this function</exception>
        public virtual long MediaCapacity()
        {
            return ((IMediaStatus)mediaDevice).MediaCapacity();
        }

        /// <summary>
        /// Gives the avaialble free space on the media
        /// </summary>
        /// <returns>The available free space in bytes</returns>
        /// <exception cref="FailException">Thrown if the mediaDevice does not support this function</exception>
        public virtual long MediaFreeSpace()
        {
            return ((IMediaStatus)mediaDevice).MediaFreeSpace();
        }

        /// <summary>
        /// Checls if the mediaDevice is still ready.
        /// </summary>
        /// <exception cref="NotInitializedException">Thrown if the Repository has not yet been initialized</exception>
        public virtual void TestMediaStatus()
        {
            // Devices without media status support are treated as ready.
            if (mediaDevice is IMediaStatus)
            {
                ((IMediaStatus)mediaDevice).TestMediaStatus();
            }
        }

        /// <summary>
        /// 	Opens a stream for reading.
        /// </summary>
        /// <param name = "filePath">The device path or URL.</param>
        /// <param name = "metaHeader">Populated with attributes from the meta header. Will be null if the 
        ///  repository does not contain DICOM meta header information.</param>
        /// <param name = "dataSet">Populated with attributes from the data set.</param>		
        /// <returns>The newly created an opened ByteInputStream of the requested file.</returns>
        public virtual IByteInputStream ReadDataObject(string filePath, IDataObjectModify metaHeader, IDataObjectModify dataSet)
        {
            // uint.MaxValue means read the whole object without pausing.
            return ReadDataObject(filePath, metaHeader, dataSet, uint.MaxValue);
        }

        /// <summary>
        /// 	Opens multiple files for read and reads the DICOM headers.
        /// </summary>
        /// <param name = "filePaths">The device paths or URLs.</param>
        /// <param name="readChunkSize">The chunk of data to be read in a single read op.</param>		
        /// <returns>The newly created an opened ByteInputStream of requested files.</returns>
        public virtual IByteInputStream[] OpenMultipleFilesForRead(string[] filePaths, int readChunkSize)
        {
            // Multi-file opening exists only on extensible repositories.
            if (!IsExtensibleRep)
            {
                throw new FailException("Multiple Dataobject read only supported for Extensible repository");
            }
            HighPerformanceTimer t = new HighPerformanceTimer();
            t.Start();
            IByteInputStream[] byteInputStream = ((IOpenFileReadEx)mediaDevice).OpenMultipleFilesForRead(filePaths, readChunkSize);
            t.Stop();
            Log.LogDebug(LogEvent.timing, t.ElapsedMilliStr + " time to read the DICOM Composite header for files " + filePaths);
            return byteInputStream;
        }

        /// <summary>
        /// 	Opens a stream for reading.
        /// </summary>
        /// <param name = "filePath">The device path or URL.</param>
        /// <param name = "metaHeader">Populated with attributes from the meta header. Will be null if the 
        ///  repository does not contain DICOM meta header information.</param>
        /// <param name = "dataSet">Populated with attributes from the data set.</param>
        /// <param name = "pauseAtTag">Pauses reading after this tag.</param>		
        /// <returns>The newly created an opened ByteInputStream of the requested file.</returns>
        public virtual IByteInputStream ReadDataObject(string filePath, IDataObjectModify metaHeader, IDataObjectModify dataSet, uint pauseAtTag)
        {
            IByteInputStream byteInputStream = CreateByteInputStream(filePath);
            ReadDataObject(filePath, byteInputStream, metaHeader, dataSet, (int)pauseAtTag);
            return byteInputStream;
        }

        /// <summary>
        /// 	Reads the header data of a DICOM based file.
        /// </summary>
        /// <param name = "filePath">The path of the file to read from.</param>
        /// <param name = "metaHeader">Populated with attributes from the meta header. Will be null if the 
        ///  repository does not contain DICOM meta header information.</param>
        /// <param name = "dataSet">Populated with attributes from the data set.</param>		
        public virtual void ReadHeaderData(string filePath, IDataObjectModify metaHeader, IDataObjectModify dataSet)
        {
            IByteInputStream byteInputStream = null;
            try
            {
                // Reading stops just before this tag, which is Pixel Data in DICOM. Only the
                // header attributes are decoded and the bulk pixel values are never read.
                byteInputStream = ReadDataObject(filePath, metaHeader, dataSet, (uint)0x7FE00010);
            }
            
            finally
            {
                try
                {
                    if (byteInputStream is IIOControl)
                    {
                        ((IIOControl)byteInputStream).Close();
                    }
                }
                catch (Exception e)
                {
                    // Ignore exception caused while trying to close partially read stream.
                }
            }
        }

        /// <summary>
        /// 	Writes a data object
        /// </summary>
        /// <param name = "filePath">The path of the file to be written.</param>
        /// <param name = "metaHeader">The data object with the meta header</param>
        /// <param name = "dataSet">The data object with the data set.</param>		
	    public virtual void WriteDataObject(string filePath, IDataObject metaHeader, IDataObject dataSet)
	    {
            // Extensible repositories pass patient, study, series and instance identifiers to the
            // device through fileInfo. That data must be set before CreateByteOutputStream hands
            // it to the media device.
            if (IsExtensibleRep)
            {
                fileInfo = GetFileGenerationInfo(dataSet);
            }

                
            IByteOutputStream byteOutputStream = CreateByteOutputStream(filePath);

            // Pre-growing the target file reserves space for the whole encoded object up front.
            // For example, a 512x512 frame at 2 bytes per pixel is 524288 bytes, so 10 frames
            // reserve 5242880 + 8192 bytes beyond the current length.
            if (contiguousMemoryAllocation)
            {
                // Extra padding, since the last sequence has additional padding.
                const int extraBytes = 8192;

                long newSize = 0;

                // If the data set is a bitmap then add the buffer size
                // to the file buffer size. The buffer needs to be contiguous.
                if (dataSet.HasAttribute(SystemConstants.attribute_PixelData))
                {
                    newSize = MultiFrameUtils.GetFrameSize(dataSet);
                    var numberOfFrames = 1;

                    if (dataSet.HasAttribute(SystemConstants.attribute_NumberOfFrames))
                    {
                        numberOfFrames = DAIUtil.GetIntegerValue(dataSet, DAIDictionaryUtil.DICOMDictionary, SystemConstants.attribute_NumberOfFrames);
                    }
                    newSize *= numberOfFrames;
                } 
                else {
                    // Objects without pixel data get a flat 4096-byte reservation.
                    newSize = 4096;
                }

                var fileConnection = byteOutputStream as FileConnection;
                if (fileConnection != null)
                {
                    var myStream = fileConnection.UnderlyingStream;
                    if (myStream != null)
                    {
                        var desiredFileSize = newSize + extraBytes;
                        long currentFileSize = myStream.Length;
                        try
                        {
                            // If the device cannot extend the file, the length is restored and
                            // encoding goes on without the reservation instead of failing the
                            // write.
                            myStream.SetLength(currentFileSize + desiredFileSize);
                        } 
                        catch (Exception _)
                        {
                            // it is better to silently ignore the diversion from contiguousMemoryAllocation than to fail while encoding
                            myStream.SetLength(currentFileSize);
                        }
                    }
                }
            }


            try
            {
                WriteDataObject(filePath, byteOutputStream, metaHeader, dataSet);

                IDICOMExtensible extensible = byteOutputStream as IDICOMExtensible;
                if (extensible != null)
                {
                    // The device may choose the real file name, and it is read back only after the
                    // object has been written.
                    fileName = extensible.FileName;
                }
            }
            finally
            {
                try
                {
                    if (byteOutputStream is IIOControl)
                    {
                        ((IIOControl)byteOutputStream).Close();
                    }
                }
                catch (Exception e)
                {
                    // Ignore exception caused while trying to close partially written stream.
                }
            }
        }

        private IDictionary<int, string> GetFileGenerationInfo(IDataObject dataSet)
        {
            // The dictionary is created once and then overwritten for each write, so it always
            // holds the values of the most recent data set.
            if(fileInfo == null)
            {
                fileInfo = new Dictionary<int, string>();
            }

            string patientID = DAIUtil.GetStringValue(dataSet, SystemConstants.attribute_PatientID);
            string patientName = DAIUtil.GetStringValue(dataSet, 0x00100010);
            string studyInstanceUID = DAIUtil.GetStringValue(dataSet, SystemConstants.attribute_StudyInstanceUID);
            string seriesInstanceUID = DAIUtil.GetStringValue(dataSet, SystemConstants.attribute_SeriesInstanceUID);
            string sopClassUID = DAIUtil.GetStringValue(dataSet, 0x00080016);
            string sopInstanceUID = DAIUtil.GetStringValue(dataSet, 0x00080018);

            fileInfo[SystemConstants.attribute_PatientID] = patientID;
            fileInfo[0x00100010] = patientName;
            fileInfo[SystemConstants.attribute_StudyInstanceUID] = studyInstanceUID;
            fileInfo[SystemConstants.attribute_SeriesInstanceUID] = seriesInstanceUID;
            fileInfo[0x00080016] = sopClassUID;
            fileInfo[0x00080018] = sopInstanceUID;

            return fileInfo;
        }

        /// <summary>
        /// 	Reads the meta header of the data object and returns the offset after it.
        /// </summary>
        /// <param name = "fileName">File name of the Data object to open.</param>
        /// <param name = "metaHeader">The data object with the meta header</param>
        /// <returns> the offset readhead after the metaheader.</returns>
        public virtual int ReadMetaHeader(string fileName, IDataObject metaHeader)
        {
            int offset;
            try
            {
                IByteInputStream inputStream = CreateByteInputStream(fileName);
                IDataDictionary dictionary = ((IGetDataDictionary)metaHeader).Dictionary;
                DICOMDataObjectInputStream dataObjectIS = CreateDataObjectInputStream(fileName, inputStream, dictionary);
                // The preamble is mandatory here, so a file without one throws DICOMException.
                offset = ReadMetaHeader(dataObjectIS, metaHeader, false /* Preamble is mandatory in DICOM files. */);

                ((IIOControl)inputStream).Close();
            }
            catch (DICOMException)
            {
                throw;
            }
            catch (IOException e)
            {
                throw new FailException
                ("Unable to Read the metaHeader of the file : " + 
                    PatientAnonymization.AnonymizePatientInfoForDeployment(fileName) + ". Message : " + 
                    PatientAnonymization.AnonymizePatientInfoForDeployment(e.Message), e);
            }

            return offset;
        }

        /// <summary>
        /// 	To get the opened Byte Input Stream for the specified file.
        /// </summary>
        /// <param name = "fileName">The file name from which the input stream will be loaded.</param>
        /// <param name = "offset">The offset from which to read the data.</param>
        /// <returns> the opened ByteInputStream.</returns>
        public virtual IByteInputStream GetByteInputStream(string fileName, int offset)
        {
            IByteInputStream inputStream;
            try
            {
                // Devices with random access jump straight to the offset. The rest fall back to
                // read-and-discard.
                if (mediaDevice is IOpenFileRandomAccess)
                {
                    inputStream = ((IOpenFileRandomAccess)mediaDevice).OpenFileRandomAccess(fileName);
                    ((IRandomAccessByteInputStream)inputStream).Offset = offset;
                }
                else
                {
                    inputStream = GetReadOnlyStream(fileName, offset);
                }
            }
            catch (IOException e)
            {
                throw new FailException("Unable to open the file : " + 
                    PatientAnonymization.AnonymizePatientInfoForDeployment(fileName) + ". Message : " + 
                    PatientAnonymization.AnonymizePatientInfoForDeployment(e.Message), e);
            }

            if (LogEvent.mediaAccess.isOn)
            {
                Log.LogInfo(LogEvent.mediaAccess, 
                    "Getting the Input Stream from file : " + fileName + " without decoding the Data Set.");
            }
            return inputStream;
        }

        /// <summary>
        ///  To get the opened ByteInputStream for the Readonly access.
        ///  This function should not be used on for write access.
        /// </summary>
        /// <param name="fileName">File name of the Data object that has to be opened for read.</param>
        /// <param name="offset">The offset from which to the file should be read. This should be Zero for readonly access.</param>		
        /// <returns> the opened ByteInputStream.</returns>
        public virtual IByteInputStream GetByteInputStreamReadOnly(string fileName, int offset)
        {
            IByteInputStream inputStream;
            try
            {
                inputStream = GetReadOnlyStream(fileName, offset);
            }
            catch (IOException e)
            {
                throw new FailException("Error in GetByteInputStreamReadOnly : " + 
                    PatientAnonymization.AnonymizePatientInfoForDeployment(fileName) + ". Message : " + 
                    PatientAnonymization.AnonymizePatientInfoForDeployment(e.Message), e);
            }

            if (LogEvent.mediaAccess.isOn)
            {
                Log.LogInfo(LogEvent.mediaAccess, 
                    "Getting the Input Stream from file : " + fileName + " without decoding the Data Set.");
            }
            return inputStream;
        }

        /// <summary>
        /// 	To get the opened Byte Input Stream for the specified file. And reads the metaHeader.
        ///     The input stream after reading the metaHeader can be used to transfer the rest of files.
        /// </summary>
        /// <param name = "fileName">The file name from which the input stream will be loaded.</param>
        /// <param name = "metaHeader">Populated with attributes from the meta header.</param>
        /// <returns> the opened ByteInputStream.</returns>
        public virtual IByteInputStream ReadMetaHeaderAndStream(string fileName, IDataObject metaHeader)
        {
            IByteInputStream inputStream;
            try
            {
                IByteInputStream innerInputStream;
                innerInputStream = CreateByteInputStream(fileName);
                // The stream is wrapped for mark/reset support unless it already has it. The meta
                // header is then read, and the stream is returned positioned at the data set.
                inputStream = !(innerInputStream is ByteInputStreamMarkReset) ? new ByteInputStreamMarkReset(innerInputStream) : innerInputStream;


                IDataDictionary dictionary = ((IGetDataDictionary)metaHeader).Dictionary;
                DICOMDataObjectInputStream dataObjectIS = CreateDataObjectInputStream(fileName, inputStream, dictionary);
                ReadMetaHeader(dataObjectIS, metaHeader, false /* not forgiving */);
            }
            catch (DICOMException)
            {
                throw;
            }
            catch (IOException e)
            {
                throw new FailException("Unable to open the file : " + 
                    PatientAnonymization.AnonymizePatientInfoForDeployment(fileName) + ". Message : " + 
                    PatientAnonymization.AnonymizePatientInfoForDeployment(e.Message), e);
            }

            if (LogEvent.mediaAccess.isOn)
            {
                Log.LogInfo(LogEvent.mediaAccess, 
                    "Getting the Input Stream from file : " + fileName + " without decoding the Data Set.");
            }
            return inputStream;
        }

        /// <summary>
        /// 	Writes the given Byte Input Stream to a file on the repository.
        /// </summary>
        /// <param name = "filePath">The device path or URL.</param>
        /// <param name = "inputStream">The input stream which is yet to be loaded into the file.</param>	
        public virtual void WriteStream(string filePath, IByteInputStream inputStream)
        {
            WriteStream(filePath, null, inputStream);
        }

        /// <summary>
        /// 	Writes a metaHeader and the given Byte Input Stream to a file on the repository.
        /// </summary>
        /// <param name = "filePath">The device path or URL. The file that should be written.</param>
        /// <param name = "metaHeader">The metaHeader with which the data object should be stared to be written .If the metaHeader is null, the actual 
        ///  data object is copied intoo the file on the media</param>	
        /// <param name = "inputStream">The input stream which is yet to be loaded into the file.</param>		
        public virtual void WriteStream(string filePath, IDataObject metaHeader, IByteInputStream inputStream)
        {
            if (LogEvent.mediaAccess.isOn)
            {
                Log.LogInfo(LogEvent.mediaAccess, "Writing the ByteStream without Encoding.");
            }
            IByteOutputStream byteOutputStream = CreateByteOutputStream(filePath);
            if (metaHeader != null)
            {
                IDataDictionary dictionary = ((IGetDataDictionary)metaHeader).Dictionary;
                DICOMDataObjectOutputStream dataObjectOS = new DICOMDataObjectOutputStream(byteOutputStream, dictionary);
                WriteMetaHeader(filePath, dataObjectOS, metaHeader);
                
            }

            // This is the copy chunk size in bytes, 262144 (256 KiB) by default, and it is also
            // the size requested from the shared byte-array cache.
            int iBufferSize = Wall.RootGetInt("DICOMCopy", "CopyBufferSize", 262144);
            
            byte[] aBuffer = ByteArrayCacheLargeEnough.Cache.Alloc(iBufferSize);
            
            bool done = false;
            while (!done)
            {
                // The abort flag is checked before each chunk. An abort closes both streams and
                // removes the partly written file, so no truncated copy is left on the media.
                if (abortAlreadyExecuted == true)
                {
                    if (inputStream is IIOControl)
                    {
                        ((IIOControl)inputStream).Close();
                    }

                    ((IIOControl)byteOutputStream).Close();
                    Rm(filePath);
                    throw new IOException("Abnormal Termination. Abort requested.");
                }

                int iBytesRead = inputStream.ReadBytesAvailable(iBufferSize, 0, aBuffer);

                // EndOfStream is checked after the read, so the last chunk goes through
                // WriteFinalBytes and all earlier chunks go through WriteBytes. The output stream
                // therefore learns about the final block only once.
                if (inputStream.EndOfStream)
                {
                    done = true;
                    byteOutputStream.WriteFinalBytes(iBytesRead, 0, aBuffer);

                    if (inputStream is IIOControl)
                    {
                        ((IIOControl)inputStream).Close();
                    }
                }
                else
                {
                    byteOutputStream.WriteBytes(iBytesRead, 0, aBuffer);
                }
            }

            // The buffer goes back to the shared cache only on the normal path. An abort or a read
            // failure leaves the loop before this line is reached.
            ByteArrayCacheLargeEnough.Cache.Free(ref aBuffer);
        }
        #endregion

        #region IGetVolumeLabel
        /// <summary>
        /// 	Gets the volume label of the media
        /// </summary>
        public string VolumeLabel
        {
            get
            {
                if (mediaDevice is IGetVolumeLabel)
                {
                    return ((IGetVolumeLabel)mediaDevice).VolumeLabel;
                }
                else
                {
                    // This placeholder is returned when the device cannot report a label.
                    return "<unknown>";
                }
            }
        }
        #endregion

        #region IAccessLevel

        /// <summary>
        /// 	Initializes the connection and resets the abort state.
        /// </summary>
        public override void Init()
        {
            base.Init();
            // Init clears any earlier abort, so a reinitialized connection can write again.
            abortAlreadyExecuted = false;
        }

		///<summary>
		/// See chapter 5.12.2 in Dicom part 10
		/// Set the configuration data. Parses the ConfigurationData for 
		/// the Attribute DicomDirName and set the file name.
		/// It is sufficient to parse for the DICOMDir in this bottom most layer,
		/// since all media implementation will pass on the call untill this layer
		/// is executed. If DICOMDirName is not found DICOMDIR is used.
		///</summary>
		///<value>Configuration of the relevant DICOM Attributes/</value> 
        public override IDataObject ConfigurationData
        {
            set
            {
                base.ConfigurationData = value;

                // The configured value is in kilobytes, defaulting to 32, so the default threshold
                // is 32 * 1024 = 32768 bytes, which matches the field initializer. A configured
                // zero is rejected.
                bulkySequenceThreshold = 
                   DAIUtil.GetUInt32Value(value, 0x30011473, 32) * 1024;
                if (bulkySequenceThreshold == 0)
                {
                    throw new FailException("Configuration of BulkySequenceThreshold is incorrect");
                }

                bool supplied;
                string configDicomDirName = DAIUtil.GetStringValue(value,
                                                                   0x300114AE,
                                                                   out supplied);
                // Leaving the attribute out keeps the default "DICOMDIR". Supplying it but leaving
                // it empty is a configuration error, not a fallback to the default.
                if (supplied)
                {
                    if (string.IsNullOrEmpty(configDicomDirName))
                    {
                        throw new FailException("DicomDir filename attribute specified but empty, do not know which DicomDir to use");
                    }
                    dicomDirFileName = configDicomDirName;
                }
            }
        }

        #endregion

        #region protected methods

        /// <summary>
        /// Reads the metaHeader and Sets the transfer Syntax for the DICOM file.
        /// Function can be overloaded to read the DICOM Meta Header differently.
        /// </summary>
        /// <param name="dataObjectInputStream">The InputStream and the data are passed in this DICOM Parameter class.</param>
        /// <param name="metaHeader">The Data Object in which the valid MetaHeader information is populated.</param>
        /// <param name="forgivePreamble">If the Preamble should be forgiven if it is not present.</param>
        /// <returns>The offset AFTER the MetaHeader has been read.</returns>
        protected virtual int ReadMetaHeader(DICOMDataObjectInputStream dataObjectInputStream, IDataObject metaHeader, bool forgivePreamble)
        {
            // When a preamble is present, the meta header is read as Explicit VR Little Endian, as
            // DICOM Part 10 requires. Without a preamble the syntax is detected only when
            // forgiving; otherwise the file is rejected.
            bool preamblePresent = dataObjectInputStream.SkipDICOMPreamble();
            if (preamblePresent)
            {
                IDICOMTransferSyntax transferSyntax = new DICOMTransferSyntax();
                transferSyntax.InitFromUID("1.2.840.10008.1.2.1");
                dataObjectInputStream.TransferSyntax = transferSyntax;
            }
            else if (forgivePreamble)
            {
                dataObjectInputStream.DetermineTransferSyntax();
            }
            else
            {
                throw new DICOMException("Not a DICOM file: No Preamble.");
            }

            // Reading stops after the meta header, so the stream offset returned below points at
            // the first byte of the data set.
            dataObjectInputStream.PauseAfterMetaHeader();
            dataObjectInputStream.ReadDataObject((IDataObjectModify)metaHeader);

            if ((LogEvent.objectDump.isOn && SystemConstants.BackDoors) || logDirectoryCmdRead != null)
            {
                IDICOMAsciiDumper dumper = (IDICOMAsciiDumper)Broker.GetBroker("DICOM").CreateInstance("IDICOMAsciiDumper");
                dumper.SetupAndDumpObject("DICOMCopy MetaHeader", 102, 203, 
                    301, logDirectoryCmdRead, null, metaHeader);
                dumper = null;
            }

            return dataObjectInputStream.Offset;
        }

        /// <summary>
        /// Creates a DICOM MetaHeader and writes it to a given file path.
        /// </summary>
        /// <param name="describe">the name of the file to be written</param>
        /// <param name="metaHeader">populated with the meta header attributes.</param>
        /// <param name="byteOutputStream">The output stream to write to.</param>
        protected virtual void WriteMetaHeader(string describe, IByteOutputStream byteOutputStream, IDataObject metaHeader)
        {
            IDataDictionary dictionary = ((IGetDataDictionary)metaHeader).Dictionary;
            DICOMDataObjectOutputStream dataObjectOS = new DICOMDataObjectOutputStream(byteOutputStream, dictionary);
            WriteMetaHeader(describe, dataObjectOS, metaHeader);
        }

        protected virtual void WriteMetaHeader(string describe, DICOMDataObjectOutputStream dataObjectOutputStream, IDataObject metaHeader)
        {
            IDICOMTransferSyntax transferSyntax = new DICOMTransferSyntax();
            transferSyntax.InitFromUID("1.2.840.10008.1.2.1");
            transferSyntax.AddGroupLengthAttributes = addMetaGroupLengthAttributes;
            dataObjectOutputStream.TransferSyntax = transferSyntax;

            // The meta header is not the end of the file, so the final flag is suppressed and the
            // data set written afterwards is the one that finishes the stream.
            dataObjectOutputStream.SuppressFinalFlag = true;

            if(writeSQExplicitLength != null)
            {
                dataObjectOutputStream.WriteSQExplicitLength = writeSQExplicitLength;
            }

            dataObjectOutputStream.WriteDICOMPreamble();
            dataObjectOutputStream.WriteDataObject(metaHeader);

            if ((LogEvent.objectDump.isOn && SystemConstants.BackDoors) || logDirectoryCmdWrite != null)
            {
                IDICOMAsciiDumper dumper = (IDICOMAsciiDumper)Broker.GetBroker("DICOM").CreateInstance("IDICOMAsciiDumper");
                dumper.SetupAndDumpObjectAsVector(describe, 102, 204, 
                     301, logDirectoryCmdWrite, null, dataObjectOutputStream.MostRecentSendAsVector);
                dumper = null;
            }
        }

        
        /// <summary>
        /// 	Returns the byteInputStream for the specified file.
        /// </summary>
        /// <param name = "fileName">The File to open the input stream on.</param>
        /// <returns> the opened byteInputStream</returns>
        protected virtual IByteInputStream CreateByteInputStream(string fileName)
        {
            IByteInputStream inputStream = ((IOpenFileRead)mediaDevice).OpenFileRead(fileName);
            IImportContext importContextTarget = inputStream as IImportContext;
            if (importContextTarget != null)
            {
                importContextTarget.ImportContext = importContext;
            }
            
            return inputStream;
        }

        /// <summary>
        /// 	Returns the byteOutputStream for the specified file.
        /// </summary>
        /// <param name = "newPath">The File to open the output stream on.</param>
        /// <returns> the opened byteout</returns>
        protected virtual IByteOutputStream CreateByteOutputStream(string newPath)
        {
            try
            {
                // With suppressFileWrite set, every file except the DICOMDIR (matched by path
                // prefix, ignoring case) is only counted and never written to the media.
                if (suppressFileWrite && !newPath.StartsWith(dicomDirFileName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return new ByteOutputStreamCountOnly();
                }

                IDICOMFileGenerateInfo targetWithFileGenerate = mediaDevice as IDICOMFileGenerateInfo;
                if(targetWithFileGenerate != null)
                {
                    targetWithFileGenerate.FileInfo = fileInfo;
                }

                return ((IOpenFileWrite)mediaDevice).OpenFileWrite(newPath);
            }
            catch (IOException e)
            {
                if (LogEvent.mediaAccess.isOn)
                {
                    Log.LogInfo(LogEvent.mediaAccess, "Creating the new file path for: " + newPath);
                }

                // If opening fails, each parent folder is created in turn, from the root down. For
                // example, "A\B\f.dcm" creates "A" and then "A\B". Folders that already exist
                // raise IOException, which is ignored, and the open is then retried once.
                if (newPath.IndexOf(pathSeperator) != -1)
                {
                    string parentDir = newPath.Substring(0, newPath.LastIndexOf(pathSeperator));
                    char[] charsToSplitOn = { pathSeperator };
                    string[] paths = parentDir.Split(charsToSplitOn);
                    string tempString = "";
                    for (int i = 0; i < paths.Length; i++)
                    {
                        if (paths[i].Length != 0)
                        {
                            try
                            {
                                MkDir(tempString + paths[i]);
                            }
                            catch (IOException)
                            {
                            }
                            tempString = tempString + paths[i] + pathSeperator;
                        }
                    }
                }

                // A second failure here is not caught and reaches the caller.
                return ((IOpenFileWrite)mediaDevice).OpenFileWrite(newPath);
            }
        }

        protected virtual DICOMDataObjectInputStream CreateDataObjectInputStream(string filePath, IByteInputStream byteInputStream, IDataDictionary dictionary)
        {
            DICOMDataObjectInputStream dataObjectIS = new DICOMDataObjectInputStream(byteInputStream, dictionary);
            dataObjectIS.DecodeValuesOnTheFly = decodeValuesOnTheFly;
            dataObjectIS.PreferRandomOverStream = preferRandomOverStream;
            dataObjectIS.SetLazyBulkData = lazyBulkDataEnabled;
            dataObjectIS.BulkDataChunkSize = bulkDataChunkSize;
            dataObjectIS.BulkDataFactory = bulkDataFactory;
            dataObjectIS.BulkySequenceThreshold = bulkySequenceThreshold;
            dataObjectIS.ImportContext = importContext;
            dataObjectIS.TransferInProgress = importContextTransferInProgress;

            if (string.IsNullOrEmpty(filePath))
            {
                var streamToByteInputStreamConverter = byteInputStream as StreamToByteInputStreamConverter;
                if (streamToByteInputStreamConverter != null)
                {
                    filePath = streamToByteInputStreamConverter.FileName;
                }
            }
            if (mediaDevice is IDICOMHomeDir)
            {
                // Relative paths are resolved against the device's DICOM home folder, so bulk data
                // can be located later. When no path is given, the name is taken from a converted
                // stream.
                dataObjectIS.MediaFilePath = Path.IsPathRooted(filePath)
                                                 ? filePath
                                                 : ((IDICOMHomeDir)mediaDevice).DICOMHomeDir +
                                                   SystemConstants.fileSeparator + filePath;
            }
            return dataObjectIS;
        }

        protected virtual void ReadDataObject(string filePath, IByteInputStream byteInputStream, IDataObjectModify metaHeader, IDataObjectModify dataSet, bool readBulk)
        {
            // Reading bulk data means no pause at all. Otherwise reading pauses at Pixel Data.
            ReadDataObject(filePath, byteInputStream, metaHeader, dataSet, readBulk ? pauseAtNone : SystemConstants.attribute_PixelData);
        }

        protected virtual void ReadDataObject(string filePath, IByteInputStream byteInputStream, IDataObjectModify metaHeader, IDataObjectModify dataSet, int pauseAtTag)
        {
            HighPerformanceTimer t = new HighPerformanceTimer();
            t.Start();

            // Input streams are held through weak references, so this list never keeps a finished
            // stream alive. Dead entries are pruned during Throttle and Unthrottle.
            if(byteInputStreamList == null)
            {
                byteInputStreamList = new List<WeakReference>(7);
            }

            lock (byteInputStreamList)
            {
                byteInputStreamList.Add(new WeakReference(byteInputStream));
            }

            // This check runs first without the lock and is repeated under the lock, so
            // unthrottled reads never take it. A concurrent Unthrottle cannot then apply a stale
            // rate.
            if(throttleRate != -1 && (throttleType & ThrottleType.Read) == ThrottleType.Read)
            {
                lock(lockObjForThrottling)
                {
                    if (throttleRate != -1 && (throttleType & ThrottleType.Read) == ThrottleType.Read)
                    {
                        IThrottleConnection throttableStream = byteInputStream as IThrottleConnection;
                        if(throttableStream != null)
                        {
                           throttableStream.Throttle(throttleType,throttleRate);
                        }
                    }
                }
            }

            IDataDictionary dictionary = ((IGetDataDictionary)metaHeader).Dictionary;
            DICOMDataObjectInputStream dataObjectIS = CreateDataObjectInputStream(filePath, byteInputStream, dictionary);

            string transferSyntaxUid = null;
            try
            {
                // A missing preamble is forgiven here, so files with only a data set can still be
                // read. Their transfer syntax is then detected from the bytes.
                ReadMetaHeader(dataObjectIS, metaHeader, true);

                string[] xferSyntax = metaHeader.GetString(SystemConstants.attribute_TransferSyntaxUID);
                // The declared transfer syntax is used only when exactly one value is present.
                // Otherwise the syntax is detected from the stream.
                if (xferSyntax != null && xferSyntax.Length == 1)
                {
                    transferSyntaxUid = xferSyntax[0];
                }
            }
            catch (FailException fe)
            {
                throw new IOException("Invalid file : " + 
                    PatientAnonymization.AnonymizePatientInfoForDeployment(filePath) + ". Message :" + 
                    PatientAnonymization.AnonymizePatientInfoForDeployment(fe.Message), fe);
            }

            if (transferSyntaxUid != null)
            {
                IDICOMTransferSyntax transferSyntax = new DICOMTransferSyntax();
                transferSyntax.InitFromUID(transferSyntaxUid);
                transferSyntax.PreferredCharacterSets = preferredCharacterSets;
                transferSyntax.ReplaceUnknownCharacterSets = replaceUnknownCharacterSets;
                transferSyntax.AllowIllegalDICOM = allowIllegalDICOM;
                transferSyntax.LogIllegalDICOM = logIllegalDICOM;
                dataObjectIS.TransferSyntax = transferSyntax;
            }
            else
            {
                dataObjectIS.DetermineTransferSyntax();
            }
            dataObjectIS.MakeIllegalCharsAsQuestionMark = allowIllegalDICOM;


            if (pauseAtTag != pauseAtNone)
            {
                // The stream pauses after the given attribute, so subtracting one stops reading
                // just before the requested tag while keeping every attribute that sorts below it.
                dataObjectIS.PauseAfterAttribute = pauseAtTag - 1;  // exclusive to inclusive
            }

            dataObjectIS.ReadDataObject(dataSet);

            if ((LogEvent.objectDump.isOn && SystemConstants.BackDoors) || logDirectoryDataRead != null)
            {
                IDICOMAsciiDumper dumper = (IDICOMAsciiDumper)Broker.GetBroker("DICOM").CreateInstance("IDICOMAsciiDumper");
                dumper.SetupAndDumpObject(filePath, 102, 203, 
                                          303, logDirectoryDataRead, null, dataSet);
                dumper = null;
            }

            // After a header read, extensible streams are deactivated, except the DICOMDIR, which
            // is compared by exact name while ignoring case.
            if(IsExtensibleRep && !filePath.Equals(dicomDirFileName, StringComparison.InvariantCultureIgnoreCase))
            {
                IDeactivate deactivateInputStream = byteInputStream as IDeactivate;
                if (deactivateInputStream != null)
                {
                    Log.LogDebug(LogEvent.extFileConnection, "Deactivating the stream after read. FileName:" + filePath);
                    deactivateInputStream.Deactivate();
                }
            }

            t.Stop();
            Log.LogDebug(LogEvent.timing, t.ElapsedMilliStr + " time to read the DICOM Composite header for file " + filePath);
        }

	    protected virtual void WriteDataObject(string filePath, IByteOutputStream byteOutputStream, IDataObject metaHeader, IDataObject dataSet)
	    {
            if (byteOutputStreamList == null)
            {
                byteOutputStreamList = new ArrayList();
            }

            lock (byteOutputStreamList)
            {
                byteOutputStreamList.Add(byteOutputStream);
            }

            if(throttleRate != -1 && (throttleType & ThrottleType.Write) == ThrottleType.Write)
            {
                lock(lockObjForThrottling)
                {
                    if (throttleRate != -1 && (throttleType & ThrottleType.Write) == ThrottleType.Write)
                    {
                        IThrottleConnection throttableStream = byteOutputStream as IThrottleConnection;
                        if(throttableStream != null)
                        {
                            throttableStream.Throttle(throttleType,throttleRate);
                        }
                    }
                }
            }

            // Once an abort has run, every later write fails here unless the data set carries this
            // attribute, so that one kind of object can still be written after an abort.
            if (abortAlreadyExecuted  && !dataSet.HasAttribute(0x00041220))
            {
                var abortAlreadyExecutedMessage = "Abnormal Termination. Abort Requested.";
                Log.LogNonRecoverableError(LogEvent.mediaAccess, abortAlreadyExecutedMessage);
                throw new IOException(abortAlreadyExecutedMessage);
            }
            IDICOMTransferSyntax transferSyntax = new DICOMTransferSyntax();
            IDataDictionary dictionary = ((IGetDataDictionary)dataSet).Dictionary;
            DICOMDataObjectOutputStream dataObjectOS = new DICOMDataObjectOutputStream(byteOutputStream, dictionary);
            if (metaHeader != null)
            {
                WriteMetaHeader(filePath, dataObjectOS, metaHeader);

                string[] transferSyntaxUid = new string[1];


                try
                {
                    transferSyntaxUid = metaHeader.GetString(SystemConstants.attribute_TransferSyntaxUID);
                    // A meta header without a transfer syntax UID is invalid. With more than one
                    // value, the syntax object stays uninitialized.
                    if (transferSyntaxUid == null)
                    {
                        throw new IOException("Invalid metaHeader.");
                    }
                    else if (transferSyntaxUid.Length == 1)
                    {
                        transferSyntax.InitFromUID(transferSyntaxUid[0]);
                    }
                }
                catch (FailException e)
                {
                    throw new IOException("Invalid metaHeader." + SystemConstants.eol +
                                          "Error while reading transfer syntax uid, Caught exception: " +
                                          e.GetType().FullName, e);
                }
                catch (NotPresentException e)
                {
                    throw new IOException("Invalid metaHeader." + SystemConstants.eol + e.Message, e);
                }
            }
            else
            {
                // Without a meta header, the data set is written as Explicit VR Little Endian.
                transferSyntax.InitFromUID("1.2.840.10008.1.2.1");
            }
            transferSyntax.AddGroupLengthAttributes = addDataGroupLengthAttributes;
            transferSyntax.PreferredCharacterSets = preferredCharacterSets;

            if (explicitGenerateBotOnCompress)
            {
                dataObjectOS.CreateBotOnCompress = generateBotOnCompress;
            }

            dataObjectOS.TransferSyntax = transferSyntax;
            dataObjectOS.BulkDataChunkSize = bulkDataChunkSize;
            dataObjectOS.SuppressFinalFlag = false;
            dataObjectOS.ProgressListener = progressListener;

            if(writeSQExplicitLength != null)
            {
                dataObjectOS.WriteSQExplicitLength = writeSQExplicitLength;
            }

            dataObjectOS.WriteDataObject(dataSet);
            if ((LogEvent.objectDump.isOn && SystemConstants.BackDoors) || logDirectoryDataWrite != null)
            {
                var dumper = (IDICOMAsciiDumper)Broker.GetBroker("DICOM").CreateInstance("IDICOMAsciiDumper");
                dumper.SetupAndDumpObjectAsVector(filePath, 102,
                                                                  204,
                                                                  303,
                                                                  logDirectoryDataWrite, null,
                                                                  dataObjectOS.MostRecentSendAsVector);
            }

            // The stream stays in the list while it is being written, so Abort can close it. It is
            // removed only after a successful write.
            int idx = byteOutputStreamList.IndexOf(byteOutputStream);
            if (idx != -1)       
            {
                // do not remove the stream if it is not added
                lock (byteOutputStreamList)
                {
                    byteOutputStreamList.RemoveAt(idx);
                }
            }
        }

	    #endregion

        #region IURLOutput methods
        public virtual void Abort()
        {
            try
            {
                if (byteOutputStreamList != null)
                {
                    IEnumerator e;
                    // Every registered output stream is closed under the list lock, and the flag
                    // is then set so that later writes and copies stop. With no list at all, only
                    // the flag is set.
                    lock (byteOutputStreamList)
                    {
                        e = byteOutputStreamList.GetEnumerator();
                        while (e.MoveNext())
                        {
                            IByteOutputStream stream = (IByteOutputStream)e.Current;
                            try
                            {
                                ((IIOControl)stream).Close();
                            }
                            catch (IOException closeEx)
                            {
                                Log.LogNonRecoverableError(LogEvent.mediaAccess, "Could not Abort", closeEx);
                            }
                        }
                        abortAlreadyExecuted = true;
                    }
                }
                else
                {
                    abortAlreadyExecuted = true;
                }
            }
            catch (IOException abortEx)
            {
                Log.LogNonRecoverableError(LogEvent.mediaAccess, "Could not Abort",abortEx);
            }
        }
        #endregion

        #region IMediaEvent
         public event MediaEventHandler Inserted
         {
             // The flag passed is false for insert events and true for eject events.
             add { SubscribeMediaEvent(value, false); }
             remove { UnsubscribeMediaEvent(value, false); }
         }

         public event MediaEventHandler Ejected
         {
             add {  SubscribeMediaEvent(value, true);}
             remove { UnsubscribeMediaEvent(value, true);}
         }
        #endregion

        #region IImportContext

        /// <summary>
        /// Flag which indicates wether this connection represents a target of a data import.
        /// </summary>
        public virtual bool ImportContext
        {
            get { return importContext; }
            set { importContext = value; }
        }

        /// <summary>
        /// Flag which indicates wether a data transfer is in progress.Before a transfer is completed this
        /// indicator should be handed over to the descendant module, so that compliance checks can be handled correctly
        /// during a series of transfers.
        /// </summary>
        public virtual bool TransferInProgress
        {
            get { return importContextTransferInProgress; }
            set { importContextTransferInProgress = value; }
        }

	    #endregion

        #region private methods

        private IByteInputStream GetReadOnlyStream(string fileName, int offset)
        {
            IByteInputStream inputStream = CreateByteInputStream(fileName);
            if (inputStream is IRandomAccessByteInputStream)
            {
                ((IRandomAccessByteInputStream)inputStream).Offset = offset;
            }
            else
            {
                // Streams without random access are advanced by reading and discarding offset
                // bytes. Reading fewer bytes than that is a failure.
                byte[] discardOffset = new byte[offset];
                int read = 0;
                read = inputStream.ReadBytesExact(offset, read, discardOffset);
                if (read != offset)
                {
                    throw new FailException("Unable to skip " + offset + "bytes of metaHeader");
                }
                discardOffset = null;
            }

            return inputStream;
        }

        private void SubscribeMediaEvent(MediaEventHandler eventListener,bool forEject)
        {
            string driveLetter = DriveLetter;
            // MOD repositories get the shared MOD helper on first subscription. For other kinds,
            // the helper must already be assigned.
            if (configurationData.IsKindOfType("DICOMMODRepository") && mediaEventsHelper == null)
            {
                mediaEventsHelper = MediaEventsHelperForMOD.Instance;
            }
            mediaEventsHelper.Subscribe(eventListener,driveLetter,forEject, mediaDevice as IRemovableMediaEvents);
        }

        private void UnsubscribeMediaEvent(MediaEventHandler eventListener, bool forEject)
        {
            string driveLetter = DriveLetter;
            // Unsubscribing falls back to the configured device number when no drive letter can be
            // derived.
            if (driveLetter == null)
            {
                driveLetter = DeviceNumberFromConfig;
            }

            mediaEventsHelper.Unsubscribe(eventListener, driveLetter, forEject, mediaDevice as IRemovableMediaEvents);

        }

        

        #endregion

        #region properties
        string HomeDirFromConfig
        {
            get
            {
                string homeDir = null;
                if (configurationData.HasAttribute(0x30011024))
                {
                    homeDir = DAIUtil.GetStringValue(configurationData, 0x30011024);
                }

                return homeDir;
            }
        }

        string DeviceNumberFromConfig
        {
            get
            {
                string deviceNumber = null;
                if (configurationData.HasAttribute(0x30011001))
                {
                    deviceNumber = DAIUtil.GetStringValue(configurationData, 0x30011001);
                }

                return deviceNumber;
            }
        }

        string DriveLetter
        {
            get
            {
                if (driveLetter != null)
                {
                    return driveLetter;
                }
                string homeDir = HomeDirFromConfig;
                if (homeDir != null)
                {
                    string homeDirAsUpper = homeDir.ToUpper(CultureInfo.InvariantCulture);
                    char driveLetterCharacter = (char)0;
                    for (int pos = 0; pos < homeDirAsUpper.Length; pos++)
                    {
                        driveLetterCharacter = homeDirAsUpper[pos];
                        if (driveLetterCharacter >= 'A' && driveLetterCharacter <= 'Z')
                        {
                            break;
                        }
                    }
                    // The first letter A-Z in the upper-cased home folder becomes the drive. For
                    // example, "d:\images" gives "D". A folder with no letter yields the character
                    // 0. The result is cached after the first lookup.
                    driveLetter = new string(driveLetterCharacter, 1);
                }

                return driveLetter;
            }
        }

        /// <summary>
        /// <b>Throttles the connection to a specified Throttle Rate</b><br/>
        /// If the connection is not present on a network, or is already on a higher link speed than
        /// specified this method does nothing.
        /// </summary>
        /// <param name="theThrottleType">
        /// One of <see cref="ThrottleType.Read"/> or <see cref="ThrottleType.Write"/>
        /// </param>
        /// <param name="theThrottleRateInKbps">
        /// Throttle rate in kilobytes per second.
        /// </param>
        public override void Throttle(ThrottleType theThrottleType, int theThrottleRateInKbps)
        {
            lock(lockObjForThrottling)
            {
                throttleRate = theThrottleRateInKbps;
                throttleType = theThrottleType;
            }

            IThrottleConnection connection = mediaDevice as IThrottleConnection;
            if(connection != null)
            {
                connection.Throttle(theThrottleType,theThrottleRateInKbps);
            }

            // Rates are pushed to streams that are already open, while new streams pick up the
            // stored rate when they are registered.
            if((throttleType & ThrottleType.Write) == ThrottleType.Write)
            {
                if(byteOutputStreamList != null && byteOutputStreamList.Count > 0)
                {
                    lock(byteOutputStreamList)
                    {
                        for(int i = 0; i < byteOutputStreamList.Count; i++)
                        {
                            IThrottleConnection writeConnection = byteOutputStreamList[i] as IThrottleConnection;
                            if (writeConnection != null)
                            {
                                writeConnection.Throttle(theThrottleType, theThrottleRateInKbps);
                            }
                        }
                    }
                }
            }

            if((throttleType & ThrottleType.Read) == ThrottleType.Read)
            {
                if(byteInputStreamList != null && byteInputStreamList.Count > 0)
                {
                    lock(byteInputStreamList)
                    {
                        for(int i = 0; i < byteInputStreamList.Count; i++)
                        {
                            IByteInputStream byteInputStream = byteInputStreamList[i].Target as IByteInputStream;

                            if (byteInputStream != null)
                            {
                                IThrottleConnection readConnection = byteInputStream as IThrottleConnection;
                                if (readConnection != null)
                                {
                                    readConnection.Throttle(theThrottleType, theThrottleRateInKbps);
                                }
                            }
                            else
                            {
                                // remove weakref of collected stream from our list
                                byteInputStreamList.RemoveAt(i--);
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// <b>Unthrottles the connection</b><br/>
        /// </summary>
        public override void Unthrottle()
        {
            ThrottleType previousThrottleType = ThrottleType.None;

            lock(lockObjForThrottling)
            {
                throttleRate = -1;
                // The old type is captured under the lock, so only the stream kinds that were
                // throttled get unthrottled.
                previousThrottleType = throttleType;
                throttleType = ThrottleType.None;
            }

            IThrottleConnection connection = mediaDevice as IThrottleConnection;
            if(connection != null)
            {
                connection.Unthrottle();
            }

            if((previousThrottleType & ThrottleType.Write) == ThrottleType.Write)
            {
                if(byteOutputStreamList != null && byteOutputStreamList.Count > 0)
                {
                    lock(byteOutputStreamList)
                    {
                        for(int i = 0; i < byteOutputStreamList.Count; i++)
                        {
                            IThrottleConnection writeConnection = byteOutputStreamList[i] as IThrottleConnection;
                            if(writeConnection != null)
                            {
                                writeConnection.Unthrottle();
                            }
                        }
                    }
                }
            }

            if((previousThrottleType & ThrottleType.Read) == ThrottleType.Read)
            {
                if(byteInputStreamList != null && byteInputStreamList.Count > 0)
                {
                    lock(byteInputStreamList)
                    {
                        for(int i = 0; i < byteInputStreamList.Count; i++)
                        {
                            IByteInputStream byteInputStream = byteInputStreamList[i].Target as IByteInputStream;

                            if(byteInputStream != null)
                            {
                                IThrottleConnection readConnection = byteInputStream as IThrottleConnection;
                                if (readConnection != null)
                                {
                                    readConnection.Unthrottle();
                                }
                            }
                            else
                            {
                                // remove weakref of collected stream from our list
                                byteInputStreamList.RemoveAt(i--);
                            }


                        }
                    }
                }
            }
        }

        public string FileName
        {
            get
            {
                return fileName;
            }
        }

        public bool IsExtensibleRep
        {
            get { return isExtensibleRep; }
        }

        #endregion

        #region Required for base classes
        object Zentevik.EvvaVex.Public.Interfaces.Miscellaneous.IContextAccess.get_ContextObject(uint a)
        {
            return this[a];
        }

        void Zentevik.EvvaVex.Public.Interfaces.Miscellaneous.IContextAccess.set_ContextObject(uint a, object b)
        {
            this[a] = b;
        }
        #endregion

        #region IContextAccess

        /// <summary>
        /// Caution: Returned object must be treated as read-only.
        /// </summary>
        public virtual object this[uint tag]
        {
            // Context calls are forwarded to the device. If the device has no context, reads
            // return null or 0 and writes are dropped.
            get
            {
                IContextAccess target = mediaDevice as IContextAccess;
                if (target != null)
                {
                    return target.get_ContextObject(tag);
                }

                return null;
            }

            set
            {
                IContextAccess target = mediaDevice as IContextAccess;
                if (target != null)
                {
                    target.set_ContextObject(tag, value);
                }
            }
        }

        /// <summary>
        /// Removes any stored object with the given tag.
        /// </summary>
        public virtual void Remove(uint tag)
        {
            IContextAccess target = mediaDevice as IContextAccess;
            if (target != null)
            {
                target.Remove(tag);
            }
        }

        /// <summary>
        /// Removes all stored objects.
        /// </summary>
        public virtual void Clear()
        {
            IContextAccess target = mediaDevice as IContextAccess;
            if (target != null)
            {
                target.Clear();
            }
        }

        /// <summary>
        /// Returns the number of stored objects.
        /// </summary>
        public virtual int Count
        {
            get
            {
                IContextAccess target = mediaDevice as IContextAccess;
                if (target != null)
                {
                    return target.Count;
                }

                return 0;
            }
        }

        /// <summary>
        /// Returns an array of all tags currently used.
        /// </summary>
        public virtual uint[] Tags
        {
            get
            {
                IContextAccess target = mediaDevice as IContextAccess;
                if (target != null)
                {
                    return target.Tags;
                }

                return null;
            }
        }

        /// <summary>
        /// Returns an array of all stored objects.
        /// </summary>
        public virtual object[] Objects
        {
            get
            {
                IContextAccess target = mediaDevice as IContextAccess;
                if (target != null)
                {
                    return target.Objects;
                }

                return null;
            }
        }

        public virtual bool ContainsTag(uint tag)
        {
            IContextAccess target = mediaDevice as IContextAccess;
            return target != null && target.ContainsTag(tag);
        }

        public virtual bool ContainsObject(object theObject)
        {
            IContextAccess target = mediaDevice as IContextAccess;
            return target != null && target.ContainsObject(theObject);
        }
        #endregion

        #region internal fields

        private const char pathSeperator = '\\';
        private const int pauseAtNone = -1;

        protected bool isExtensibleRep;

        private string fileName;
        private string dicomDirFileName = "DICOMDIR";

        // MediaDevice which is opened by this connection.
        protected IDevice mediaDevice;

        // Used by abort - only used for read in abort function, so no new is required.
        internal IList byteOutputStreamList;
        private IList<WeakReference> byteInputStreamList;

        private bool abortAlreadyExecuted;

        #endregion

	    #region private fields

		private static Wall myWall = Wall.RootGetWall("DICOMMediaConnection");
		private static bool contiguousMemoryAllocation = Wall.GetBoolean(myWall, "ContiguousMemoryAllocation", true);
		private static bool suppressFileWrite = Wall.GetBoolean(myWall, "suppressFileWrite", false);

		private IMediaEventsHelper mediaEventsHelper;
        private string driveLetter;
        private bool importContext;
        private bool importContextTransferInProgress;

        private IDictionary<int, string> fileInfo;

        private uint bulkySequenceThreshold = 32768;
        private ThrottleType throttleType = ThrottleType.None;
        private int throttleRate = -1;
        private object lockObjForThrottling = new object();

        #endregion
    }

}
