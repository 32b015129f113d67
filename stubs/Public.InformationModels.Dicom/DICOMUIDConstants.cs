// Stand-in for the platform's DICOM UID constants: the meta header's transfer syntax tag and the transfer syntaxes a node takes by default (PS3.5 section 10 and annex A).
namespace Zentevik.EvvaVex.Public.InformationModels.Dicom
{
    public static class DICOMUIDConstants
    {
        /// <summary>Transfer Syntax UID of the file meta information (0002,0010).</summary>
        public const uint MEDIA_TRANSFER_SYNTAX = 0x00020010;
        /// <summary>Implicit VR little endian, explicit VR little endian, explicit VR big endian.</summary>
        public static readonly string[] DefaultSCPTransferSyntaxes = { "1.2.840.10008.1.2", "1.2.840.10008.1.2.1", "1.2.840.10008.1.2.2" };
        /// <summary>What a device (media) takes by default: explicit VR little endian.</summary>
        public static readonly string[] DefaultDeviceSCPTransferSyntaxes = { "1.2.840.10008.1.2.1" };
    }
}
