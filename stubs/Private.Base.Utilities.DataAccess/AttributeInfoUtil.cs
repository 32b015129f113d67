// Stand-in for the platform's attribute information helpers.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
    public static class AttributeInfoUtil
    {
        /// <summary>The attribute with the representations it is stored in; null and -1 when the object does not hold it.</summary>
        public static IDataAttribute GetStoredVRInformation(IDataObject dataObject, uint tag, out int representation, out int dicomRepresentation)
        {
            IDataAttribute attribute = dataObject != null && dataObject.HasAttribute(tag) ? dataObject.GetAttribute(tag) : null;
            representation = attribute == null ? -1 : attribute.DORLELIORepresentation;
            dicomRepresentation = attribute == null ? -1 : attribute.DICOMRepresentation;
            return attribute;
        }
    
        /// <summary>The attribute with the DICOM representation it is stored in; null and -1 when the object does not hold it.</summary>
        public static IDataAttribute GetStoredDicomVR(IDataObject dataObject, uint tag, out int dicomRepresentation)
        {
            int representation;
            return GetStoredVRInformation(dataObject, tag, out representation, out dicomRepresentation);
        }
}
}
