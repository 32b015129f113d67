// Stand-in for the platform's multi-valued Int64 attribute value.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IInt64Array : IDataAttributeValue
    {
        /// <summary>Allocates room for length elements; the array starts with none.</summary>
        void Init(int length);
        int Capacity { get; }
        long this[int index] { get; set; }
        /// <summary>Elements beginIndex through endIndex, both included.</summary>
        long[] GetElementsRange(int beginIndex, int endIndex);
        void SetElementsRange(int beginIndex, int endIndex, long[] rangeValues);
    }
}
