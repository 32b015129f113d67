// Stand-in for the platform's system constants: line end, path separator and the platform's folders (below the system temp folder here).
using System;
using System.IO;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Config
{
    public static class SystemConstants
    {
        public static readonly string eol = Environment.NewLine;
        public static readonly string fileSeparator = Path.DirectorySeparatorChar.ToString();
        /// <summary>Whether DICOM that breaks the standard is read as far as possible by default (off: it is rejected).</summary>
        public static readonly bool AllowIllegalDICOM = false;

        /// <summary>Service back doors (diagnostics beyond their normal limits); the setting System.BackDoors, off by default.</summary>
        public static bool BackDoors
        {
            get { return Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping.Wall.RootGetBoolean("System", "BackDoors", false); }
        }
        public static readonly string tempPath = Path.Combine(Path.GetTempPath(), "EvvaVex") + Path.DirectorySeparatorChar;
    }
}
