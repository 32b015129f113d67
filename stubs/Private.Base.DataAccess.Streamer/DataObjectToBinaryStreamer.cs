// Stand-in for the platform's binary writer of data objects: type, then per attribute tag, representations and values (little endian; sequences nest).
using System;
using System.IO;
using System.Text;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.Streamer
{
    public class DataObjectToBinaryStreamer
    {
        /// <summary>Whether bulk data values are written or left out.</summary>
        public bool IsStreamingIBulkData { get; set; }

        public void WriteDataObject(Stream stream, IDataObject dataObject)
        {
            BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8);
            Write(writer, dataObject);
            writer.Flush();
        }

        private void Write(BinaryWriter writer, IDataObject dataObject)
        {
            writer.Write(dataObject.Type ?? "");
            writer.Write(dataObject.NumberOfAttributes);
            foreach (IDataAttribute attribute in dataObject.Attributes)
            {
                writer.Write(attribute.Tag);
                writer.Write(attribute.DORLELIORepresentation);
                writer.Write(attribute.DICOMRepresentation);
                IDataAttributeReadAccess read = attribute as IDataAttributeReadAccess;
                IDataObject[] items = read == null ? null : read.DataObject;
                IBulkData[] bulk = read == null ? null : read.BulkData;
                if (items != null)
                {
                    writer.Write(items.Length);
                    foreach (IDataObject item in items) Write(writer, item);
                }
                else if (bulk != null)
                {
                    writer.Write(IsStreamingIBulkData ? bulk.Length : 0);
                    if (IsStreamingIBulkData) foreach (IBulkData b in bulk) WriteBulk(writer, b);
                }
                else
                {
                    writer.Write(attribute.Value == null ? "" : attribute.Value.ToString());
                }
            }
        }

        private static void WriteBulk(BinaryWriter writer, IBulkData bulk)
        {
            IBulkDataStreamAccess stream = bulk as IBulkDataStreamAccess;
            writer.Write(stream == null ? 0L : bulk.Size);
            if (stream == null) return;
            byte[] buffer = new byte[65536];
            bool atEnd = false;
            while (!atEnd)
            {
                long n = stream.ReadNext(1, buffer.Length, ref buffer, 0, out atEnd);
                if (n <= 0) break;
                writer.Write(buffer, 0, (int)n);
            }
        }
    }
}
