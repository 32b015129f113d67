// Stand-in for the platform's byte input stream that can be positioned (a file): it is closed and flushed through IIOControl.
namespace Zentevik.EvvaVex.Private.Interfaces.Utilities.IO
{
    public interface IRandomAccessByteInputStream : IByteInputStream, IIOControl
    {
        /// <summary>The position of the next byte read, from the start of the stream.</summary>
        long Offset { get; set; }
        /// <summary>Length of the stream in bytes.</summary>
        long Length { get; }
    }
}
