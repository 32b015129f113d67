// Stand-in for the platform's mapping of a SOP Class UID to a data-object type name.
namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels
{
    public interface ISopTypeMapping
    {
        /// <summary>The object type of the SOP class, or null.</summary>
        string SopClassUIDToDataObjectType(string sopClassUID);
        /// <summary>The SOP Class UIDs whose objects are of the type; empty or null for a type of no SOP class.</summary>
        string[] DataObjectTypeToSopClassUID(string dataObjectType);
    }
}
