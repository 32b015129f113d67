// Stand-in for the platform's tags of performer in-params, out-params and node settings; FILE_LIST is the code's 0x3001201B, the others are chosen in the private 0x3001 group.
namespace Zentevik.EvvaVex.Private.Base.Job.Performer
{
    public static class PerformerTags
    {
        /// <summary>In-param: the files to copy, relative to the home directory (0x3001201B).</summary>
        public const uint FILE_LIST = 0x3001201B;
        /// <summary>In-param: "TRUE" to go on with the next object when one fails (chosen: 0x30012033).</summary>
        public const uint SKIP_ON_TRANSFER_ERROR = 0x30012033;
        /// <summary>Out-param: the objects that failed (SOP instance UIDs, file names) (chosen: 0x30012034).</summary>
        public const uint FAILED_OBJECTS = 0x30012034;
        /// <summary>Node setting: the SOP class / transfer syntax pairs the node takes as SCP of our SCU (0x300110B9).</summary>
        public const uint SCU_SOPS = 0x300110B9;
        /// <summary>Node setting: the pairs a device takes (chosen: 0x300110BC).</summary>
        public const uint SCP_SOPS = 0x300110BC;
    }
}
