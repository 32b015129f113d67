// Stand-in for the platform data object's writers as the code calls them on the object itself: the attribute-modify setter (the string setter of one value is in DataObjectValueExtensions).
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public static class DataObjectWriteAccess
    {
        /// <summary>Sets the value object of the attribute through the object's attribute modify access.</summary>
        public static void SetAttributeValue(this IDataObject dataObject, uint tag, int dorlelioRepresentation, int dicomRepresentation, IDataAttributeValue value)
        {
            ((IDataObjectAttributeModify)dataObject).SetAttributeValue(tag, dorlelioRepresentation, dicomRepresentation, value);
        }
    }
}
