// Stand-in for the platform's file plug-in interface: lists stored files and reports space.
using System.Collections;

namespace Zentevik.EvvaVex.Public.Interfaces.Miscellaneous
{
    public interface IDICOMFileSystem
    {
        long AvailableFreeSpace { get; }
        long Capacity { get; }
        IList GetFileList(string filePath);
    }
}
