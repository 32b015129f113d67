// Stand-in for the platform's MediaNotPresentException: no readable media in the drive.
using System;
using System.IO;

namespace Zentevik.EvvaVex.Public.Exceptions
{
    [Serializable]
    public class MediaNotPresentException : IOException
    {
        public MediaNotPresentException() { }
        public MediaNotPresentException(string message) : base(message) { }
        public MediaNotPresentException(string message, Exception inner) : base(message, inner) { }
    }
}
