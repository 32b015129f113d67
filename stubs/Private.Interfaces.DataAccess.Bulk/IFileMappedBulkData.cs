// Stand-in for the platform's bulk data that lives in a file at an offset and is streamed from there.
using System;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk
{
    public interface IFileMappedBulkData : IBulkDataStreamAccess, IDisposable
    {
        void Init(string filePathName, long offset, long paramLength);
        string FileName { get; }
        long OffSet { get; }
        long Length { get; }
        long NrOfBytesRead { get; }
    }
}
