// Stand-in for the platform's description of the media in a drive: its type, volume label and drive.
using System;

namespace Zentevik.EvvaVex.Private.Interfaces.Services.QStore.MediaService
{
    [Serializable]
    public class QStoreMediaInfo
    {
        public QStoreMediaType MediaType { get; set; }
        public string VolumeLabel { get; set; }
        public string DriveID { get; set; }
    }
}
