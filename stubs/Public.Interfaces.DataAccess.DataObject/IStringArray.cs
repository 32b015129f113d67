// Stand-in for the platform's multi-valued String attribute value.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IStringArray : IDataAttributeValue
    {
        /// <summary>Allocates room for length elements; the array starts with none.</summary>
        void Init(int length);
        int Capacity { get; }
        string this[int index] { get; set; }
        /// <summary>Elements beginIndex through endIndex, both included.</summary>
        string[] GetElementsRange(int beginIndex, int endIndex);
        void SetElementsRange(int beginIndex, int endIndex, string[] rangeValues);
    }
}
