// Stand-in for the platform's drive description of the media service: drive letter and the media it reads and writes.
using System;

namespace Zentevik.EvvaVex.Private.Interfaces.Services.QStore.MediaService
{
    [Serializable]
    public class QStoreDriveInfo
    {
        public string DriveLetter { get; set; }
        public QStoreMediaType[] SupportedReadMedia { get; set; }
        public QStoreMediaType[] SupportedWriteMedia { get; set; }
    }
}
