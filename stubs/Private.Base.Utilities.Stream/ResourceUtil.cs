// Stand-in for the platform's resource access: a named resource file read from the program's folder (or as given), else from an assembly's embedded resources.
using System;
using System.IO;
using System.Reflection;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Stream
{
    public static class ResourceUtil
    {
        /// <summary>Opens the resource; assembly (may be null) is searched first for an embedded resource ending in the name.</summary>
        public static System.IO.Stream GetResourceAsStream(string name, Assembly assembly)
        {
            string local = name.Replace('\\', Path.DirectorySeparatorChar);
            foreach (string path in new[] { local, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, local), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.GetFileName(local)) })
                if (File.Exists(path)) return File.OpenRead(path);
            foreach (Assembly a in assembly != null ? new[] { assembly } : AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a.IsDynamic) continue;
                foreach (string resource in a.GetManifestResourceNames())
                    if (resource.EndsWith(Path.GetFileName(local), StringComparison.OrdinalIgnoreCase)) return a.GetManifestResourceStream(resource);
            }
            throw new FileNotFoundException("Resource not found: " + name);
        }
    }
}
