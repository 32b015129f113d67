// Stand-in for the platform's interface of an object that carries its data dictionary.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels
{
    public interface IGetDataDictionary
    {
        IDataDictionary Dictionary { get; }
    }
}
