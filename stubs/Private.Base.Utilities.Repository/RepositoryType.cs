// Stand-in for the platform's kinds of repository, as a repository configuration's object type tells them.
namespace Zentevik.EvvaVex.Private.Base.Utilities.Repository
{
    public enum RepositoryType
    {
        /// <summary>Holds normalized (PIIM) objects: the PIIM file or database repositories.</summary>
        PIIM,
        /// <summary>A DICOM media (folder, DICOMDIR) repository.</summary>
        DICOMMediaRepository
    }
}
