using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel
{
    /// <summary>
    /// A controller of a DICOM native model (an SCU, an SCP, a media read/write controller): it
    /// works on one DICOM connection with one data dictionary.
    /// </summary>
    public interface IDICOMController
    {
        IDICOMConnection Connection { get; set; }

        IDataDictionary Dictionary { get; set; }
    }
}
