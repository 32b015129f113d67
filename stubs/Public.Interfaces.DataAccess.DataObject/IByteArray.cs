// Stand-in for the platform's multi-valued Byte attribute value.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IByteArray : IDataAttributeValue
    {
        /// <summary>Allocates room for length elements; the array starts with none.</summary>
        void Init(int length);
        int Capacity { get; }
        byte this[int index] { get; set; }
        /// <summary>Elements beginIndex through endIndex, both included.</summary>
        byte[] GetElementsRange(int beginIndex, int endIndex);
        void SetElementsRange(int beginIndex, int endIndex, byte[] rangeValues);
    }
}
