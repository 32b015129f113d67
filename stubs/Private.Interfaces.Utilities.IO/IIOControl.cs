// Stand-in for the platform's stream control interface (close and flush of its I/O layer streams).
namespace Zentevik.EvvaVex.Private.Interfaces.Utilities.IO
{
    public interface IIOControl
    {
        void Close();

        void Flush();
    }
}
