// Stand-in for the platform's multi-valued UInt16 attribute value.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IUInt16Array : IDataAttributeValue
    {
        /// <summary>Allocates room for length elements; the array starts with none.</summary>
        void Init(int length);
        int Capacity { get; }
        ushort this[int index] { get; set; }
        /// <summary>Elements beginIndex through endIndex, both included.</summary>
        ushort[] GetElementsRange(int beginIndex, int endIndex);
        void SetElementsRange(int beginIndex, int endIndex, ushort[] rangeValues);
    }
}
