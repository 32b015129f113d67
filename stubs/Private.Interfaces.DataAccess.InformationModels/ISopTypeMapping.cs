// Stand-in for the platform's mapping of a SOP Class UID to a data-object type name.
namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels
{
    public interface ISopTypeMapping
    {
        /// <summary>The object type of the SOP class, or null.</summary>
        string SopClassUIDToDataObjectType(string sopClassUID);
        /// <summary>The SOP classes whose objects are of the type, or null.</summary>
        string[] DataObjectTypeToSopClassUID(string dataObjectType);
    }
}
