using System;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Streamer;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;

namespace Zentevik.EvvaVex.Private.Connectivity.MultiFormat
{
   /// <summary>
   /// Writes records as XML to a byte stream set by one of the Init overloads; Init must run before
   /// WriteDataObject, or outputStream is still null.
   /// </summary>
   public class XMLStreamer : IMultiFormatStreamer, IDataObjectOutput
   {
      private IDataObject configurationData;
      private IByteOutputStream outputStream;
      private string outputFileName;
      // --- constructor ---
      public XMLStreamer()
      {
         if (LogEvent.streamer.isOn)
         {
            // --- log info ---
            Log.LogInfo(LogEvent.streamer, "Instantiating XMLStreamer");
         }
      }

      // --- IMultiFormatStreamer members ---
      public virtual void Init(IByteOutputStream theOutputSteam, IDataObject config)
      {
         outputStream = theOutputSteam;
         outputFileName = null;
         configurationData = config;
      }
      // --- IMultiFormatStreamer members ---
      public virtual void Init(string fileName, IDataObject config)
      {
         // Append to each file just in case there is more than one data object
         System.IO.FileStream fileStream = FileUtil.GetFullAccessStreamForWrite(fileName, System.IO.FileMode.Append);
         // The file is opened here only to create it; WriteDataObject reopens it for each
         // write and closes it afterwards, so no handle stays open.
         fileStream.Dispose();
         outputFileName = fileName;
         outputStream = null;
         configurationData = config;
      }

      // --- IMultiFormatStreamer members ---
      public virtual String FileExtension
      {
         get
         {
            return ".xml";
         }
      }

      public virtual void WriteDataObject(IDataObject dataObject)
      {
         // create IDataObjectOutputStream...it is a DICOM DataObject serializer that writes out XML.
         IDataObjectOutputStream dataObjectOutputStream;
         // A fresh serializer is created per record, so dictionary and flag settings never carry
         // over between calls.
         dataObjectOutputStream = (IDataObjectOutputStream) Broker.GetBroker("XML_STREAMER").CreateInstance("IDataObjectOutputStream");

         // get dictionary out of object as specified by interface.  Needed to
         // get attribute names into the stream
         IDataDictionary dictionary = null;
         // A dictionary carried by the record wins; the default is used when the record offers
         // none or returns null.
         if (dataObject is IGetDataDictionary)
            dictionary = ((IGetDataDictionary)dataObject).Dictionary;
         if (dictionary == null)
            dictionary = DAIDictionaryUtil.PIIMDictionary;
         // The cast assumes the brokered serializer also implements the control interface;
         // otherwise it throws InvalidCastException.
         IDataObjectOutputStreamCtl dataObjectOutputStreamCtl = (IDataObjectOutputStreamCtl) dataObjectOutputStream;
         dataObjectOutputStreamCtl.Dictionary = dictionary;

         // Attribute names need the dictionary set above to be resolved.
         dataObjectOutputStreamCtl.IsWritingAttributeNames = true;
         // we want DICOM representation not display string representation
         dataObjectOutputStreamCtl.IsWritingDICOMRepresentation = true;
         // Each call appends one record to the same output stream, so repeated calls build up
         // several records in one file.
         System.IO.FileStream fileStream = null;
         if (outputFileName != null)
         {
            fileStream = FileUtil.GetFullAccessStreamForWrite(outputFileName, System.IO.FileMode.Append);
            outputStream = new StreamToByteOutputStreamConverter(fileStream);
         }
         try
         {
            dataObjectOutputStream.WriteDataObject(new ByteOutputStreamToStreamConverter(outputStream), dataObject);
         }
         finally
         {
            if (fileStream != null)
            {
               fileStream.Dispose();
            }
         }
      }
   }
}
