// Stand-in for the platform's repository framework: putting the "under construction" mark on a stored object and taking it off.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
    public interface IDataAnnotateConstruction
    {
        void AnnotateUnderConstruction(string roid);
        void DeannotateUnderConstruction(string roid);
    }
}
