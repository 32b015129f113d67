/*
 * Runs the LocalFiles repository's store, read, list and delete plug-in jobs and the MovePlugIn
 * conversion through the host program's entry point in this process, plus a few stores as separate
 * mono processes. The constructor points DICOM_HOME at a fresh temporary folder that does not
 * exist yet, and writes a seven-byte input file into another folder. Every store test relies on
 * that fresh home, so its first stored file is numbered 0001. Dispose removes the home folder
 * after each test. Store wraps a successful store run and returns the stored file id from its
 * output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Access;

namespace Tests
{
    /// <summary>
    /// The five local file plug-in jobs, run through the start's config (repository LocalFiles, home
    /// directory from DICOM_HOME) and its Factory registrations.
    /// </summary>
    public class FilePluginTests : IDisposable
    {
        // Not created beforehand: a new home directory restarts the store plug-in's numbering at 1.
        private readonly string home = Path.Combine(Path.GetTempPath(), "conn-home-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Kept in a separate temporary folder, not under the home directory, so deleting home
        /// leaves it in place and read-back copies can be compared with it.
        /// </summary>
        private readonly string source;

        public FilePluginTests()
        {
            // Set before any run, so the LocalFiles repository resolves its home directory to this
            // test instance's folder.
            Environment.SetEnvironmentVariable("DICOM_HOME", home);
            source = Path.Combine(HostRun.NewFolder(), "in.dcm");
            // The content is not a DICOM file, and the store job still accepts it: the SOP class
            // comes from the command-line argument instead.
            File.WriteAllBytes(source, new byte[] { 1, 2, 3, 4, 5, 6, 7 });
        }

        public void Dispose()
        {
            if (Directory.Exists(home)) Directory.Delete(home, true);
        }

        /// <summary>
        /// Asserts exit code 0 and strips the prefix. For example, output "stored DICOM\PS_0001"
        /// plus a newline becomes DICOM\PS_0001 after Trim and dropping the seven characters of
        /// "stored ".
        /// </summary>
        private string Store(string sopClass)
        {
            string output;
            Assert.Equal(0, HostRun.Run(out output, "plugin", "store", "LocalFiles", source, sopClass));
            return output.Trim().Substring("stored ".Length);
        }

        [Fact]
        public void StoreThenReadBackGivesTheSameBytesUnderARecordTypePrefix()
        {
            // This SOP class maps to the PS_ prefix, and as the first store in a fresh home it
            // gets number 0001.
            string stored = Store("1.2.840.10008.5.1.4.1.1.11.1");
            Assert.Equal("DICOM\\PS_0001", stored);
            // The copy is placed beside the home folder rather than inside it, so Dispose does not
            // remove it and the test deletes it itself.
            string copy = Path.Combine(home, "..", Path.GetFileName(home) + ".copy");
            string output;
            Assert.Equal(0, HostRun.Run(out output, "plugin", "read", "LocalFiles", stored, copy));
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(copy));
            File.Delete(copy);
        }

        [Fact]
        public void FilePrefixFollowsTheDicomdirRecordTypeOfTheSopClass()
        {
            // An unknown SOP class falls back to FF_. Each call stores another file in the same
            // home, so only the prefixes are checked, not the numbers.
            Assert.StartsWith("DICOM\\FF_", Store("9.9.9"));
            Assert.StartsWith("DICOM\\IM_", Store("1.2.840.10008.5.1.4.1.1.7"));
            Assert.StartsWith("DICOM\\SR_", Store("1.2.840.10008.5.1.4.1.1.88.11"));
        }

        [Fact]
        public void EachStoreKeepsItsOwnFileAcrossRunsAndAMissingInputStoresNone()
        {
            // Two runs of the start as processes of their own: each begins numbering from the files already stored.
            string start = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConnectivityHost.exe") + " plugin store LocalFiles ";
            Assert.Contains("stored DICOM\\IM_0001", Dcmtk.Run("mono", start + source + " 1.2.840.10008.5.1.4.1.1.7"));
            Assert.Contains("stored DICOM\\IM_0002", Dcmtk.Run("mono", start + source + " 1.2.840.10008.5.1.4.1.1.7"));
            string output;
            // Deleting IM_0001 through the in-process entry leaves only IM_0002 in the DICOM
            // folder.
            Assert.Equal(0, HostRun.Run(out output, "plugin", "delete", "LocalFiles", "DICOM\\IM_0001"));
            // One file left to count: the next run passes over IM_0002, which is still there.
            Assert.Contains("stored DICOM\\IM_0003", Dcmtk.Run("mono", start + source + " 1.2.840.10008.5.1.4.1.1.7"));
            // A missing input surfaces as an exception out of Program.Run rather than a nonzero
            // exit code.
            Assert.Throws<FileNotFoundException>(() => HostRun.Run(out output, "plugin", "store", "LocalFiles", source + ".absent"));
            // Only IM_0002 and IM_0003 remain: the failed store added no file.
            Assert.Equal(2, Directory.GetFiles(Path.Combine(home, "DICOM")).Length);
        }

        [Fact]
        public void AStoreWhoseFileCannotBeCreatedFailsAndLeavesTheEarlierFileAlone()
        {
            // Loading the shipped config makes the LocalFiles definition available, so a device
            // can be built directly instead of through the host entry.
            ConnectivityHost.HostConfig config = ConnectivityHost.HostConfig.Load(ConnectivityHost.Program.DefaultConfigPath);
            var device = new ExtensibleFileDevice();
            device.ConfigurationData = config.Repository("LocalFiles");
            // This is the SOP class the earlier tests map to the IM_ prefix, so this first file
            // becomes DICOM/IM_0001.
            device.FileInfo = new Dictionary<int, string> { { 524310, "1.2.840.10008.5.1.4.1.1.7" } };
            // The write is opened but not finished; its file must survive the failure of the next
            // open.
            var first = (ExtensibleFileConnection)device.OpenFileWrite("first.dcm");
            // No SOP class entry: the store plug-in cannot make the second file.
            device.FileInfo = new Dictionary<int, string>();
            Assert.Throws<FileNotFoundException>(() => device.OpenFileWrite("second.dcm"));
            byte[] bytes = File.ReadAllBytes(source);
            // Writing and closing after the failed open shows that the first connection still
            // works and its bytes land unchanged.
            first.WriteFinalBytes(bytes.Length, 0, bytes);
            first.Close();
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(home, "DICOM", "IM_0001")));
        }

        [Fact]
        public void ReadOutsideTheHomeDirectoryIsRefused()
        {
            // The file sits beside the home folder, so the relative path from home, "..", then the
            // file name, points just outside it.
            File.WriteAllText(home + ".secret", "x");
            string output;
            // The refusal is reported as exit code 1 with "read failed" printed, not as an
            // exception.
            Assert.Equal(1, HostRun.Run(out output, "plugin", "read", "LocalFiles", Path.Combine("..", Path.GetFileName(home) + ".secret")));
            Assert.Contains("read failed", output);
            File.Delete(home + ".secret");
        }

        [Fact]
        public void ListReportsStoredFilesAndSpace()
        {
            string stored = Store("1.2.840.10008.5.1.4.1.1.7");
            string output;
            Assert.Equal(0, HostRun.Run(out output, "plugin", "list", "LocalFiles"));
            // Carriage returns are stripped so the check works with either line ending. The
            // trailing newline shows IM_0001 is listed as a whole entry.
            Assert.Contains("IM_0001\n", output.Replace("\r", ""));
            // The free and capacity values must parse as long integers, and capacity must be at
            // least the free space.
            long free = long.Parse(Line(output, "free "));
            long capacity = long.Parse(Line(output, "capacity "));
            Assert.True(free > 0 && capacity >= free);
        }

        [Fact]
        public void DeleteRemovesTheFileAndReportsFalseForAMissingOne()
        {
            string stored = Store("1.2.840.10008.5.1.4.1.1.7");
            string output;
            Assert.Equal(0, HostRun.Run(out output, "plugin", "delete", "LocalFiles", stored));
            Assert.Contains("deleted True", output);
            // Deleting the only stored file also removes the now-empty DICOM folder.
            Assert.False(Directory.Exists(Path.Combine(home, "DICOM")));
            // A second delete of the same id gives exit code 1 and prints deleted False.
            Assert.Equal(1, HostRun.Run(out output, "plugin", "delete", "LocalFiles", stored));
            Assert.Contains("deleted False", output);
        }

        [Fact]
        public void MovePlugInSetsTheApplyPreferredPresentationStateFlag()
        {
            // The in-params file has one "tag = value" line per element and is written next to the
            // input file.
            string inParams = Path.Combine(Path.GetDirectoryName(source), "in.txt");
            File.WriteAllText(inParams, "0x00100010 = Doe^John\n");
            string output;
            Assert.Equal(0, HostRun.Run(out output, "convert", "MovePlugIn", inParams));
            Assert.Contains("0x00100010 = Doe^John", output);
            // The conversion keeps the input element and adds 0x300115F5 with the value TRUE.
            Assert.Contains("0x300115F5 = TRUE", output);
        }

        /// <summary>
        /// Returns the trimmed rest of the first line that starts with the prefix; the trim also
        /// drops a trailing carriage return. Throws when no line matches, which fails the calling
        /// test.
        /// </summary>
        private static string Line(string output, string prefix)
        {
            foreach (string line in output.Split('\n'))
                if (line.StartsWith(prefix)) return line.Substring(prefix.Length).Trim();
            throw new Exception("no line " + prefix);
        }
    }
}
