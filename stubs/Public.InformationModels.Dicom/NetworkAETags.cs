// Stand-in for the platform's tags of a DICOM network node's presentation contexts (the pairs the network connection writes into its accepted association); the SCP-side tags are chosen next to the SCU ones.
namespace Zentevik.EvvaVex.Public.InformationModels.Dicom
{
    public static class NetworkAETags
    {
        /// <summary>The accepted presentation contexts: an array of SOP class / transfer syntax pairs (0x300110B9).</summary>
        public const uint SCU_SOPS = 0x300110B9;
        /// <summary>Pair item: the SOP class UIDs (0x30011022).</summary>
        public const uint SCU_SOP_CLASS_UIDS = 0x30011022;
        /// <summary>Pair item: the transfer syntax UIDs (0x30011020).</summary>
        public const uint SCU_TRANSFER_SYNTAXES = 0x30011020;
        /// <summary>Pair item as an SCP takes it: the SOP class UIDs (chosen: 0x30011023).</summary>
        public const uint SCP_SOP_CLASS_UIDS = 0x30011023;
        /// <summary>Pair item as an SCP takes it: the transfer syntax UIDs (chosen: 0x30011021).</summary>
        public const uint SCP_TRANSFER_SYNTAXES = 0x30011021;
    }
}
