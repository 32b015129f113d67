using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess
{
    /// <summary>
    /// An attribute value that is not read into memory but stays in its file: it knows the file,
    /// the offset of the value and its length, and reads the value when it is first used.
    /// </summary>
    public interface IFileMappedArray
    {
        void Init(string filePathName, long offset, int paramLength, IDataDictionary dataDictionary, IDICOMTransferSyntax transferSyntax);

        string FileName { get; }

        long OffSet { get; }

        int Length { get; }
    }
}
