// Stand-in for the platform's interface of an object that writes itself in the platform's binary form.
using System.IO;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Streamer
{
    public interface IBinaryStreamable
    {
        void ToBinaryStream(Stream inStream);
    }
}
