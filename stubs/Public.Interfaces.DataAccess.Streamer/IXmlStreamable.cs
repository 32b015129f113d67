// Stand-in for the platform's interface of an object that writes itself as XML.
using System.IO;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Streamer
{
    public interface IXmlStreamable
    {
        Stream ToXmlStream();
    }
}
