// Stand-in for the platform's kinds of throughput throttling; the code names reading and writing in several ways, which share values.
namespace Zentevik.EvvaVex.Private.Interfaces.Job.Performer
{
    public enum ThrottleType
    {
        None = 0,
        Read = 1,
        DICOMIMPORT = Read,
        Input = Read,
        IOReadBytes = Read,
        IncomingThrottle = Read,
        SourceThrottle = Read,
        Write = 2,
        WRITE = Write,
        Output = Write,
        IOWriteBytes = Write,
        OutgoingThrottle = Write,
        DestinationThrottle = Write,
    }
}
