// Stand-in for the platform's AbsorbedException: ends a processing chain on purpose; the catcher drops it without reporting an error.
using System;

namespace Zentevik.EvvaVex.Public.Exceptions
{
    [Serializable]
    public class AbsorbedException : Exception
    {
        public AbsorbedException() : base("Processing absorbed") { }
        public AbsorbedException(string message) : base(message) { }
        public AbsorbedException(string message, Exception innerException) : base(message, innerException) { }
    }
}
