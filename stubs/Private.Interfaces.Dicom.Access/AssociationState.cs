// Stand-in for the platform's association state values as an associate descriptor reports them (GetAssociationState).
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public static class AssociationState
    {
        public const int idle = 0;
        public const int associated = 1;
    }
}
