// Stand-in for the platform memory manager's common part: the prefix of the labels of the memory blocks it makes.
namespace Zentevik.EvvaVex.Public.Interfaces.Services.MemoryManager
{
    public interface IMemoryManager
    {
        string LabelPrefix { get; set; }
    }
}
