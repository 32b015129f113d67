// Stand-in for the platform's sequence value: an array of data objects.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IDataObjectArray : IDataAttributeValue
    {
        void Init(int length);
        int Capacity { get; }
        IDataObject this[int index] { get; set; }
        /// <summary>Elements beginIndex through endIndex, both included.</summary>
        IDataObject[] GetElementsRange(int beginIndex, int endIndex);
        void SetElementsRange(int beginIndex, int endIndex, IDataObject[] rangeValues);
    }
}
