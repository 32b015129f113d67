// Stand-in for the platform's interface of a media connection that names the file of each object.
namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository
{
    public interface IDICOMROIDToFileName
    {
        /// <summary>The file name of each ROID, in order.</summary>
        System.Collections.IList ConvertROIDToFileName(string[] roids);
    }
}
