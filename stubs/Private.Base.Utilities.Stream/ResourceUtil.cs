// Stand-in for the platform's resource access: a named resource read as a stream; a plain file path, or a file below the given base folder.
using System.IO;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Stream
{
    public static class ResourceUtil
    {
        public static System.IO.Stream GetResourceAsStream(string name, string baseFolder)
        {
            string path = baseFolder == null || Path.IsPathRooted(name) ? name : Path.Combine(baseFolder, name);
            return File.OpenRead(path);
        }
    }
}
