// Stand-in for the platform's dictionary of the DICOM service-session object sent to a service peer: film attributes and referenced SOP UIDs as in the standard (PS3.6), the service and its sequence in private group 3005.
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom
{
    public static class DCSDictionary
    {
        /// <summary>The service asked for (CS).</summary>
        public const uint TagService = 0x30051001;
        /// <summary>The reconstruction the service is to do (CS).</summary>
        public const uint TagReconstructionType = 0x30051002;
        /// <summary>Sequence of the SOP instances the service works on.</summary>
        public const uint TagServiceSopSequence = 0x30051003;
        /// <summary>Medium Type (2000,0030).</summary>
        public const uint TagMediumType = 0x20000030;
        /// <summary>Film Destination (2000,0040).</summary>
        public const uint TagFilmDestination = 0x20000040;
        /// <summary>Film Orientation (2010,0040).</summary>
        public const uint TagFilmOrientation = 0x20100040;
        /// <summary>Referenced SOP Class UID (0008,1150).</summary>
        public const uint TagSopClassUID = 0x00081150;
        /// <summary>Referenced SOP Instance UID (0008,1155).</summary>
        public const uint TagSopInstanceUID = 0x00081155;
    }
}
