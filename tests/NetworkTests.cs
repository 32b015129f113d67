using System;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>The DICOM network SCU jobs of the start program against dcmtk's storescp on 127.0.0.1.</summary>
    public class NetworkTests : IDisposable
    {
        private readonly string folder = HostRun.NewFolder();

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private Peer StoreScp(string options)
        {
            string received = Path.Combine(folder, "received");
            Directory.CreateDirectory(received);
            var peer = new Peer("storescp", port => options + " -od " + received + " " + port, folder);
            Environment.SetEnvironmentVariable("STORESCP_PORT", peer.Port.ToString());
            return peer;
        }

        [Fact]
        public void EchoVerifiesTheNode()
        {
            using (StoreScp(""))
            {
                string output;
                Assert.Equal(0, HostRun.Run(out output, "network", "echo", "StoreSCP"));
                Assert.Contains("echo verified status 0", output);
            }
        }

        [Fact]
        public void StoreSendsEachFileAndThePeerWritesThem()
        {
            string first = Dcmtk.Make(folder, "first", "(0008,0016) UI =CTImageStorage\n(0008,0018) UI [1.2.3.9.1]\n(0010,0020) LO [P1]\n", "");
            string second = Dcmtk.Make(folder, "second", "(0008,0016) UI =MRImageStorage\n(0008,0018) UI [1.2.3.9.2]\n(0010,0020) LO [P1]\n", "");
            using (StoreScp(""))
            {
                string output;
                Assert.Equal(0, HostRun.Run(out output, "network", "store", "StoreSCP", first, second));
            }
            string received = Path.Combine(folder, "received");
            Assert.Contains("(0010,0020) LO [P1]", Dcmtk.Run("dcmdump", Path.Combine(received, "CT.1.2.3.9.1")));
            Assert.True(File.Exists(Path.Combine(received, "MR.1.2.3.9.2")));
        }

        [Fact]
        public void TheProjectsOwnScpAnswersEchoscuAndTheProjectsOwnScu()
        {
            foreach (bool ownScu in new[] { false, true })
            {
                int port = Peer.FreePort();
                string scpOutput = null;
                var scp = System.Threading.Tasks.Task.Run(() => HostRun.Run(out scpOutput, "network", "echo-scp", port.ToString()));
                System.Threading.Thread.Sleep(1000);
                if (ownScu)
                {
                    Environment.SetEnvironmentVariable("OWNSCP_PORT", port.ToString());
                    string output;
                    Assert.Equal(0, HostRun.Run(out output, "network", "echo", "OwnSCP"));
                }
                else
                {
                    Dcmtk.Run("echoscu", "-aec CONNHOST 127.0.0.1 " + port);
                }
                Assert.True(scp.Wait(20000));
                Assert.Equal(0, scp.Result);
                Assert.Contains("answered 1 C-ECHO request(s)", scpOutput);
            }
        }

        [Fact]
        public void ARefusedAssociationFailsTheJob()
        {
            using (StoreScp("--refuse"))
            {
                string output;
                Assert.ThrowsAny<Exception>(() => HostRun.Run(out output, "network", "echo", "StoreSCP"));
            }
        }
    }
}
