using System;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>More performer jobs of the start program (perform ALIAS INPARAMS): C-MOVE, DICOMDIR.</summary>
    public class PerformerJobsTests : IDisposable
    {
        private readonly string folder = HostRun.NewFolder();

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private string Image(string name, string instance)
        {
            return Dcmtk.Make(folder, name, "(0008,0016) UI =CTImageStorage\n(0008,0018) UI [" + instance + "]\n(0008,0060) CS [CT]\n" +
                "(0008,0020) DA [20260101]\n(0008,0030) TM [120000]\n(0008,0050) SH [A1]\n(0010,0010) PN [Doe^John]\n(0010,0020) LO [P7]\n(0020,0010) SH [S1]\n(0020,0011) IS [1]\n(0020,000d) UI [1.2.7.9]\n(0020,000e) UI [1.2.7.9.0]\n(0020,0013) IS [1]\n" +
                "(0028,0002) US 1\n(0028,0004) CS [MONOCHROME2]\n(0028,0010) US 2\n(0028,0011) US 2\n(0028,0100) US 16\n(0028,0101) US 12\n" +
                "(0028,0102) US 11\n(0028,0103) US 0\n(7fe0,0010) OW 0000\\0100\\0200\\0300\n", "");
        }

        /// <summary>dcmqrscp as QRSCP holding the images, its host table knowing storescp as STORESCP.</summary>
        private Peer Archive(int storePort, params string[] images)
        {
            string db = Path.Combine(folder, "db");
            Directory.CreateDirectory(db);
            string cfg = Path.Combine(folder, "qr.cfg");
            var archive = new Peer("dcmqrscp", port =>
            {
                File.WriteAllText(cfg, "NetworkTCPPort = " + port + "\nMaxPDUSize = 16384\nMaxAssociations = 16\nHostTable BEGIN\n" +
                    "store = (STORESCP, 127.0.0.1, " + storePort + ")\nHostTable END\n" +
                    "VendorTable BEGIN\nVendorTable END\nAETable BEGIN\nQRSCP " + db + " RW (200, 1024mb) ANY\nAETable END\n");
                return "-c " + cfg;
            }, folder);
            Dcmtk.Run("storescu", "-aec QRSCP 127.0.0.1 " + archive.Port + " " + string.Join(" ", images));
            Environment.SetEnvironmentVariable("QRSCP_PORT", archive.Port.ToString());
            return archive;
        }

        [Fact]
        public void MovePerformerHasTheArchiveSendTheStudyToTheTargetNode()
        {
            string received = Path.Combine(folder, "received");
            Directory.CreateDirectory(received);
            using (var node = new Peer("storescp", port => "-od " + received + " " + port, folder))
            using (Archive(node.Port, Image("first", "1.2.7.9.1"), Image("second", "1.2.7.9.2")))
            {
                Environment.SetEnvironmentVariable("STORESCP_PORT", node.Port.ToString());
                string output;
                Assert.True(HostRun.Run(out output, "perform", "Move",
                    HostRun.WriteFile(folder, "move.txt", "0x30012005 = QRSCP\n0x30012001 = StoreSCPNode\n0x30012004 roid = <PATIENT>P7<STUDY>1.2.7.9\n")) == 0, output);
            }
            Assert.True(File.Exists(Path.Combine(received, "CT.1.2.7.9.1")));
            Assert.True(File.Exists(Path.Combine(received, "CT.1.2.7.9.2")));
        }
        [Theory]
        [InlineData("0x30012005 = QRSCP\n0x30012004 roid = <PATIENT>P7\n", "4103")]                               // no target
        [InlineData("0x30012005 = QRSCP\n0x30012001 = LocalFiles\n0x30012004 roid = <PATIENT>P7\n", "4102")]    // target without an AE title
        public void MoveWithIncompleteInParamsFailsWithItsSubStatus(string inParams, string subStatus)
        {
            string output;
            Assert.Equal(1, HostRun.Run(out output, "perform", "Move", HostRun.WriteFile(folder, "move.txt", inParams)));
            Assert.Contains("out 0x3001144D = 8", output);
            Assert.Contains("out 0x30012015 = " + subStatus, output);
        }

        /// <summary>The DICOMDIR of the media folder, then (0x30011024 in the in-params) of another folder, each listing its files by their file IDs.</summary>
        [Fact]
        public void DicomdirGeneratePerformerWritesTheDicomdirOfTheMediaFolder()
        {
            string media = Path.Combine(folder, "medium"), other = Path.Combine(folder, "other");
            Directory.CreateDirectory(Path.Combine(media, "IMG"));
            Directory.CreateDirectory(Path.Combine(other, "B"));
            File.Copy(Image("first", "1.2.7.9.1"), Path.Combine(media, "IMG", "IM1"));
            File.Copy(Image("second", "1.2.7.9.2"), Path.Combine(media, "IMG", "IM2"));
            File.Copy(Image("third", "1.2.7.9.3"), Path.Combine(other, "B", "IM3"));
            Environment.SetEnvironmentVariable("DICOM_MEDIA_HOME", media);
            string output;
            Assert.True(HostRun.Run(out output, "perform", "DICOMDIRGenerate", HostRun.WriteFile(folder, "dicomdir.txt", "0x30012005 = Media\n")) == 0, output);
            string dump = Dcmtk.Run("dcmdump", Path.Combine(media, "DICOMDIR"));
            Assert.Contains("[PATIENT]", dump);
            Assert.Contains("(0010,0020) LO [P7]", dump);
            Assert.Contains("(0004,1511) UI [1.2.7.9.1]", dump);
            Assert.Contains("(0004,1511) UI [1.2.7.9.2]", dump);
            Assert.Contains("(0004,1500) CS [IMG\\IM1]", dump);

            Assert.True(HostRun.Run(out output, "perform", "DICOMDIRGenerate", HostRun.WriteFile(folder, "other.txt", "0x30012005 = Media\n0x30011024 = " + other + "\n")) == 0, output);
            dump = Dcmtk.Run("dcmdump", Path.Combine(other, "DICOMDIR"));
            Assert.Contains("(0004,1511) UI [1.2.7.9.3]", dump);
            Assert.Contains("(0004,1500) CS [B\\IM3]", dump);
        }
    }
}
