// Stand-in for the platform's interface of a repository that names the file of each object given by its UIDs.
namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository
{
    public interface IDICOMUIDToFileName
    {
        /// <summary>The file name of each object, given by its UIDs (study, series, instance), in order.</summary>
        string[] ConvertUIDToFileName(string[][] uids);
    }
}
