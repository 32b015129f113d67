// Stand-in for the platform's interface of a network connection that has an accepted association.
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom
{
    public interface IGetAcceptedAssociation
    {
    }
}
