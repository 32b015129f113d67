// Stand-in for the platform interface of a connection objects are pulled from one by one (a transfer source), with the position of each in its hierarchy.
using System.Collections;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
    public interface IDataSourceConnection
    {
        /// <summary>The next object; transferControl 1 continue, 2 stop.</summary>
        IDataObject PullObject(out int parentSequenceNumber, out int transferControl);

        IList PullObjects(out int parentSequenceNumber, out int transferControl);

        void CloseSourceConnection();
    }
}
