// Stand-in for the platform's package-internal view of a data attribute: set up by tag from a dictionary, representations settable.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject
{
    public interface IPkgDataAttribute : IDataAttribute
    {
        new int DORLELIORepresentation { get; set; }
        new int DICOMRepresentation { get; set; }
        /// <summary>The dictionary definition of the attribute, or null.</summary>
        IDataAttributeDefinition AttributeDefinition { get; }
        /// <summary>Sets the tag; representations not yet set are taken from the dictionary.</summary>
        void Init(uint tag, IDataDictionary dataDictionary);
        /// <summary>Takes a copy of the other attribute's value, converted to this attribute's representation.</summary>
        void CopyFrom(IDataAttribute dataAttribute);
    }
}
