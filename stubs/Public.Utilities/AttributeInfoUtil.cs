// Stand-in for the platform's attribute information helpers: the representations an attribute is stored with in a data object.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Utilities
{
    public static class AttributeInfoUtil
    {
        /// <summary>The DICOM and platform representation of the attribute as the object holds it (-1 when absent).</summary>
        public static void GetStoredVRInformation(IDataObject dataObject, uint tag, out int dicomRepresentation, out int dorlelioRepresentation)
        {
            dicomRepresentation = dataObject.HasAttribute(tag) ? dataObject.GetDICOMRepresentation(tag) : -1;
            dorlelioRepresentation = dataObject.HasAttribute(tag) ? dataObject.GetDORLELIORepresentation(tag) : -1;
        }
    }
}
