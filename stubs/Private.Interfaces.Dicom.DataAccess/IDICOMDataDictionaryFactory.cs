// Stand-in for the platform's DICOM dictionary factory of a media repository: told the media profiles and data translations the dictionary is made for.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess
{
    public interface IDICOMDataDictionaryFactory
    {
        void InitMedia(IDataObject[] supportedMedia, IDataObject[] dataTranslationItems);
    }
}
