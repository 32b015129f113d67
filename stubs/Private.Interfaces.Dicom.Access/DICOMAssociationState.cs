// Stand-in for the platform's association states that end a DICOM network read: the numbers the network stream connection gives its association (see DICOMAssociationStateConstants).
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public enum DICOMAssociationState : uint
    {
        /// <summary>Sta1 of PS3.8 9.2: idle, no association (released, aborted or never made).</summary>
        STATE_1 = 0,
        /// <summary>The association was aborted and the transport is waiting to be closed.</summary>
        ASSOCIATION_LOST = 6,
    }
}
