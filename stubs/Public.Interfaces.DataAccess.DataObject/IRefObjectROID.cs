// Stand-in for the platform's interface of an object that refers to a stored object by its id.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IRefObjectROID
    {
        string RefObjectROID { get; }
    }
}
