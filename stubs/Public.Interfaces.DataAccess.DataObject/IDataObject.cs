// Stand-in for the platform's data object: attributes keyed by 32-bit tag, each with its platform and DICOM representation and value, plus context objects under the indexer.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IDataObject : IDataObjectReadAccess, IDataObjectWriteAccess, IDataAttributeValue
    {
        /// <summary>Makes the object ready for use as an object of the type (null: no known type).</summary>
        void Init(string dataObjectType);
        /// <summary>Context object under the tag, or null.</summary>
        object this[uint tag] { get; set; }
    }
}
