// Stand-in for the platform's data object stored in a repository under an object id (ROID).
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IPersistentDataObject : IHierarchicalDataObject
    {
        string ROID { get; }
        string ParentROID { get; }
        void Load();
        void ForceLoad();
        void Save();
    }
}
