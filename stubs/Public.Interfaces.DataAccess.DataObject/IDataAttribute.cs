// Stand-in for the platform's data attribute: tag, platform and DICOM representation and the value of one attribute.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IDataAttribute
    {
        uint Tag { get; }
        int DORLELIORepresentation { get; }
        int DICOMRepresentation { get; }
        IDataAttributeValue Value { get; }
        int NrOfElements { get; }
        int Size { get; }
        /// <summary>Takes tag, representations and a copy of the value of another attribute.</summary>
        void InitFrom(IDataAttribute dataAttribute);
    }
}
