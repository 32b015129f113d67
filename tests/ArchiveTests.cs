using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    /// <summary>Storage commitment of archived objects (perform StorageCommit) against the project's commit SCP (service commit-scp).</summary>
    public class ArchiveTests : IDisposable
    {
        private readonly string folder = HostRun.NewFolder();

        public ArchiveTests()
        {
            Environment.SetEnvironmentVariable("DAISTAR_ROOT", Path.Combine(folder, "device"));
            Environment.SetEnvironmentVariable("COMMIT_PORT", Peer.FreePort().ToString());
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void StorageCommitAsksTheArchivesCommitScpForTheSeriesOfTheSource()
        {
            string image = Dcmtk.Make(folder, "image",
                "(0008,0016) UI [1.2.840.10008.5.1.4.1.1.7]\n(0008,0018) UI [1.2.9.1.1.1]\n(0010,0020) LO [PID9]\n" +
                "(0020,000d) UI [1.2.9.1]\n(0020,000e) UI [1.2.9.1.1]\n", "");
            string output;
            Assert.Equal(0, HostRun.Run(out output, "repo", "store", "DaiStar", image));
            // The commit SCP commits what it keeps: the image, under its SOP instance UID.
            string kept = Path.Combine(folder, "kept");
            Directory.CreateDirectory(kept);
            File.Copy(image, Path.Combine(kept, "1.2.9.1.1.1.dcm"));
            var scpText = new StringWriter();
            TextWriter scpOutput = TextWriter.Synchronized(scpText);
            Task<int> scp = Task.Run(() => ConnectivityHost.Program.Run(new[] { "service", "commit-scp", "CommitPerformer", kept }, scpOutput));
            for (int i = 0; i < 200 && !Text(scpOutput, scpText).Contains("listening"); i++) Thread.Sleep(100);

            string inParams = Path.Combine(folder, "commit.txt");
            File.WriteAllText(inParams, "0x30012005 = DaiStar\n0x30012001 = ArchiveSCP\n0x30012004 roid = <PATIENT>PID9<STUDY>1.2.9.1<SERIES>1.2.9.1.1\n");
            Assert.True(HostRun.Run(out output, "perform", "StorageCommit", inParams, "60") == 0, output);
            Assert.Contains("status Success", output);
            Assert.Contains("out 0x30011503 = StorageCommitResponse", output);
            Assert.True(scp.Wait(20000));
            Assert.Contains("commitment: 1 committed, 0 failed", Text(scpOutput, scpText));
        }

        private static string Text(TextWriter writer, StringWriter text)
        {
            lock (writer) return text.ToString();
        }
    }
}
