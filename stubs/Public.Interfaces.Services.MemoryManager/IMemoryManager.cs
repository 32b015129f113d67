// Stand-in for the platform memory manager's common part: the prefix of the labels of the memory blocks it makes.
namespace Zentevik.EvvaVex.Public.Interfaces.Services.MemoryManager
{
    public interface IMemoryManager
    {
        string LabelPrefix { get; set; }
        /// <summary>The memory budget blocks are taken from when the caller names none.</summary>
        string DefaultBudgetID { get; set; }
    }
}
