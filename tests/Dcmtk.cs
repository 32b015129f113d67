using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Tests
{
    /// <summary>Runs Debian's dcmtk tools to make and check the DICOM files the tests use.</summary>
    internal static class Dcmtk
    {
        public static string Run(string tool, string arguments)
        {
            var start = new ProcessStartInfo(tool, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new Exception(tool + " " + arguments + " failed: " + output);
                return output;
            }
        }

        /// <summary>Writes a dump2dcm text (its bytes as given) and turns it into a DICOM file with the options.</summary>
        public static string Make(string folder, string name, byte[] dump, string options)
        {
            string text = Path.Combine(folder, name + ".txt");
            string file = Path.Combine(folder, name + ".dcm");
            File.WriteAllBytes(text, dump);
            Run("dump2dcm", options + " " + text + " " + file);
            return file;
        }

        public static string Make(string folder, string name, string dump, string options)
        {
            return Make(folder, name, Encoding.UTF8.GetBytes(dump), options);
        }

        /// <summary>The last count bytes of a file (the pixel data of the test images, the last element).</summary>
        public static byte[] Tail(string file, int count)
        {
            byte[] all = File.ReadAllBytes(file);
            var tail = new byte[count];
            Array.Copy(all, all.Length - count, tail, 0, count);
            return tail;
        }
    }
}
