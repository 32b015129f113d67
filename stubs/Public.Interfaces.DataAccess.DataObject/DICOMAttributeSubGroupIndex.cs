// Stand-in for the platform's attribute sub-group indices given as the DICOM representation when a value is set; the stand-in data objects take the representation from their dictionary for every group (-1).
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public enum DICOMAttributeSubGroupIndex
    {
        Group0004Index = -1,
        Group0008Index = -1,
        Group0010Index = -1,
        Group0020Index = -1
    }
}
