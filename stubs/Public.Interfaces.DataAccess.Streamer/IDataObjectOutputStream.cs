// Stand-in for the platform's data-object output streamer: writes a data object to a .NET stream (text, XML or binary by broker context).
using System.IO;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Streamer
{
    public interface IDataObjectOutputStream
    {
        void WriteDataObject(Stream stream, IDataObject dataObject);
    }
}
