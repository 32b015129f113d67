/*
 * Reads an ACR-NEMA MOD through a brokered device. Init resolves the bulk tags, device number and
 * home directory from configuration, then opens the device. It then validates the SPI volume label
 * at address 0 and user volume label 1 at address 2, and scans the directory reference table for
 * its last entry. That entry locates the PKey directory, which PKeys decodes into key objects.
 * GetOKeys and ReadDataObject take "position:length" address strings and decode the bytes found
 * there. A shared mediaChanged flag, set by Eject and by the last SubRef, makes these reads throw
 * until Init runs again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.NativeUtilities;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Acrnema.Access;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Media;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Interfaces;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Public.Types;

namespace Zentevik.EvvaVex.Private.Connectivity.Acrnema.Access
{
	/// <summary>
	/// Access to ACRNEMA MOD
	/// </summary>
	public class ACRNEMAMODConnection : DICOMAccessLevelConnection, IACRNEMAConnection, IMODDataObjectURLInput, IEject, ISetDictionary, IBrokerContext, IGetVolumeLabel, IMediaEvents
	{
		/// <summary>
		/// Builds the empty label and entry holders that Init fills and loads the property bundle.
		/// It then reassigns BrokerContext to its default "ACRNEMA_MOD" so the setter resolves
		/// contextBroker before Init needs it.
		/// </summary>
		public ACRNEMAMODConnection()
			: base()
		{
			volume = new VolumeLab();
			userVolume1 = new UserVolumeLab1();
			userVolume2 = new UserVolumeLab2();
			lastDrtEntry = new DrtEntry();

			LoadProperties("Zentevik.EvvaVex.Private.Connectivity.Acrnema.Access.Properties.ACRNEMAMODAccessLevelBundle");
			this.BrokerContext = brokerContext;
		}

		/// <summary>
		/// Each property overrides its field default only when it is present in the bundle; a value
		/// of another type makes the cast throw InvalidCastException.
		/// </summary>
		protected override void ReadPropertiesSpecific(PropertyBundle properties)
		{
            object val;

            val = properties["minLazyBulkLength"];
            if (val != null)
            {
                minLazyBulkLength = ((int)val);
            }
            val = properties["supportLockUnLock"];
            if (val != null)
            {
                supportLockUnLock = ((bool)val);
            }
            val = properties["defaultBulkTags"];
            if (val != null)
            {
                bulkTags = ((uint[])val);
            }
            val = properties["defaultDeviceNumber"];
            if (val != null)
            {
                deviceNumber = ((string)val);
            }
            val = properties["useDictionaryForComposite"];
            if (val != null)
            {
                useDictionaryForComposite = ((bool)val);
            }
        }

		/// <summary>
		/// Setting the context also looks up the broker that Init and the dumpers use to create
		/// instances, so the name and the broker always change together.
		/// </summary>
		public override string BrokerContext
		{
			get { return brokerContext; }
			set
			{
				brokerContext = value;
				contextBroker = (Broker)Broker.GetBroker(brokerContext);
			}
		}

		public virtual int AddRef()
		{
			refCount++;
			return refCount;
		}

		/// <summary>
		/// When the count drops to zero, mediaChanged is set and the device is closed and released,
		/// so any later read throws MediaChangedException instead of touching a null device. An
		/// IOException from Close is ignored.
		/// </summary>
		public virtual int SubRef()
		{
			refCount--;
			if (refCount == 0)
			{
				mediaChanged = true;
				try
				{
					((IMODDevice)dev).Close();
				}
                catch (IOException)
				{
					// Since we are closing, this should be okay
				}
				dev = null;
				GarbageCollector.SuggestGC();
			}

			return refCount;
		}

		/// <summary>
		/// Must run before any read, because it creates dev. It also clears mediaChanged, which
		/// makes it the way to recover after Eject or after the last SubRef.
		/// </summary>
		public override void Init()
		{
			mediaChanged = false;

			int[] configBulkTag;
			uint[] intBulkTag;
			string configDeviceNo;

			if (configurationData != null)
			{
				// Configuration values take precedence over the property defaults. Bulk tags
				// arrive as signed ints and are copied into the unsigned array that ObjectDecoder
				// receives.
				configBulkTag = ConfigUtil.GetConfigLongArrayValue(configurationData, 0x30011002u, false);
				intBulkTag = null;
				if (configBulkTag != null)
				{
					intBulkTag = new uint[configBulkTag.Length];
					Copy.Int32sToUInt32s(configBulkTag, intBulkTag);
					this.bulkTags = intBulkTag;
				}
				configDeviceNo = ConfigUtil.GetConfigStringValue(configurationData, 0x30011001u, false);
				if (configDeviceNo != null)
				{
					deviceNumber = configDeviceNo;
				}
			}

			// The device comes from the broker; a configured home directory is handed on only if
			// the device implements IDICOMHomeDir.
			dev = (IOpenMODRead)contextBroker.CreateInstance("IMODDevice");
			if (dev is IDICOMHomeDir && configurationData != null)
			{
				string homeDir = ConfigUtil.GetConfigStringValue(configurationData, 0x30011024u, false);
				if (homeDir != null)
				{
					((IDICOMHomeDir)dev).DICOMHomeDir = homeDir;
				}
			}

			((IMODDevice)dev).Init(deviceNumber, supportLockUnLock);

			/* SPI volume */
            IByteInputStream vol = dev.OpenMODRead(0, 1);
			// The SPI volume label and user volume label 1 must both be valid, otherwise Init
			// throws ACRNEMAException.
			volume.Init(vol);
			if (!volume.IsValid)
			{
				Log.LogWarning(LogEvent.unknown, "Invalid SPI volume");
				throw (new ACRNEMAException("Invalid Volume Label"));
			}

            IByteInputStream user1 = dev.OpenMODRead(2, 1);
			userVolume1.Init(user1);
			if (!userVolume1.IsValid)
			{
				Log.LogWarning(LogEvent.unknown, "Invalid user volume1");
				throw (new ACRNEMAException("Invalid User Volume Label 1 "));
			}

            // An invalid user volume label 2 at address 4 does not fail Init; it is only logged.
            IByteInputStream user2 = dev.OpenMODRead(4, 1);
			userVolume2.Init(user2);
			if (!userVolume2.IsValid)
			{
				if (LogEvent.volumeInfo.isOn)
				{
					// This check has been added because Use1 is correctly returned as invalid when Media is not closed
					Log.LogInfo(LogEvent.volumeInfo, "No user volume2 (media not 'closed')");
				}
			}

            // we are looking now the last entry in the dirRefTable.
			int dirRefTableAddr = userVolume1.DirRefTableAddr;
			// Entries are 2 address units apart, and the scan stops at the first one whose first
			// byte is 1; the entry before it is taken as the last. Example: with the table at 10,
			// a status 0 at 10 and a status 1 at 12, the loop stops at 12 and pos becomes 10.
			int pos = dirRefTableAddr;
			while (true)
			{
                user2 = dev.OpenMODRead(pos, 1);

				byte status = (byte)user2.ReadByte();
                
				if (status == 1)
                {
                    break;
                }
				pos += 2;
			}
			// If the first entry already has status 1, pos falls below the table start and no last
			// entry is recorded (address -1, lastDrtEntry null). PKeys treats that case as a
			// freshly formatted MOD.
			pos -= 2;
			/* ok, we found "pos" !! */
			if (pos >= dirRefTableAddr)
			{
				this.addrLastDrtEntry = pos;
				user2 = dev.OpenMODRead(pos, 1);
				// An earlier Init may have set lastDrtEntry to null, so it is recreated before
				// reuse.
				if (lastDrtEntry == null)
				{
					lastDrtEntry = new DrtEntry();
				}
				lastDrtEntry.Init(user2);
			}
			else
			{
				this.addrLastDrtEntry = -1;
				this.lastDrtEntry = null;
			}
			return;
		}

		/// <summary>
		/// Decodes the PKey directory at the address and KB count taken from the last directory
		/// entry, using the descriptor from user volume label 1. It returns an empty collection
		/// when Init found no entry.
		/// </summary>
		public virtual System.Collections.IList PKeys
		{
			get
			{
				if (mediaChanged)
				{
					ThrowMediaChangedException();
				}

				if (lastDrtEntry == null)
				{
					if (LogEvent.mediaAccess.isOn)
					{
						Log.LogInfo(LogEvent.mediaAccess, "MOD - No PKeys (probably fresh-formatted MOD)");
					}

					return Factory.CreateIOrderedCollection();
				}

				if (LogEvent.mediaAccess.isOn)
				{
					Log.LogInfo(LogEvent.mediaAccess, "MOD - PKey access");
				}

                IByteInputStream input = dev.OpenMODRead(lastDrtEntry.PKeyDirAddress, lastDrtEntry.NoKBPKeyDir);

				MODDecoder decoder = new MODDecoder();
				decoder.ByteStream = input;
				IList resultVar = decoder.ReadKeys("PKey", "PKEY", userVolume1.PKeyDescr, dataDictionary);

				// When object dumping is on with back doors enabled, or a command-read log
				// directory is set, each key is written out after a numbered separator such as
				// "****** 1 of 3 *****".
				if ((LogEvent.objectDump.isOn && Zentevik.EvvaVex.Private.Base.Utilities.Config.SystemConstants.BackDoors) || logDirectoryCmdRead != null)
				{
					IDICOMAsciiDumper dumper = (IDICOMAsciiDumper)contextBroker.CreateInstance("IDICOMAsciiDumper");
					dumper.Setup(((IDataObject)resultVar[0]).Type, 104, 203, 304, logDirectoryDataRead, null);
					for (int i = 0; i < resultVar.Count; i++)
					{
                        dumper.WriteSeparator("****** " + (i + 1) + " of " + resultVar.Count + " *****");
						dumper.DumpObject((IDataObject)resultVar[i]);
					}
					((IIOControl)dumper).Close();
				}
				return resultVar;
			}
		}

		/// <summary>
		/// The address is parsed by ConvertAddress, and the bytes there are decoded as a "DOBJ" key
		/// directory using the object id descriptor from user volume label 1.
		/// </summary>
		public virtual System.Collections.IList GetOKeys(string address)
		{
			if (mediaChanged)
			{
				ThrowMediaChangedException();
			}

			int[] convAddr = ConvertAddress(address);
			int pos = convAddr[0];
			int len = convAddr[1];

			if (LogEvent.mediaAccess.isOn)
			{
				Log.LogInfo(LogEvent.mediaAccess, ("MOD - OKey access: " + address));
			}

            IByteInputStream input = dev.OpenMODRead(pos, len);

            MODDecoder decoder = new MODDecoder();
			decoder.ByteStream = input;
			IList result = decoder.ReadKeys("OKey", "DOBJ", userVolume1.ObjIdDescr, dataDictionary);

			if ((LogEvent.objectDump.isOn && Zentevik.EvvaVex.Private.Base.Utilities.Config.SystemConstants.BackDoors) || logDirectoryDataRead != null)
			{
				IDICOMAsciiDumper dumper = (IDICOMAsciiDumper)contextBroker.CreateInstance("IDICOMAsciiDumper");
				dumper.Setup(((IDataObject)result[0]).Type, 104, 203, 305, logDirectoryDataRead, null);
				for (int i = 0; i < result.Count; i++)
				{
					dumper.WriteSeparator("****** " + (i + 1) + " of " + result.Count + " *****");
					dumper.DumpObject((IDataObject)result[i]);
				}
				((IIOControl)dumper).Close();
			}
			return result;
		}

		/// <summary>
		/// Fills the caller's object in place from the bytes at roid. The bulk tags,
		/// minLazyBulkLength and the composite-dictionary flag are all passed to ObjectDecoder.
		/// </summary>
		public virtual void ReadDataObject(string roid, IDataObjectModify dataObject)
		{
			if (mediaChanged)
			{
				ThrowMediaChangedException();
			}

			int[] convAddr = ConvertAddress(roid);
			int pos = convAddr[0];
			int len = convAddr[1];

			if (LogEvent.mediaAccess.isOn)
			{
				Log.LogInfo(LogEvent.mediaAccess, "MOD - object access: " + roid);
			}

            IByteInputStream input = dev.OpenMODRead(pos, len);

			IDataObjectInput decoder = new ObjectDecoder(input, useDictionaryForComposite, bulkTags, minLazyBulkLength);
			decoder.ReadDataObject(dataObject);

			if ((LogEvent.objectDump.isOn && Zentevik.EvvaVex.Private.Base.Utilities.Config.SystemConstants.BackDoors) || logDirectoryDataRead != null)
			{
				IDICOMAsciiDumper dumper = (IDICOMAsciiDumper)contextBroker.CreateInstance("IDICOMAsciiDumper");
				dumper.SetupAndDumpObject(((IDataObject)dataObject).Type, 104, 203, 303, logDirectoryDataRead, null, (IDataObject)dataObject);
			}
		}

		/// <summary>
		/// After ejecting, reads throw MediaChangedException until Init runs again; MediaLoad does
		/// not clear the flag.
		/// </summary>
		public virtual void Eject()
		{
			((IEject)dev).Eject();
			mediaChanged = true;
		}

		public virtual bool CanEject()
		{
			return ((IEject)dev).CanEject();
		}

		public virtual void MediaLoad()
		{
			((IEject)dev).MediaLoad();
		}

		/// <summary>
		/// Write-only. The dictionary is passed to the key decoders, so set it before calling PKeys
		/// or GetOKeys.
		/// </summary>
		public virtual IDataDictionary Dictionary
		{
			set { dataDictionary = value; }
		}

		//===============================================================
		// Low Level IO
		private int[] ConvertAddress(string address)
		{
			// Parses "position:length", ignoring any trailing ":..." part, so "12:3" and "12:3:x"
			// both give {12, 3}. A missing or leading colon, or a position or length of zero or
			// below, throws ACRNEMAException; non-numeric parts make Int32.Parse throw
			// FormatException.
			int[] convAddr = new int[2];

			int convColon = (int)(':');
			int seperator = address.IndexOf((char)convColon);
			if (seperator <= 0)
			{
				throw (new ACRNEMAException("Address missing in : " + address));
			}
			string token = address.Substring(0, seperator);
			int pos = Int32.Parse(token, CultureInfo.InvariantCulture);
			if (pos <= 0)
			{
				throw (new ACRNEMAException("Address is less than zero in : " + address));
			}
			convAddr[0] = pos;

			token = address.Substring(seperator + 1);
			seperator = token.IndexOf((char)convColon);
			if (seperator > 0)
			{
				token = token.Substring(0, seperator);
			}

			int len = Int32.Parse(token, CultureInfo.InvariantCulture);
			if (len <= 0)
			{
				throw (new ACRNEMAException("length is less than zero in : " + address));
			}
			convAddr[1] = len;

			return convAddr;
		}

		/// <exclude />
		private void ThrowMediaChangedException()
		{
			throw (new MediaChangedException("Media has been changed or removed." +
				"Can not access MOD through current repository connection"));
		}

		public virtual string VolumeLabel
		{
			get { return volume.VolumeId; }
		}

		public event MediaEventHandler Inserted
		{
			add { SubscribeMediaEvent(value, false); }
			remove { UnsubscribeMediaEvent(value, false); }
		}

		public event MediaEventHandler Ejected
		{
			add { SubscribeMediaEvent(value, true); }
			remove { UnsubscribeMediaEvent(value, true); }
		}

		/// <summary>
		/// The shared MOD media helper is fetched on the first subscription. Listeners are keyed by
		/// the configured device number, and forEject selects eject rather than insert
		/// notifications.
		/// </summary>
		private void SubscribeMediaEvent(MediaEventHandler eventListener, bool forEject)
		{
			if (mediaEventsHelper == null)
			{
				mediaEventsHelper = MediaEventsHelperForMOD.Instance;
			}
			mediaEventsHelper.Subscribe(eventListener, DeviceNumberFromConfig, forEject, null);
		}

		private void UnsubscribeMediaEvent(MediaEventHandler eventListener, bool forEject)
		{
			mediaEventsHelper.Unsubscribe(eventListener, DeviceNumberFromConfig, forEject, null);
		}

		/// <summary>
		/// Reads configuration attribute 0x30011001 directly and defaults to "1", whereas Init
		/// falls back to the defaultDeviceNumber property.
		/// </summary>
		private String DeviceNumberFromConfig
		{
			get
			{
				String deviceNumberFromConfig = null;
				if (configurationData.HasAttribute(0x30011001u))
				{
					deviceNumberFromConfig = DAIUtil.GetStringValue(configurationData, 0x30011001u);
				}
				else
				{
					deviceNumberFromConfig = "1";
				}
				return deviceNumberFromConfig;
			}
		}

		/// <exclude />
		public virtual int NextFreeBlockAddress
		{
			// Taken from the directory entry that Init located.
			get { return lastDrtEntry.NextFreeBlockAddress; }
		}

		/// <exclude />
		public virtual int DirRefTableAddr
		{
			get { return userVolume1.DirRefTableAddr; }
		}

		/// <exclude />
		public virtual int NoKBDirRefTable
		{
			get { return userVolume1.NoKBDirRefTable; }
		}

		/// <exclude />
		public virtual int AddrLastDrtEntry
		{
			get { return addrLastDrtEntry; }
		}

		public virtual IMODDevice MODDevice
		{
			get { return (IMODDevice)dev; }
		}

		#region members
		//=================================================
		// MEMBERS

		/// <value> The default value is <c>16384</c>. </value>
		private int minLazyBulkLength = 16384;

		/// <value> The default value is <c>true</c>. </value>
		private bool useDictionaryForComposite = true;
		private IDataDictionary dataDictionary;
		/// <summary>
		/// Created by Init and released when the reference count reaches zero. It is cast to
		/// IMODDevice, IEject or IDICOMHomeDir where those interfaces are needed.
		/// </summary>
		private IOpenMODRead dev;
		private VolumeLab volume;
		private UserVolumeLab1 userVolume1;
		private UserVolumeLab2 userVolume2;
		private DrtEntry lastDrtEntry;
		private bool mediaChanged = false;
		private uint[] bulkTags = null;
		private string deviceNumber;
		
		/// <value> The default value is <c>true</c>. </value>
		private bool supportLockUnLock = true;
		private int refCount = 0;
		private string brokerContext = "ACRNEMA_MOD";
		private Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Broker contextBroker = null;
		/// <summary>
		/// Set by Init; -1 means no directory entry was found.
		/// </summary>
		private int addrLastDrtEntry = -1;
		private IMediaEventsHelper mediaEventsHelper;
		#endregion members
		
	}
}
