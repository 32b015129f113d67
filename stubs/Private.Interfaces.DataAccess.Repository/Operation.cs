// Stand-in for the platform's repository framework: the connection operation an event handler is called for.
namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository
{
    public enum Operation
    {
        Store
    }
}
