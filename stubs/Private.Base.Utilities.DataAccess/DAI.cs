// Stand-in for the platform's data-access tags of repository configurations and repository information (the ones the code names).
namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
    public static class DAI
    {
        /// <summary>Folder (or drive) of a repository: the same tag as the DICOM home directory.</summary>
        public const uint RepositoryPath = 0x30011024;
        public const uint RepositoryId = 0x30011E01;
        public const uint MappedRepositoryId = 0x30011E02;
        public const uint StorageId = 0x30011E03;
        public const uint OverflowStorageId = 0x30011E04;
        public const uint EndPointIP = 0x30011E05;
        public const uint ListeningPort = 0x30011E06;
        public const uint RemovableMediaDriveType = 0x30011E07;
        /// <summary>Repository information: media type, media state (Blank/Readable) and presence (MediaPresent/NoMediaPresent).</summary>
        public const uint ProviderPhysicalRepositorySupportedMediaType = 0x20000030;
        public const uint ProviderPhysicalRepositoryMediaState = 0x40016000;
        public const uint ProviderPhysicalRepositoryMediaPresence = 0x40016007;
        /// <summary>Raw data objects: the original pixel data, and the nested part with the original object's attributes (private group 2001).</summary>
        public const uint SpecificOriginalData = 0x20011080;
        public const uint ImageDataV2Part = 0x20011081;
        /// <summary>DICOM attributes the converters name (tags from the standard).</summary>
        public const uint ImplementationClassUID = 0x00020012;
        public const uint SOPClassUID = 0x00080016;
        public const uint SOPInstanceUID = 0x00080018;
        public const uint OriginalSpecializedSOPClassUID = 0x0008001B;
        public const uint SeriesDate = 0x00080021;
        public const uint ContentDate = 0x00080023;
        public const uint SeriesTime = 0x00080031;
        public const uint ContentTime = 0x00080033;
        public const uint CreatorVersionUID = 0x00089123;
        public const uint InstanceNumber = 0x00200013;
        public const uint AcquisitionContextSequence = 0x00400555;
        public const uint PixelData = 0x7FE00010;
        /// <summary>Raw data objects: the uncompressed source image kept as a nested object; context data: the SOP class UIDs a conversion is enabled for.</summary>
        public const uint UncompressedImage = 0x20011082;
        public const uint DORLELIO_ConversionEnabledFor = 0x30011E08;
    }
}
