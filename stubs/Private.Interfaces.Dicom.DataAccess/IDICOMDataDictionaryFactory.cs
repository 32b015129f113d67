// Stand-in for the platform interface of the DICOM dictionary factory of a repository: set up for a network node from its queryable definitions and associated applications, or for media from the media profiles and data translations.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess
{
    public interface IDICOMDataDictionaryFactory
    {
        void InitNetwork(IDataObject[] queryableDefinition, IDataObject[] associatedApplicationList);
        void InitMedia(IDataObject[] supportedMedia, IDataObject[] dataTranslationItems);
    }
}
