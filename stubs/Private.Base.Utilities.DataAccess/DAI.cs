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
    }
}
