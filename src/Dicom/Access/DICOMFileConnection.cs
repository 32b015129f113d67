/*
 * Reads and writes DICOM files through a media device that the constructor obtains from a broker
 * and that configuration may replace. When the configuration lists a media-access item whose
 * plugin alias is Access, Store, RepositoryDelete or FileSystem, an extensible device is created
 * and configured instead. The home directory, the open context and the specific properties are all
 * stored on whichever device is current. The streaming reads forward to the richer overloads with
 * a null first argument. The streaming writes first turn a non-DICOM meta header or data set into
 * a DICOM-context object, then write under the label "(stream)". On any failure they close the
 * output stream if they can and rethrow.
 */
using System;
using System.IO;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Access
{
	/// <summary>
	/// This device access provides streaming capability for macformat like DICOM retrieves from a PACS. 
	/// The underlying media is either a DICOMDIR or a filesystem structure. 
	/// The homedir must contain the DICOM file structure compliant to DICOM P.S. 3.10
	/// </summary>
	public class DICOMFileConnection : DICOMMediaConnection, IDICOMHomeDir, IDataObjectDICOMStreaming
	{
		/// <summary>
		/// Constructor creates the file device and loads the access properties.
		/// </summary>
		public DICOMFileConnection() : base()
		{
			mediaDevice = (IDevice) Broker.GetBroker("DICOM_FILE").CreateInstance("IDevice");
			
			LoadProperties("Zentevik.EvvaVex.Private.Connectivity.Dicom.Access.Properties.DICOMFileAccessLevelBundle");
		}


      /// <summary>
      /// Method to set the media plugin.
      /// Exception thrown, if plugin alias is not configured properly.
      /// </summary>
      /// <value>New IDataObject, holding IDataAttributes.</value>
      public override IDataObject ConfigurationData
      {
         set
         {
            // The base configuration is applied first, and only then may the media device be
            // replaced.
            base.ConfigurationData = value;

            // A null result means the configuration has no media-access list, so the file device
            // created in the constructor stays in use.
            IDataObjectArray mediaAccessItems = (IDataObjectArray)ConfigUtil.GetConfigAttributeValue(value, 805377201u, false);
            if (mediaAccessItems != null)
            {
               // The scan stops at the first matching alias, and a null alias met before any match
               // throws. For example, items [Store, null] switch at Store and never look at the
               // null. Items [null, Store] throw before Store is reached.
               for (int i = 0; i < mediaAccessItems.NrOfElements; ++i)
               {
                  String pluginId = ConfigUtil.GetConfigStringValue(mediaAccessItems.get_Element(i), 805377202u, false);
                  if (pluginId != null)
                  {
                     if (pluginId.Equals("Access",StringComparison.OrdinalIgnoreCase) || 
                       pluginId.Equals("Store",StringComparison.OrdinalIgnoreCase) ||
                       pluginId.Equals("RepositoryDelete",StringComparison.OrdinalIgnoreCase) ||
                       pluginId.Equals("FileSystem",StringComparison.OrdinalIgnoreCase))
                     {
                        // The new device gets the same whole configuration object that was just
                        // handed to the base.
                        mediaDevice = (IDevice)Broker.GetBroker("DICOM_EXTFILE").CreateInstance("IDevice");
                        ((IConfiguration)mediaDevice).ConfigurationData = value;
                        isExtensibleRep = true;
                        break;
                     }
                  }
                  else
                  {
                     // The error is logged before it is thrown, so the failure is recorded even if
                     // the caller swallows the FailException.
                     string errMsg = "Improper Configuration , plugin alias not configured";
                     Log.LogFailed(LogEvent.unknown, errMsg);
                     throw new FailException(errMsg);
                  }
               }
            }
         }
      }

		protected override void ReadPropertiesSpecific(PropertyBundle properties)
		{
			// Each property is optional, and an absent key leaves the device value unchanged. A
			// present value must be a String or Boolean, or the cast throws InvalidCastException.
			object o = properties["dicomHomeDir"];
			if (o != null)
			{
				((IDICOMHomeDir)mediaDevice).DICOMHomeDir = (String) o;
			}
			
			o = properties["autoLoadMedia"];
			if (o != null)
			{
				((FileDevice)mediaDevice).AutoLoadMedia = (Boolean) o;
			}
		}
      
      #region DICOMReaderDeviceAccess members

      /// <seealso cref="IDICOMHomeDir.DICOMHomeDir"/>
      public virtual String DICOMHomeDir
      {
         get
         {
            // The value lives on the current media device. Once ConfigurationData has replaced the
            // device, reads and writes go to the new device and not to the one the constructor
            // made.
            return ((IDICOMHomeDir)mediaDevice).DICOMHomeDir;
         }
         set
         {
            ((IDICOMHomeDir)mediaDevice).DICOMHomeDir = value;
         }
      }

      /// <seealso cref="IDICOMHomeDir.DICOMDirOpenContext"/>
      public virtual DICOMDirContext DICOMDirOpenContext
      {
         set
         {
            ((IDICOMHomeDir)mediaDevice).DICOMDirOpenContext = value;
         }
      }

      /// <seealso cref="IDataObjectDICOMStreaming.ReadDataObject(IByteInputStream, IDataObjectModify, IDataObjectModify)"/>
      public virtual void ReadDataObject(IByteInputStream byteInputStream, IDataObjectModify metaHeader, IDataObjectModify dataSet)
      {
         // The final true argument is passed through unchanged, as the five-argument overload
         // expects.
         ReadDataObject(null, byteInputStream, metaHeader, dataSet, true);
      }

      /// <seealso cref="IDataObjectDICOMStreaming.ReadDataObject(IByteInputStream, IDataObjectModify, IDataObjectModify, int)"/>
      public virtual void ReadDataObject(IByteInputStream byteInputStream, IDataObjectModify metaHeader, IDataObjectModify dataSet, int pauseAtTag)
      {
         ReadDataObject(null, byteInputStream, metaHeader, dataSet, pauseAtTag);
      }

      /// <seealso cref="IDataObjectDICOMStreaming.WriteMetaHeader(IByteOutputStream, IDataObject)"/>
      public virtual void WriteMetaHeader(IByteOutputStream byteOutputStream, IDataObject metaHeader)
      {
         // A null meta header stays null and is passed on. A DICOM object is used as it is, and
         // anything else is copied into a new DICOM-context object with InitFrom.
         IDataObject copyMetaHeader = null;
         if (metaHeader != null)
         {
            if (metaHeader is IDICOMDataObject)
               copyMetaHeader = metaHeader;
            else
            {
               copyMetaHeader = DataItemsFactoryUtil.CreateIDataObject(DataItemsFactoryUtil.DicomContext);
               copyMetaHeader.InitFrom(metaHeader);
            }
         }
         try
         {
            WriteMetaHeader("(stream)", byteOutputStream, copyMetaHeader);
         }
         catch (Exception)
         {
            try
            {
               // Closing is best effort: an exception from Close is swallowed so that the bare
               // throw rethrows the original write exception with its stack trace.
               if (byteOutputStream is IIOControl)
               {
                  ((IIOControl)byteOutputStream).Close();
               }
            }
            catch (Exception)
            {
            }
            throw;
         }
      }

      /// <seealso cref="IDataObjectDICOMStreaming.WriteDataObject(IByteOutputStream, IDataObject, IDataObject)"/>
      public virtual void WriteDataObject(IByteOutputStream byteOutputStream, IDataObject metaHeader, IDataObject dataSet)
      {
         IDataObject copyMetaHeader = null;
         if (metaHeader != null)
         {
            if (metaHeader is IDICOMDataObject)
               copyMetaHeader = metaHeader;
            else
            {
               copyMetaHeader = DataItemsFactoryUtil.CreateIDataObject(DataItemsFactoryUtil.DicomContext);
               copyMetaHeader.InitFrom(metaHeader);
            }
         }
         IDataObject copyDataSet = null;
         // The data set is not null-checked the way the meta header is. It is always either used
         // directly or copied.
         if (dataSet is IDICOMDataObject)
            copyDataSet = dataSet;
         else
         {
            copyDataSet = DataItemsFactoryUtil.CreateIDataObject(DataItemsFactoryUtil.DicomContext);
            copyDataSet.InitFrom(dataSet);
         }

         // IOException and every other exception are handled the same way: the stream is closed if
         // it supports IIOControl, and the exception is rethrown.
         try
         {
            WriteDataObject("(stream)", byteOutputStream, copyMetaHeader, copyDataSet);
         }
         catch (IOException)
         {
            try
            {
               if (byteOutputStream is IIOControl)
               {
                  ((IIOControl)byteOutputStream).Close();
               }
            }
            catch (Exception)
            {
            }
            throw;
         }
         catch (Exception)
         {
            try
            {
               if (byteOutputStream is IIOControl)
               {
                  ((IIOControl)byteOutputStream).Close();
               }
            }
            catch (Exception)
            {
            }
            throw;
         }
      }

      #endregion



      public override String ToString()
		{
			// Reads the home directory from the current media device, so the text reflects any
			// device swap done by configuration.
			return "DICOMFileConnection: DICOM Home Directory = " + ((IDICOMHomeDir)mediaDevice).DICOMHomeDir;
		}
	}
}
