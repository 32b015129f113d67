// Stand-in for the platform's text writer of data objects: one line per attribute, "(gggg,eeee) Name VR = value", sequence items indented below their attribute.
using System.IO;
using System.Text;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Streamer;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.Streamer
{
    public class DataObjectToTextStreamer : IDataObjectOutputStream, IDataObjectOutputStreamCtl
    {
        /// <summary>DICOM VR names in the standard VR table order (the DICOM representation codes).</summary>
        private static readonly string[] vrNames = { "AE", "AS", "AT", "CS", "DA", "DS", "DT", "FL", "FD", "IS", "LO", "LT", "OB", "OW", "PN", "SH", "SL", "SQ", "SS", "ST", "TM", "UI", "UL", "UN", "US", "UT", "OF" };

        public IDataDictionary Dictionary { get; set; }
        public bool IsWritingAttributeNames { get; set; }
        public bool IsWritingDICOMRepresentation { get; set; }

        public void WriteDataObject(Stream stream, IDataObject dataObject)
        {
            StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false));
            writer.WriteLine("# " + dataObject.Type);
            Write(writer, dataObject, "");
            writer.Flush();
        }

        private void Write(StreamWriter writer, IDataObject dataObject, string indent)
        {
            foreach (IDataAttribute attribute in dataObject.Attributes)
            {
                StringBuilder line = new StringBuilder(indent);
                line.Append('(').Append((attribute.Tag >> 16).ToString("X4")).Append(',').Append((attribute.Tag & 0xFFFF).ToString("X4")).Append(')');
                IDataAttributeDefinition definition = IsWritingAttributeNames && Dictionary != null ? Dictionary.get_AttributeDefinition(attribute.Tag) : null;
                if (definition != null) line.Append(' ').Append(definition.Name);
                int vr = attribute.DICOMRepresentation;
                if (IsWritingDICOMRepresentation && vr >= 0 && vr < vrNames.Length) line.Append(' ').Append(vrNames[vr]);
                IDataAttributeReadAccess read = attribute as IDataAttributeReadAccess;
                IDataObject[] items = read == null ? null : read.DataObject;
                IBulkData[] bulk = read == null ? null : read.BulkData;
                if (items != null)
                {
                    writer.WriteLine(line.Append(" (" + items.Length + " items)").ToString());
                    foreach (IDataObject item in items) if (item != null) Write(writer, item, indent + "  ");
                    continue;
                }
                if (bulk != null)
                    line.Append(" = <bulk data, ").Append(bulk.Length > 0 && bulk[0] != null ? bulk[0].Size : 0).Append(" bytes>");
                else if (attribute.Value != null)
                    line.Append(" = ").Append(DAIUtil.GetStringRepresentationOfValue(attribute.Value) ?? attribute.Value.ToString());
                writer.WriteLine(line.ToString());
            }
        }
    }
}
