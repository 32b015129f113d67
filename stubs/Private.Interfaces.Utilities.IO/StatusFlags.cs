// Stand-in for the platform's file-system status flags: the file system exists, and it can be written.
using System;

namespace Zentevik.EvvaVex.Private.Interfaces.Utilities.IO
{
    [Flags]
    public enum StatusFlags
    {
        EXIST = 1,
        WRITE = 2,
    }
}
