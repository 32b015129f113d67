// Stand-in for the platform's file-system interface of a device: space, listing, directories, moves and deletes by path.
using System.Collections;

namespace Zentevik.EvvaVex.Private.Interfaces.Utilities.IO
{
    public interface IFileSystem
    {
        long AvailableFreeSpace { get; }
        long Capacity { get; }
        int FileSystemStatus { get; }
        bool IsDirty();
        bool FileExists(string path);
        ArrayList Ls(string filePath);
        void MkDir(string filePath);
        void Move(string oldFilePath, string newFilePath);
        void Rm(string filePath);
    }
}
