// Stand-in for the platform's storage-device access: end of an asynchronous preload.
using System;
using System.ComponentModel;

namespace Zentevik.EvvaVex.Public.Interfaces.DeviceAccess.Repository
{
    public class PreloadCompleteEventArgs : AsyncCompletedEventArgs
    {
        public PreloadCompleteEventArgs(Exception error, bool cancelled, object userState) : base(error, cancelled, userState)
        {
        }
    }
}
