// Stand-in for the platform's JobException: a job or performer could not be run (started, ended) as asked.
using System;

namespace Zentevik.EvvaVex.Public.Exceptions
{
    [Serializable]
    public class JobException : McsException
    {
        public JobException() { }
        public JobException(string message) : base(message) { }
        public JobException(string message, Exception inner) : base(message, inner) { }
    }
}
