// Stand-in for the platform's multi-valued Double attribute value.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IDoubleArray : IDataAttributeValue
    {
        /// <summary>Allocates room for length elements; the array starts with none.</summary>
        void Init(int length);
        int Capacity { get; }
        double this[int index] { get; set; }
        /// <summary>Elements beginIndex through endIndex, both included.</summary>
        double[] GetElementsRange(int beginIndex, int endIndex);
        void SetElementsRange(int beginIndex, int endIndex, double[] rangeValues);
    }
}
