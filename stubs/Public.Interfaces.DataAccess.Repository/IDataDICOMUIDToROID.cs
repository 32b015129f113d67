// Stand-in for the platform's repository framework: the object id (ROID) of a stored object found by its DICOM UIDs, searched below a given object (the whole repository when null).
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
    public interface IDataDICOMUIDToROID
    {
        /// <summary>By SOP class and SOP instance UID.</summary>
        string DicomUidToROIDRestrictedDomain(string sopClassUID, string sopInstanceUID, IHierarchicalDataObject domain);
        /// <summary>By object type (Patient, Study, Series, Image ...) and the UID of that level.</summary>
        string DicomObjectTypeUidToROIDRestrictedDomain(string objectType, string uid, IHierarchicalDataObject domain);
    }
}
