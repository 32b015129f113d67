// Stand-in for the platform's native configuration: where the product is installed.
using System;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;

namespace Zentevik.EvvaVex.Private.Base.Utilities.NativeUtilities
{
    public static class NativeConfiguration
    {
        /// <summary>Setting NativeConfiguration.InstallDir, else the folder of the running program.</summary>
        public static string InstallDir
        {
            get { return Wall.RootGetString("NativeConfiguration", "InstallDir", AppDomain.CurrentDomain.BaseDirectory); }
        }
    }
}
