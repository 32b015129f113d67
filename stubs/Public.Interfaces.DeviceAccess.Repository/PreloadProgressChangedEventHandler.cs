// Stand-in for the platform's storage-device access: one composite of an asynchronous preload is loaded (the platform names these event data "...EventHandler").
using System;

namespace Zentevik.EvvaVex.Public.Interfaces.DeviceAccess.Repository
{
    public class PreloadProgressChangedEventHandler : EventArgs
    {
        public PreloadProgressChangedEventHandler(ILoadableDicomObject loadableDicomObject)
        {
            LoadableDicomObject = loadableDicomObject;
        }

        public ILoadableDicomObject LoadableDicomObject { get; private set; }
    }
}
