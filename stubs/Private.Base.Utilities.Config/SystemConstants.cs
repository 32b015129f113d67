// Stand-in for the platform's system constants: line end, path separator and the platform's folders (below the system temp folder here).
using System;
using System.IO;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Config
{
    public static class SystemConstants
    {
        public static readonly string eol = Environment.NewLine;
        public static readonly string fileSeparator = Path.DirectorySeparatorChar.ToString();
        public static readonly string tempPath = Path.Combine(Path.GetTempPath(), "EvvaVex") + Path.DirectorySeparatorChar;
    }
}
