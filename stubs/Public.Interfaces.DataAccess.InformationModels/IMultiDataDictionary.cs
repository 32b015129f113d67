// Stand-in for the platform's dictionary that consults further (secondary) dictionaries.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels
{
    public interface IMultiDataDictionary
    {
        IDataDictionary[] SecondaryDataDictionaries { get; }
    }
}
