using System;
using System.IO;

namespace Tests
{
    /// <summary>Runs the start program's own entry with its shipped config and captures what it prints.</summary>
    internal static class HostRun
    {
        public static int Run(out string output, params string[] args)
        {
            var writer = new StringWriter();
            int rc = ConnectivityHost.Program.Run(args, writer);
            output = writer.ToString();
            return rc;
        }

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "conn-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
