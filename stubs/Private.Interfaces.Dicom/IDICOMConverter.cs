// Stand-in for the platform interface of the DICOM converter (DICOM files and streams to and from the normalized tree).
using System.Collections;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom
{
    public interface IDICOMConverter
    {
        void Init(IDataDictionary dataDictForNormalized);
        /// <summary>The normalized tree of the DICOM file: its lowest level, whose parent chain leads up to the root.</summary>
        IDataObject Convert(string dicomURL);
        void Convert(IDataObject dataObject, string dicomURL);
        void Convert(IDataObject dataObject, IByteOutputStream stream);
        IDataObject ReadDataObjectFromDICOMFile(string url);
        IDataObject ReadDataObjectFromDICOMFile(string url, bool preferRandomBulk);
        IDataObject ReadDataObjectFromDICOMStream(IByteInputStream byteInputStream);
        IDataObject ReadDataObjectFromDICOMStream(System.IO.Stream stream, int startOffset, int length, bool preferRandomBulk);
        void WriteDataObjectToDICOMFile(IDataObject dataObject, string url);
        void WriteDataObjectToDICOMStream(IDataObject dataObject, IByteOutputStream stream);
        IDataObject[] Normalized2Composite(IDataObject dataObject);
        IList Composite2Normalized(IDataObject dataObject, IDataObjectFactory dataObjectFactory);
    }
}
