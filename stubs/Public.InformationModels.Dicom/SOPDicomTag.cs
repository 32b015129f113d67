// Stand-in for the platform's configuration tags of a DICOM network node.
namespace Zentevik.EvvaVex.Public.InformationModels.Dicom
{
    public static class SOPDicomTag
    {
        /// <summary>AE title of the node (0x30011028).</summary>
        public const uint AETitle = 0x30011028u;
        /// <summary>Seconds an SCP waits for an association request: the node's ARTIM value (0x30011026, an unsigned value as the
        /// association reads it; 0x300110AB is the signed SCP association idle timeout).</summary>
        public const uint ConnectTimeout = 0x30011026u;
    }
}
