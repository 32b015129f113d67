// Stand-in for the platform's interface that sets an attribute's value object, or an empty value, by tag.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IDataObjectAttributeModify
    {
        /// <summary>Sets the value; a representation of -1 leaves it to the attribute's default.</summary>
        void SetAttributeValue(uint tag, int dorlelioRepresentation, int dicomRepresentation, IDataAttributeValue newAttributeValue);
        void SetAttributeNoValue(uint tag, int dorlelioRepresentation, int dicomRepresentation);
    }
}
