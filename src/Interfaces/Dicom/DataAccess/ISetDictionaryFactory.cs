using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess
{
    /// <summary>
    /// A repository connection given the dictionary factory of its repository (which gives the
    /// DICOM dictionary the connection's objects use).
    /// </summary>
    public interface ISetDictionaryFactory
    {
        IGetDataDictionary DictionaryFactory { set; }
    }
}
