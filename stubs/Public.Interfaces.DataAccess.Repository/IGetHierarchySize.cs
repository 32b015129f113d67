// Stand-in for the platform's interface of a pull client that tells the sizes of the objects it pulls, level by level.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
    public interface IGetHierarchySize
    {
        /// <summary>The children of the object of the ROID (null: the top objects of the run), each with its size.</summary>
        RoidVsSize[] GetChildrenSizesOfRoid(string roid);
    }
}
