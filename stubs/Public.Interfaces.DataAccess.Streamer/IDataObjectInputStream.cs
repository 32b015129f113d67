// Stand-in for the platform's data-object streamer: reads a data object back from the stream it was written to.
using System.IO;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Streamer
{
    public interface IDataObjectInputStream
    {
        IDataObject ReadDataObject(Stream stream);
    }
}
