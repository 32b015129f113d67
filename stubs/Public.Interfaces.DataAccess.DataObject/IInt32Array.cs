// Stand-in for the platform's multi-valued Int32 attribute value.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IInt32Array : IDataAttributeValue
    {
        /// <summary>Allocates room for length elements; the array starts with none.</summary>
        void Init(int length);
        int Capacity { get; }
        int this[int index] { get; set; }
        /// <summary>Elements beginIndex through endIndex, both included.</summary>
        int[] GetElementsRange(int beginIndex, int endIndex);
        void SetElementsRange(int beginIndex, int endIndex, int[] rangeValues);
    }
}
