// Stand-in for the platform's XML writer of data objects: one element per attribute with tag, representations and values; sequences nest.
using System.IO;
using System.Text;
using System.Xml;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Streamer;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.Streamer
{
    public class DataObjectToXMLStreamer : IDataObjectOutputStream, IDataObjectOutputStreamCtl
    {
        /// <summary>Whether bulk data values are written (base64) or left out.</summary>
        public bool IsStreamingIBulkData { get; set; }

        /// <summary>The dictionary that names the attributes.</summary>
        public IDataDictionary Dictionary { get; set; }

        /// <summary>Whether each attribute element carries the dictionary name of its tag.</summary>
        public bool IsWritingAttributeNames { get; set; }

        /// <summary>Whether each attribute element carries its DICOM representation.</summary>
        public bool IsWritingDICOMRepresentation { get; set; } = true;

        public void WriteDataObject(Stream stream, IDataObject dataObject)
        {
            XmlWriterSettings settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true, CloseOutput = false };
            using (XmlWriter writer = XmlWriter.Create(stream, settings))
            {
                writer.WriteStartDocument();
                Write(writer, dataObject);
                writer.WriteEndDocument();
            }
        }

        private void Write(XmlWriter writer, IDataObject dataObject)
        {
            writer.WriteStartElement("DataObject");
            writer.WriteAttributeString("type", dataObject.Type);
            foreach (IDataAttribute attribute in dataObject.Attributes)
            {
                writer.WriteStartElement("Attribute");
                writer.WriteAttributeString("tag", attribute.Tag.ToString("X8"));
                IDataAttributeDefinition definition = IsWritingAttributeNames && Dictionary != null ? Dictionary.get_AttributeDefinition(attribute.Tag) : null;
                if (definition != null) writer.WriteAttributeString("name", definition.Name);
                writer.WriteAttributeString("representation", attribute.DORLELIORepresentation.ToString());
                if (IsWritingDICOMRepresentation) writer.WriteAttributeString("dicomRepresentation", attribute.DICOMRepresentation.ToString());
                IDataAttributeReadAccess read = attribute as IDataAttributeReadAccess;
                IDataObject[] items = read == null ? null : read.DataObject;
                IBulkData[] bulk = read == null ? null : read.BulkData;
                if (items != null)
                {
                    foreach (IDataObject item in items) if (item != null) Write(writer, item);
                }
                else if (bulk != null)
                {
                    if (IsStreamingIBulkData) foreach (IBulkData b in bulk) WriteBulk(writer, b);
                }
                else if (attribute.Value != null)
                {
                    writer.WriteString(Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DAIUtil.GetStringRepresentationOfValue(attribute.Value) ?? attribute.Value.ToString());
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        private static void WriteBulk(XmlWriter writer, IBulkData bulk)
        {
            byte[] buffer = new byte[65536];
            bool atEnd = false;
            IBulkDataStreamAccess stream = bulk as IBulkDataStreamAccess;
            if (stream == null) return;
            writer.WriteStartElement("Bulk");
            while (!atEnd)
            {
                long n = stream.ReadNext(1, buffer.Length, ref buffer, 0, out atEnd);
                if (n <= 0) break;
                writer.WriteBase64(buffer, 0, (int)n);
            }
            writer.WriteEndElement();
        }
    }
}
