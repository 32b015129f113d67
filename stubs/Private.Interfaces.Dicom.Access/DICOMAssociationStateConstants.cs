// Stand-in for the platform's association state numbers and their texts, as kept by the network stream connection.
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public static class DICOMAssociationStateConstants
    {
        public const int Idle = 0;
        public const int Null = 0;
        public const int AR2AssociationEstablished = 1;
        public const int AR7DataTransferPDUReceived = 1;

        public static readonly string[] assocStateStrings =
            { "Idle", "Associated", "Associating", "Releasing", "Waiting for association", "Accepting association", "Waiting for disconnect", "Recovering" };

        public static readonly string[] assocSubstateStrings =
            { "none", "no message", "disconnected", "associate rejected", "system abort", "peer abort", "local abort", "released",
              "accept failed", "ARTIM timeout", "transport failure", "associating", "transport connected", "recovering", "TCP connection lost" };
    }
}
