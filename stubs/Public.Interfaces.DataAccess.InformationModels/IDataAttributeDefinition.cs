// Stand-in for the platform's definition of one attribute: tag, name, platform and DICOM representation, multiplicity, nested object types.
using System.Collections;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels
{
    public interface IDataAttributeDefinition
    {
        uint Tag { get; }
        string Name { get; }
        /// <summary>Platform representation (RepresentationTypeEnum value).</summary>
        int Representation { get; }
        /// <summary>DICOM representation (DicomRepresentationTypeEnum value).</summary>
        int DICOMRepresentation { get; }
        int MinMultiplicity { get; }
        /// <summary>Highest number of values, int.MaxValue for "n".</summary>
        int MaxMultiplicity { get; }
        /// <summary>Object types (IDataObjectTypeDefinition) an item of this sequence may have.</summary>
        IList NestedObjectTypeDefinitions { get; }
    }
}
