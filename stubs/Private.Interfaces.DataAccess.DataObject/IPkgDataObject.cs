// Stand-in for the platform's package-internal view of a data object: initialisation, copying and type deduction.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject
{
    public interface IPkgDataObject : IDataObject, IDataObjectModify, IDataObjectAttributeModify
    {
        new string Type { get; set; }
        void Init(string dataObjectType);
        void Init(string newDataObjectType, IDataDictionary newDataDictionary);
        void InitFrom(IDataObject dataObject);
        /// <summary>Adds copies of the other object's attributes, converted to this object's dictionary.</summary>
        void CopyFrom(IDataObject dataObject);
        void EnsureCapacity(int minNumberOfAttributes);
        /// <summary>Sets the type from the SOP Class UID, else to fallbackType.</summary>
        void DeduceType(string fallbackType);
        /// <summary>Sets the type from the nested object types the dictionary allows under the sequence tag.</summary>
        void DeduceTypeFromTag(uint tag, string fallbackType);
    }
}
