// Stand-in for the platform's stream that can hand out a separate positionable stream over the same data.
namespace Zentevik.EvvaVex.Private.Interfaces.Utilities.IO
{
    public interface IRandomAccessFactory
    {
        /// <summary>The current position in the data.</summary>
        long Offset { get; }
        /// <summary>A new positionable stream over the same data.</summary>
        IRandomAccessByteInputStream RandomAccess { get; }
    }
}
