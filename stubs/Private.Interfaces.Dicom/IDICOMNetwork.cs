// Stand-in for the platform interface that marks a repository as a DICOM network node (reached by association, not by file).
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom
{
    public interface IDICOMNetwork
    {
    }
}
