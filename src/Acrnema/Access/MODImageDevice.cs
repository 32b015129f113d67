// Stand-in for the MOD drive and its native MODAccess library: register it for the "IMODDevice"
// alias of the "ACRNEMA_MOD" broker context (in place of MODDevice) and the blocks come from a
// disk-image file of 512-byte blocks. The image of device number N is the Root setting
// "acrNemaMODImageN" of the Wall, else the file "PHYSICALDRIVEN.img" (the drive name MODDevice
// would open) in the DICOMHomeDir that ACRNEMAMODConnection hands on from the repository's home
// folder (0x30011024), else in the working folder. Block address A is the byte offset A * 512.
using System.IO;

using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Acrnema.Access;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Media;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;

namespace Zentevik.EvvaVex.Private.Connectivity.Acrnema.Access
{
	/// <summary>
	/// MOD device that reads its sectors from a disk-image file instead of a physical drive.
	/// </summary>
	public class MODImageDevice : IOpenMODRead, IEject, IMODDevice, IDICOMHomeDir
	{
		private const int blockSize = 512;

		private string homeDir;
		private string imagePath;
		private FileStream image;
		private bool locked = false;
		private bool supportLockUnLock = false;

		/// <summary>
		/// The image file in use, once Init has run.
		/// </summary>
		public virtual string ImagePath
		{
			get { return imagePath; }
		}

		/// <summary>
		/// The folder that holds the image file; set before Init.
		/// </summary>
		public virtual string DICOMHomeDir
		{
			get { return homeDir; }
			set { homeDir = value; }
		}

		/// <summary>
		/// A MOD volume has no DICOMDIR, so there is nothing to open it with.
		/// </summary>
		public virtual DICOMDirContext DICOMDirOpenContext
		{
			set { }
		}

		public virtual void Init(string deviceNumber, bool newSupportLockUnLock)
		{
			imagePath = Wall.RootGetString("Root", "acrNemaMODImage" + deviceNumber,
				Path.Combine(homeDir ?? "", "PHYSICALDRIVE" + deviceNumber + ".img"));
			this.supportLockUnLock = newSupportLockUnLock;
			Open();
			Lock();
		}

		public virtual void Open()
		{
			if (image == null)
			{
				if (LogEvent.mediaAccess.isOn)
				{
					Log.LogInfo(LogEvent.mediaAccess, "MOD image - Open " + imagePath);
				}
				if (!File.Exists(imagePath))
				{
					throw new IOException("Specified device is not found: " + imagePath);
				}
				image = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
			}
		}

		public virtual void Close()
		{
			Unlock();
			if (image != null)
			{
				if (LogEvent.mediaAccess.isOn)
				{
					Log.LogInfo(LogEvent.mediaAccess, "MOD image - Close");
				}
				image.Close();
				image = null;
			}
		}

		/// <summary>
		/// Locking is only recorded: an image file has no door to hold shut.
		/// </summary>
		public virtual void Lock()
		{
			if (supportLockUnLock)
			{
				locked = true;
			}
		}

		public virtual void Unlock()
		{
			locked = false;
		}

		public virtual IByteInputStream OpenMODRead(int addr, int nrOfBlocks)
		{
			if (LogEvent.mediaAccess.isOn)
			{
				Log.LogInfo(LogEvent.mediaAccess, "MOD image - reading: " + addr + ":" + nrOfBlocks);
			}
			if (image == null)
			{
				throw new IOException("MOD Device is not initialized");
			}
			if (addr < 0)
			{
				throw new IOException("Invalid address:" + addr);
			}
			if (nrOfBlocks < 0)
			{
				throw new IOException("Invalid length:" + nrOfBlocks);
			}
			return new MODConnection(addr, nrOfBlocks, this);
		}

		/// <summary>
		/// Fills the buffer from block sectNr on; a read that runs past the end of the image fails
		/// as a read beyond the media would.
		/// </summary>
		public virtual void ReadBlock(int sectNr, byte[] buffer)
		{
			lock (this)
			{
				if (image == null)
				{
					throw new IOException("MOD Device is not initialized");
				}
				if (sectNr < 0)
				{
					throw new IOException("Can't read from negative Address " + sectNr);
				}
				image.Seek((long)sectNr * blockSize, SeekOrigin.Begin);
				int nRead = 0;
				int n;
				while (nRead < buffer.Length && (n = image.Read(buffer, nRead, buffer.Length - nRead)) > 0)
				{
					nRead += n;
				}
				if (nRead < buffer.Length)
				{
					throw new IOException("Block " + sectNr + " lies beyond the end of " + imagePath);
				}
			}
		}

		/// <summary>
		/// Ejecting closes the image: the media is gone until the device is opened again.
		/// </summary>
		public virtual void Eject()
		{
			if (LogEvent.mediaAccess.isOn)
			{
				Log.LogInfo(LogEvent.mediaAccess, "MOD image - eject");
			}
			Close();
		}

		public virtual bool CanEject()
		{
			return (!(supportLockUnLock) || locked);
		}

		public virtual void MediaLoad()
		{
		}
	}
}
