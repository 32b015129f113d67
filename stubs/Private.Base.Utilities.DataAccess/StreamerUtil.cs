// Stand-in for the platform's streamer utilities: the output stream of a URL (a path or a file: URL), the file created or overwritten.
using System;
using System.IO;

namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
    public static class StreamerUtil
    {
        public static System.IO.Stream GetOutputStream(string url)
        {
            string path = url.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(url).LocalPath : url;
            return new FileStream(path, FileMode.Create, FileAccess.Write);
        }
    }
}
