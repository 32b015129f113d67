// Stand-in for the platform's tag extractor: reads chosen attributes of a DICOM stream into a data object.
using System.IO;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom
{
    public interface IDICOMTagExtractor
    {
        IDataObject ExtractFromDICOM(Stream stream, uint[] interestedTags);
    }
}
