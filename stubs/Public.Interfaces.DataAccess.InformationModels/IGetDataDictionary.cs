// Stand-in for the platform's interface of an object that carries its data dictionary.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels
{
    public interface IGetDataDictionary
    {
        IDataDictionary Dictionary { get; }

        /// <summary>Issuer, modality and version that identify the data dictionary.</summary>
        string DataDictionaryIdIssuer { get; }
        string DataDictionaryIdModality { get; }
        string DataDictionaryIdVersion { get; }
    }
}
