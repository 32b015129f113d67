// Stand-in for the platform's mark of a native connection to ACR-NEMA media (a MOD volume).
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess
{
    public interface IACRNEMAMedia
    {
    }
}
