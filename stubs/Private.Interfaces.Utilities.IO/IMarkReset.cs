// Stand-in for the platform's input stream that can go back to a marked position.
namespace Zentevik.EvvaVex.Private.Interfaces.Utilities.IO
{
    public interface IMarkReset
    {
        /// <summary>Remembers the position; up to maxRemember bytes may be read before Reset.</summary>
        void Mark(int maxRemember);
        /// <summary>Goes back to the marked position.</summary>
        void Reset();
    }
}
