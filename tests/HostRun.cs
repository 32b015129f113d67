using System;
using System.IO;

namespace Tests
{
    /// <summary>Runs the start program's own entry with its shipped config and captures what it prints.</summary>
    internal static class HostRun
    {
        // The disc-store stand-in's IPC port (VR_PORT): one for the whole test process (Mono serves one IPC port a
        // process), free, so that concurrent test runs do not meet on the default port.
        static HostRun()
        {
            if (Environment.GetEnvironmentVariable("VR_PORT") == null)
                Environment.SetEnvironmentVariable("VR_PORT", Peer.FreePort().ToString());
        }

        public static int Run(out string output, params string[] args)
        {
            var writer = new StringWriter();
            int rc = ConnectivityHost.Program.Run(args, writer);
            output = writer.ToString();
            return rc;
        }

        /// <summary>Writes a file (in-params, a data file) into the folder; its path.</summary>
        public static string WriteFile(string folder, string name, string text)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "conn-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
