// Stand-in for the platform interface of the DICOM object print writer (data objects as readable text on a stream).
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom
{
    using System.Collections;
    using System.IO;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

    public interface IDICOMObjectPrintWriter
    {
        Stream OutputStream { set; }
        bool UnicodeMode { get; set; }
        byte[] AsBytes();
        string AsString();
        void PrintDataAttributeValue(IDataAttributeValue valueDataAttribute, int dorlelioRepresentation, int dicomRepresentation);
        void PrintDataAttributeDefinition(IDataAttributeDefinition definition);
        void PrintDataAttribute(IDataAttribute dataAttribute);
        void PrintDataObject(IDataObject dataObject);
        void PrintDataObject(ArrayList dataObject);
        void Flush();
    }
}
