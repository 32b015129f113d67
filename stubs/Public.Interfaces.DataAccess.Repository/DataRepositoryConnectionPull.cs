// Stand-in for the platform's PullObject on a repository connection: a connection that is also a data source hands on its next object.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
    public static class DataRepositoryConnectionPull
    {
        /// <summary>The next object of a connection that is an IDataSourceConnection (an SCP connection: the data set of the received request).</summary>
        public static IDataObject PullObject(this IDataRepositoryConnection connection, out int parentSequenceNumber, out int transferControl)
        {
            return ((IDataSourceConnection)connection).PullObject(out parentSequenceNumber, out transferControl);
        }
    }
}
