// Stand-in for the platform's multi-valued Single attribute value.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface ISingleArray : IDataAttributeValue
    {
        /// <summary>Allocates room for length elements; the array starts with none.</summary>
        void Init(int length);
        int Capacity { get; }
        float this[int index] { get; set; }
        /// <summary>Elements beginIndex through endIndex, both included.</summary>
        float[] GetElementsRange(int beginIndex, int endIndex);
        void SetElementsRange(int beginIndex, int endIndex, float[] rangeValues);
    }
}
