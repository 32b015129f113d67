// Stand-in for the platform's configuration tags of a DICOM network node.
namespace Zentevik.EvvaVex.Public.InformationModels.Dicom
{
    public static class SOPDicomTag
    {
        /// <summary>AE title of the node (0x30011028).</summary>
        public const uint AETitle = 0x30011028u;
        /// <summary>Seconds an SCP waits for an association request (0x300110AB, the SCP association timeout).</summary>
        public const uint ConnectTimeout = 0x300110ABu;
    }
}
