// Stand-in for the platform's DICOM file codec of the display adapter: a DICOM file or stream (preamble, meta header, data set) read into one data object and written back; the DICOM encoding itself is done by the DICOM streaming class the broker names (context DICOM, alias IDataObjectDICOMStreaming).
using System;
using System.Collections.Generic;
using System.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.IO;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
    public class DICOMCodec
    {
        private const uint MediaStorageSOPClassUIDTag = 0x00020002u, MediaStorageSOPInstanceUIDTag = 0x00020003u, TransferSyntaxUIDTag = 0x00020010u;
        private const int StringRepresentation = 15;
        private const string ExplicitLittleEndian = "1.2.840.10008.1.2.1";

        private readonly string url;
        private IDataObject dataObject;
        private bool randomBulk;

        public DICOMCodec() { }

        /// <summary>A codec of the DICOM file at url (a path or a file: URL), read on the first DataObject access.</summary>
        public DICOMCodec(string url) { this.url = url; }

        /// <summary>A codec that writes the data object (meta header attributes, group 0002, included).</summary>
        public DICOMCodec(IDataObject dataObject) { this.dataObject = dataObject; }

        /// <summary>Whether the reading is part of an import (handed on to the streaming class).</summary>
        public bool ImportContext { get; set; }

        /// <summary>Bulk data is read into memory, where it can be accessed at random, instead of being left in the file.</summary>
        public void AssureRandomBulk() { randomBulk = true; }

        /// <summary>The data object: the one given, or the file's meta header and data set as one object.</summary>
        public IDataObject DataObject
        {
            get
            {
                if (dataObject == null && url != null)
                {
                    string path = url.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(url).LocalPath : url;
                    RandomAccessFileByteInputStream input = new RandomAccessFileByteInputStream(path);
                    try
                    {
                        dataObject = ReadDICOMStream(input);
                    }
                    finally
                    {
                        if (randomBulk) input.Close();
                    }
                }
                return dataObject;
            }
        }

        private static IDataObjectDICOMStreaming Streaming()
        {
            return (IDataObjectDICOMStreaming)Broker.CreateInstance("IDataObjectDICOMStreaming", "DICOM");
        }

        private static IDataObjectModify NewObject()
        {
            return (IDataObjectModify)DataItemsFactoryUtil.CreateDataObject(null, DAIDictionaryUtil.DICOMDictionary, "DICOM");
        }

        /// <summary>Reads a DICOM stream (with or without preamble and meta header) into one data object.</summary>
        public IDataObject ReadDICOMStream(IByteInputStream byteInputStream)
        {
            IDataObjectDICOMStreaming streaming = Streaming();
            if (streaming is IDICOMConnection && randomBulk) ((IDICOMConnection)streaming).LazyBulkData = false;
            if (streaming is IImportContext) ((IImportContext)streaming).ImportContext = ImportContext;
            IDataObjectModify meta = NewObject(), dataSet = NewObject();
            streaming.ReadDataObject(byteInputStream, meta, dataSet);
            // The meta header's strings (SOP class and instance, transfer syntax, implementation) go with the data set;
            // its group length and version are written anew.
            foreach (uint tag in meta.AttributeTags)
                if (meta.GetDORLELIORepresentation(tag) == StringRepresentation)
                    dataSet.SetString(tag, StringRepresentation, meta.GetDICOMRepresentation(tag), meta.GetString(tag));
            dataObject = dataSet;
            return dataSet;
        }

        /// <summary>Writes the data object as a DICOM file: preamble, meta header (group 0002; the SOP class and instance
        /// taken from the data set and explicit VR little endian where the object has none) and data set.</summary>
        public void WriteDicomStream(Stream stream)
        {
            List<uint> metaTags = new List<uint>(), dataTags = new List<uint>();
            foreach (uint tag in dataObject.AttributeTags)
                (tag >> 16 == 0x0002 ? metaTags : dataTags).Add(tag);
            IDataObjectModify meta = NewObject(), dataSet = NewObject();
            DataItemsFactoryUtil.CopyAttributesViaReadAccess(dataObject, meta, null, metaTags.ToArray(), DAIDictionaryUtil.DICOMDictionary);
            DataItemsFactoryUtil.CopyAttributesViaReadAccess(dataObject, dataSet, null, dataTags.ToArray(), DAIDictionaryUtil.DICOMDictionary);
            if (!meta.HasAttribute(MediaStorageSOPClassUIDTag)) DAIUtil.SetStringValue(meta, MediaStorageSOPClassUIDTag, DAIUtil.GetStringValue(dataObject, 0x00080016u));
            if (!meta.HasAttribute(MediaStorageSOPInstanceUIDTag)) DAIUtil.SetStringValue(meta, MediaStorageSOPInstanceUIDTag, DAIUtil.GetStringValue(dataObject, 0x00080018u));
            if (!meta.HasAttribute(TransferSyntaxUIDTag)) DAIUtil.SetStringValue(meta, TransferSyntaxUIDTag, ExplicitLittleEndian);
            Streaming().WriteDataObject(new StreamToByteOutputStreamConverter(stream), meta, dataSet);
        }
    }
}
