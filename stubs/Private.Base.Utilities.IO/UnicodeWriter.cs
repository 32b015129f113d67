// Stand-in for the platform's Unicode text writer: UTF-16 (little endian, with byte-order mark) on a stream.
using System.IO;
using System.Text;

namespace Zentevik.EvvaVex.Private.Base.Utilities.IO
{
    using Stream = System.IO.Stream;    // not the namespace Private.Base.Utilities.Stream

    public class UnicodeWriter : StreamWriter
    {
        public UnicodeWriter(Stream stream) : base(stream, Encoding.Unicode) { }
    }
}
