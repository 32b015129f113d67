// Stand-in for the platform interface of a dictionary factory that gives the DICOM data dictionary.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess
{
    public interface IDICOMGetDataDictionary
    {
        IDataDictionary DICOMDictionary { get; }

        /// <summary>The dictionary of the root query/retrieve models (PATIENT, STUDY, SERIES, IMAGE levels) that network services query and answer with.</summary>
        IDataDictionary RootModelDictionary { get; }
    }
}
