// Stand-in for the platform's removable-media event arguments: which event (insert or eject) the media service reports for a drive.
using System;

namespace Zentevik.EvvaVex.Private.Interfaces.Connectivity.Media
{
    public class RemovableMediaEventArgs : EventArgs
    {
        /// <summary>The event codes, as the media event handlers get them (1 insert, 2 eject).</summary>
        public static class MediaEvents
        {
            public const int InsertEvent = 1;
            public const int EjectEvent = 2;
        }

        private readonly int mediaEvent;

        public RemovableMediaEventArgs(int mediaEvent)
        {
            this.mediaEvent = mediaEvent;
        }

        /// <summary>One of the MediaEvents codes.</summary>
        public int MediaEvent
        {
            get { return mediaEvent; }
        }
    }
}
