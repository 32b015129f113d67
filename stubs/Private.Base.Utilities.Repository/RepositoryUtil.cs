// Stand-in for the platform's repository helpers: the kind and speed of a repository from the object type of its configuration.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Repository
{
    public static class RepositoryUtil
    {
        /// <summary>PIIM for the PIIM file and database repositories, DICOMMediaRepository for DICOM media ones; null for others (and no configuration).</summary>
        public static RepositoryType? GetRepositoryTypeFromConfig(IDataObject configuration)
        {
            if (configuration == null) return null;
            if (configuration.IsKindOfType("PIIMFileRepository") || configuration.IsKindOfType("DBRepository")) return RepositoryType.PIIM;
            if (configuration.IsKindOfType("DICOMMediaRepository")) return RepositoryType.DICOMMediaRepository;
            return null;
        }

        /// <summary>FAST for local file and database repositories, MEDIUM for DICOM networks, SLOW for removable media and MOD drives, UNKNOWN otherwise.</summary>
        public static RepositorySpeed GetRepositorySpeedFromConfig(IDataObject configuration)
        {
            if (configuration == null) return RepositorySpeed.UNKNOWN;
            if (configuration.IsKindOfType("DICOMRemovableMediaRepository") || configuration.IsKindOfType("DICOMMODRepository")) return RepositorySpeed.SLOW;
            if (configuration.IsKindOfType("DICOMNetworkRepository")) return RepositorySpeed.MEDIUM;
            if (configuration.IsKindOfType("PIIMFileRepository") || configuration.IsKindOfType("DBRepository") || configuration.IsKindOfType("DICOMMediaRepository")) return RepositorySpeed.FAST;
            return RepositorySpeed.UNKNOWN;
        }
    }
}
