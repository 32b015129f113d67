// Stand-in for the platform's MediaChangedException: the media of a removable-media connection was ejected or changed since it was opened.
using System;

namespace Zentevik.EvvaVex.Public.Exceptions
{
    [Serializable]
    public class MediaChangedException : Exception
    {
        public MediaChangedException(string message) : base(message) { }
    }
}
