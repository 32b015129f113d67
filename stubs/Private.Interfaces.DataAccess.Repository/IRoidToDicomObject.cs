// Stand-in for the platform's interface of a repository that gives the DICOM object of a ROID (the code only tests for it).
namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository
{
    public interface IRoidToDicomObject
    {
    }
}
