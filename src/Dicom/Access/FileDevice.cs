using System;
using System.Collections;
using System.IO;
using Zentevik.EvvaVex.Public.Types;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.Job.Performer;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Media;
using Zentevik.EvvaVex.Private.Interfaces.Services.QStore.MediaService;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Access
{
	using Zentevik.EvvaVex.Public.Exceptions;
	using Zentevik.EvvaVex.Public.Services.Foundation.Access;
	using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
	using Zentevik.EvvaVex.Private.Base.Utilities.Config;
	using Zentevik.EvvaVex.Private.Base.Utilities.IO;
	using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
	using System.Security.AccessControl;
	using Zentevik.EvvaVex.Private.Base.FileRepository;
using Zentevik.EvvaVex.Private.Interfaces;
	/// <summary>
	/// File system based device access.
	/// </summary>
	public class FileDevice : MarshalByRefObject
		, Zentevik.EvvaVex.Private.Interfaces.Dicom.Access.IDevice
		, Zentevik.EvvaVex.Private.Interfaces.Utilities.IO.IOpenFileRead
		, Zentevik.EvvaVex.Private.Interfaces.Utilities.IO.IOpenFileWrite
		, Zentevik.EvvaVex.Private.Interfaces.Utilities.IO.IOpenFileRandomAccess
		, Zentevik.EvvaVex.Private.Interfaces.Dicom.IDICOMHomeDir
		, Zentevik.EvvaVex.Private.Interfaces.Utilities.IO.IFileSystem
		, Zentevik.EvvaVex.Private.Interfaces.Utilities.IO.IMediaStatus
		, Zentevik.EvvaVex.Private.Connectivity.Interfaces.Media.IEject
		, Zentevik.EvvaVex.Private.Interfaces.Utilities.IO.IFormat
		, IGetVolumeLabel
		, IThrottleConnection
	{

		private bool autoLoadMedia;
		private bool mediaLoadTried = false;
		public FileDevice()
		{
		}

		public virtual void Init(string deviceNumber, int options)
		{
			this.deviceName = deviceNumber;
		}

		public virtual void Format(string deviceName, string theLabel)
		{
			//Generate a label if none is given
			string aLabel = theLabel;
			// With no label, the current Environment.TickCount in decimal is used as the label.
			if (aLabel == null || aLabel.Length == 0)
			{
				long time = Environment.TickCount;
				aLabel = Convert.ToString(time);
                if (LogEvent.mediaAccess.isOn)
                    Log.LogDebug(LogEvent.mediaAccess, "No label specified, generated: " + aLabel);
			}

			//Quickcheck the device name before sending it to the c code part in order to reduce chance of crashing on this
			char drive = deviceName[0];
			// deviceName needs at least two characters, a letter and a colon. Drive C is always
			// refused.
			if (deviceName[1] != ':' || !Char.IsLetter(drive) || drive == 'c' || drive == 'C')
			{
                string warning = "Invalid deviceName: " + deviceName;
                Log.LogUserRecoverableError(LogEvent.mediaAccess, warning);
				throw new IOException(warning);
			}

			if (deviceName.Length > 2) //check after the drive for value only the backslash
			{
				deviceName = deviceName.Trim();

				//some times devicename may ends with \ followed by series of spaces symobol. so trim them and check the valid path
				char fileSeparatorChar = SystemConstants.fileSeparator[0];
				// After the drive, only separators may follow, so "E:\" passes and "E:\dir" is
				// refused. Index 1 is the colon, so the loop stops above it.
				for (int i = deviceName.Length - 1; i > 1; i--)
				{
					if (deviceName[i] != fileSeparatorChar)
					{
						string warning = "Invalid deviceName: " + deviceName;
						Log.LogUserRecoverableError(LogEvent.mediaAccess, warning);
						throw new IOException(warning);
					}
				}
			}

      if (LogEvent.mediaAccess.isOn)
        Log.LogInfo(LogEvent.mediaAccess, "Formatting drive " + drive + " with label " + aLabel);

			//call the c code part
			FileDeviceAccessor.DiskFormat(deviceName, aLabel);
		}

		public virtual Zentevik.EvvaVex.Private.Interfaces.Utilities.IO.IByteInputStream 
			OpenFileRead(string filePath)
		{
			this.TestMediaStatus();
			// Only relative paths get the home dir prefix here. A rooted path is kept as it is,
			// but it must still lie inside the home dir.
			if (!Path.IsPathRooted(filePath) && !filePath.StartsWith(dicomHomeDir))
			{ // rooting:
				filePath = dicomHomeDir + @"\" + filePath;
			}
			this.CheckInsideHomeDir(filePath);
      if (LogEvent.mediaAccess.isOn)
        Log.LogInfo(LogEvent.mediaAccess, "File - reading: " + filePath);
			FileConnection res = new FileConnection(filePath, false);
			// The throttle set on the device reaches a connection only when its type includes
			// IOReadBytes. It applies only to connections opened after the Throttle call.
			if( throttlingEnabled && ((throttleType & ThrottleType.IOReadBytes) == ThrottleType.IOReadBytes) )
			{
				IThrottleConnection throttleable = res as IThrottleConnection;
				if( throttleable != null )
				{
					throttleable.Throttle(throttleType, throttleRateinKbps);
				}
			}
			return res;
		}


		public virtual Zentevik.EvvaVex.Private.Interfaces.Utilities.IO.IByteOutputStream 
			OpenFileWrite(string filePath)
		{
			this.TestMediaStatus();

			// Unlike OpenFileRead, rooted paths are prefixed too. Only a path that already begins
			// with the home dir string is kept.
			if (!filePath.StartsWith(dicomHomeDir))
			{ // rooting:
				filePath = dicomHomeDir + @"\" + filePath;
			}
			this.CheckInsideHomeDir(filePath);
      if (LogEvent.mediaAccess.isOn)
        Log.LogInfo(LogEvent.mediaAccess, "File - writing: " + filePath);
      FileConnection res = new FileConnection(filePath, true);
			if( throttlingEnabled && ((throttleType & ThrottleType.IOWriteBytes) == ThrottleType.IOWriteBytes) )
			{
				IThrottleConnection throttleable = res as IThrottleConnection;
				if( throttleable != null )
				{
					throttleable.Throttle(throttleType, throttleRateinKbps);
				}
			}

			return res;
		}

		public virtual Zentevik.EvvaVex.Private.Interfaces.Utilities.IO.IByteInputStream OpenFileRandomAccess(string filePath)
		{
    	this.TestMediaStatus();
			if (!filePath.StartsWith(dicomHomeDir))
			{ // rooting:
				filePath = dicomHomeDir + @"\" + filePath;
			}
			this.CheckInsideHomeDir(filePath);
      if (LogEvent.mediaAccess.isOn)
        Log.LogInfo(LogEvent.mediaAccess, "RandomAccessFile - : " + filePath);

			return new RandomAccessFileByteInputStream(filePath);
		}

    public virtual string DICOMHomeDir
    {
      get
			{
				return dicomHomeDir;
			}
      set
      {
				dicomHomeDir = value;
				//see if the value given is a drive name, if not, search for matching drives
        int dIndex = dicomHomeDir.IndexOf(":");
        if (dIndex != -1)
        {
          deviceName = dicomHomeDir.Substring(0, dIndex + 1) + @"\";   // make root path!
        }
				else
				{
					string driveName = dicomHomeDir;

					dIndex = driveName.IndexOf(":");
					if (dIndex == -1)
						deviceName = dicomHomeDir.ToString();
					else
						deviceName = driveName.Substring(0, dIndex+1);
				}
				
				// A new device gets a fresh load attempt on its next access.
				this.mediaLoadTried = false;
      }
    }

    public virtual DICOMDirContext DICOMDirOpenContext
		{
			set
			{
			}
		}

		public virtual void Rm(string filePath)
		{
			TestMediaStatus();
			if (!filePath.StartsWith(this.dicomHomeDir))
			{ // rooting:
				filePath = this.dicomHomeDir + @"\" + filePath;
			}
			this.CheckInsideHomeDir(filePath);
			// Only files are removed. A directory fails File.Exists and gives
			// FileNotFoundException. Read-only files are refused before any delete attempt.
			if (File.Exists(filePath))
			{
				if ((File.GetAttributes(filePath) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
				{
					//Improved User Level messaging
					throw new FileNotWritableException
						((Directory.Exists(dicomHomeDir) ? "directory: " : "file: ")
						+ PatientAnonymization.AnonymizePatientInfoForDeployment(filePath)
						+ " cannot be written.");
				}
				try
				{
					File.Delete(filePath);
				}
				catch (Exception e)
				{
					throw new IOException("Couldn't remove " 
						+ (Directory.Exists(dicomHomeDir) ? "directory: " : "file: ") 
						+ PatientAnonymization.AnonymizePatientInfoForDeployment(filePath)
						, e);
				}
			}
			else // file does not exist
			{
				throw new FileNotFoundException("Specified path cannot be found : " + PatientAnonymization.AnonymizePatientInfoForDeployment(filePath));
			}
		}

		public virtual void MkDir(string filePath)		
		{
			TestMediaStatus();
			if (!filePath.StartsWith(this.dicomHomeDir))
			{ // rooting:
				filePath = this.dicomHomeDir + @"\" + filePath;
			}
			this.CheckInsideHomeDir(filePath);
			DirectoryInfo creatingDir = null;
			try
			{
				// Any failure, including a refused access, ends in the IOException below without
				// the cause. An existing directory is not an error.
				creatingDir = Directory.CreateDirectory(filePath, FileUtil.DirSecurityForEveryoneWithFullControl);
			}
			catch (System.Exception)
			{						
			}            
			if (null == creatingDir)
			{
				throw new IOException("Couldn't create directory: " + 
					PatientAnonymization.AnonymizePatientInfoForDeployment(filePath));
			}
		}

		public virtual ArrayList Ls(string filePath)
		{
			TestMediaStatus();
			if (!filePath.StartsWith(this.DICOMHomeDir))
			{ // rooting:
				filePath = this.DICOMHomeDir + @"\" + filePath;
			}
			this.CheckInsideHomeDir(filePath);
      ArrayList strings = new ArrayList(10);
			// A blank medium yields an empty list without touching the disk. Only the entry names
			// are returned, without the directory part.
			if (!this.IsBlankMedium())
			{
				if (!File.Exists(filePath) && !Directory.Exists(filePath))
          throw new IOException("No such file or directory: " + PatientAnonymization.AnonymizePatientInfoForDeployment(filePath));

				string[] files = Directory.GetFileSystemEntries(filePath); // returns filenames with dir at the front
				if (files == null)
					throw new IOException("Not a directory: " + PatientAnonymization.AnonymizePatientInfoForDeployment(filePath));
				int n = files.Length;
				if (n > 0)
				{
          for (int i = 0; i < n; i++)
          {
            // remove front path:
            strings.Add(Path.GetFileName(files[i]));
          }
				}
			}
      return strings;
		}

		public virtual void Move(string oldFilePath, string newFilePath)
		{
			TestMediaStatus();
			if (!oldFilePath.StartsWith(this.DICOMHomeDir))
			{ // rooting:
				oldFilePath = this.DICOMHomeDir + @"\" + oldFilePath;
			}
			this.CheckInsideHomeDir(oldFilePath);
			// Existence is checked on the old path only. The old path also decides whether a
			// directory or a file is moved.
			if (!File.Exists(oldFilePath) && !Directory.Exists(oldFilePath))
      {
        throw new IOException("No such file or directory: " + PatientAnonymization.AnonymizePatientInfoForDeployment(oldFilePath));
      }
			if (!newFilePath.StartsWith(this.DICOMHomeDir))
			{ // rooting:
				newFilePath = this.DICOMHomeDir + @"\" + newFilePath;
			}
			this.CheckInsideHomeDir(newFilePath);
			if (Directory.Exists(oldFilePath))
				Directory.Move(oldFilePath, newFilePath);
			else
				File.Move(oldFilePath, newFilePath);		
		}

		public virtual long AvailableFreeSpace
		{
			get
			{
				return MediaFreeSpace();
			}
		}

		public virtual long Capacity
		{
			get
			{
				return MediaCapacity();
			}
		}

		public virtual int FileSystemStatus
		{
			get
			{
				bool writable = this.WritableMedia;
				if (writable)
				{
					return (int)StatusFlags.EXIST | (int)StatusFlags.WRITE;
				}
				else
				{
          return (int)StatusFlags.EXIST;
				}
			}
		}

    public virtual bool WritableMedia
    {
      get 
			{
        // Only the read-only attribute of the device root is checked, not that of the target file
        // or directory.
        this.TestMediaStatus();
				// only 'readonly' flag of the root = device
				return (File.GetAttributes(deviceName) & FileAttributes.ReadOnly) != FileAttributes.ReadOnly;
      }
    }

		public virtual bool IsDirty()
		{
			// Always reports dirty.
			return true;
		}
		public virtual bool FileExists(string path)
		{
			// Unlike the other path operations, this does not check media status first.
			if (!path.StartsWith(this.DICOMHomeDir))
			{ // rooting:
				path = this.DICOMHomeDir + @"\" + path;
			}
			this.CheckInsideHomeDir(path);
			return File.Exists(path);
		}
		public virtual long MediaCapacity()
		{
			TestMediaStatus();
		
			long size;
			// A blank medium takes its capacity from the repository media type. If that type is
			// unknown, the drive itself is queried.
			if (this.IsBlankMedium())
			{
				size = GetCapacity();
			}
			else
			{
				size = FileDeviceAccessor.GetTotalDeviceSpace(deviceName);
			}

			return size;
		}

		public virtual long MediaFreeSpace()
		{
			TestMediaStatus();
			long size;
			if (this.IsBlankMedium())
			{
				size = GetFreeSpace();
			}
			else
			{
				size = FileDeviceAccessor.GetFreeDeviceSpace(deviceName);
			}
			
			return size;
		}

		/// <summary>
		/// get device capacity for blank media - fixed type of device assumed
		/// emulates capacities for writable media
		/// </summary>
		private long GetCapacity()
		{
			long size = -1;
			bool known = this.FillMediaSize(ref size);
			if (!known)
			{
				size = FileDeviceAccessor.GetTotalDeviceSpace(deviceName);
			}
			return size;
		}


		/// <summary>
		/// get free device space for blank media - fixed type of device assumed
		/// emulates capacities for writable media
		/// </summary>
		private long GetFreeSpace()
		{
			long size = -1;
			bool known = this.FillMediaSize(ref size);
			if (!known)
			{
				size = FileDeviceAccessor.GetFreeDeviceSpace(deviceName);
			}
			return size;
		}

		/*
		 * Make sure media is loaded
		 */
		public virtual void TestMediaStatus()
		{
			this.LoadOnce();

			// if not loaded throw exception
			bool loaded = true;
			try
			{
				loaded = Directory.Exists(deviceName);
				if (!loaded)
				{ // or with special status: blank:
					loaded = this.IsBlankMedium();
				}
			}
			catch (Exception)
			{ // access fault exception also indicates not loaded
				loaded = false;
			}

			// An empty deviceName never throws. Exceptions from the presence checks count as not
			// loaded.
			if (!deviceName.Equals("") && !loaded)
			{
				throw new MediaNotPresentException("No readable media on '" + deviceName + "'.");
			}
		}

		public virtual bool CanEject()
		{
			try
			{
				// A FailException from the accessor means not ejectable. An IOException is
				// rethrown as FailException. The answer is queried again on every call.
				isEjectable = FileDeviceAccessor.IsDeviceEjectable(deviceName);
			}
			catch (FailException)
			{
				isEjectable = false;
			}
			catch (IOException e)
			{
				throw new FailException("Error while accessing device for checking eject support, Caught exception: " + e.GetType().FullName, e);
			}

			return isEjectable;
		}
		public virtual void Eject()
		{
			if (CanEject())
			{
				FileDeviceAccessor.EjectDevice(deviceName);
			}
			else
			{
				throw new IOException("Media '"+ deviceName +"' cannot be ejected.");
			}
		}

		//Load the media
		public virtual void MediaLoad()
		{
			// Loading media is allowed only on devices that report they can eject.
			if(CanEject())
			{
				FileDeviceAccessor.MediaLoad(deviceName);
			}
			else
			{
				throw new IOException("Media '"+ deviceName +"' cannot be loaded.");
			}
		}

		//Get the value for volume label
		public virtual string VolumeLabel
		{
			get
			{
				return FileDeviceAccessor.GetVolumeLabel(deviceName);
			}
		}

		public virtual bool AutoLoadMedia
		{
			get
			{
				return autoLoadMedia;
			}
			set
			{
				autoLoadMedia = value;
			}
		}
		private void LoadOnce()
		{
			// The flag is set before the attempt. A failed load, including a thrown
			// MediaNotPresentException, is not retried until DICOMHomeDir is assigned again.
			if (!this.mediaLoadTried) // only load once per non-existing medium
			{
				this.mediaLoadTried = true;
				if (autoLoadMedia)
				{
					try
					{
						// An IOException here, including the one for a device that cannot eject,
						// is ignored. The presence check below decides instead.
						this.MediaLoad();
					}
					catch (IOException)
					{}
				}

				// if not loaded throw exception
				bool loaded = true;
				try
				{
					loaded = Directory.Exists(deviceName);
					if (!loaded)
					{ // or with special status: blank:
						loaded = this.IsBlankMedium();
					}
				}
				catch (Exception)
				{ // access fault exception also indicates not loaded
					loaded = false;
				}
				if (!deviceName.Equals("") && !loaded)
				{
					throw new MediaNotPresentException("No readable media on '" + deviceName + "'.");
				}
				// WritableMedia calls TestMediaStatus, which calls back into LoadOnce. The flag
				// set above makes that inner call return at once.
				if (LogEvent.mediaAccess.isOn)
				{
					Log.LogInfo(LogEvent.mediaAccess,
						"Loaded '" + deviceName + "'  ("
						+ (this.WritableMedia ? "readable, writable" : "read-only") + ").");
				}
			}
		}

		//returns true if this.deviceName is a non-existent, but known blank (media present but no format) medium. 
		private bool IsBlankMedium()
		{
			// Only a MediaDevice can report a blank medium. It asks the removable media repository
			// for the configured target path. The result is true only for the state "MediaPresent"
			// together with the value "Blank".
			if (this is MediaDevice)
			{
				// use case: 'blank media scenario'
				// since the dir in this.deviceName may not be present because 'Laden' was not clicked
				// let's try to derive its 24x7 status from MediaRepo   
				string aTargetPath = DAIUtil.GetStringValue( ((MediaDevice)this).ConfigurationData,
					805376089u);
				IMediaRepositoryInfo aRepo= (IMediaRepositoryInfo)ServiceCreation.GetService(this.GetType().Name, "RemovableMediaService");
				IDataObject theDataObject = DAIStreamUtil.GetDataObject(aRepo.GetRepositoryInfo(aTargetPath));
				string theMediaState = DAIUtil.GetStringValue(theDataObject,
					1073831943u);
				if (theMediaState=="MediaPresent"
					&& DAIUtil.GetStringValue(theDataObject,
					1073831936u)=="Blank")
				{ // medium is there, but no format: it's a blank medium:
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// special status blank: search for trustworthy
		/// size information
		/// Use case: 'blank media scenario'
		/// since the dir in this.deviceName may not be present because 'Laden' was not clicked
		/// let's try to derive its 24x7 status from MediaRepo
		/// </summary>
		/// <param name="size">size in bytes</param>
		/// <returns>true if size is known</returns>
		private bool FillMediaSize(ref long size)
		{
			bool known = false;
			if (this is MediaDevice)
			{
				// lets try to derive its 24x7 status from MediaRepo   
				string aTargetPath = DAIUtil.GetStringValue(((MediaDevice)this).ConfigurationData,
					805376089u);
				IMediaRepositoryInfo aRepo = (IMediaRepositoryInfo)ServiceCreation.GetService(this.GetType().Name, "RemovableMediaService");
				IDataObject theDataObject = DAIStreamUtil.GetDataObject(aRepo.GetRepositoryInfo(aTargetPath));
				string mediaType = DAIUtil.GetStringValue(theDataObject,
					536870960u);
				// Known blank media types report a fixed CD or DVD size. Any other type returns
				// false, and the caller falls back to querying the drive.
				if (mediaType == QStoreMediaType.Blank.ToString())
				{
					size = QStoreServiceUtilities.CDSpace;
					known = true;
				}
				else if (mediaType == QStoreMediaType.BlankDVD.ToString())
				{
					size = QStoreServiceUtilities.DVDSpace;
					known = true;
				}
			}
			return known;
		}

		/// <summary>
		/// makes sure the given path resolves to a location within the DICOM home directory
		/// </summary>
		private void CheckInsideHomeDir(string filePath)
		{
			// An empty home dir turns this check off. A bare drive such as "E:" gets a backslash
			// because GetFullPath on "E:" alone resolves to the current directory of that drive.
			// The base always ends in one separator, so home "E:\data" admits "E:\data\x" but not
			// "E:\database". The second test admits the home dir itself. Case is ignored.
			if (string.IsNullOrEmpty(dicomHomeDir))
				return;
			string home = dicomHomeDir;
			if (home.EndsWith(":"))
				home += @"\";
			string baseDir = Path.GetFullPath(home).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
				+ Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(filePath);
			if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)
				&& !(fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar)
					.Equals(baseDir, StringComparison.OrdinalIgnoreCase))
			{
				throw new IOException("Path is outside of the home directory: "
					+ PatientAnonymization.AnonymizePatientInfoForDeployment(filePath));
			}
		}
		public void Throttle(ThrottleType theThrottleType, int theThrottleRateInKbps)
		{
			// Stored only for connections opened later. Connections already open keep their
			// current throttle.
			throttleRateinKbps = theThrottleRateInKbps;
			throttleType = theThrottleType;
			throttlingEnabled = true;
		}

		public void Unthrottle()
		{
			throttlingEnabled = false;
			throttleType = ThrottleType.None;
		}
    private bool isEjectable;

		string deviceName;
		private string dicomHomeDir = "";

		private bool throttlingEnabled = false;
		private int throttleRateinKbps=0;
		private ThrottleType throttleType = ThrottleType.None;
	}
}
