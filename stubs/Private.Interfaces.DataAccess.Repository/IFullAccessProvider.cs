// Stand-in for the platform's repository framework: a reader that gives the full view of objects that are otherwise shown in a limited view.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository
{
    public interface IFullAccessProvider : IDataAccess
    {
    }
}
