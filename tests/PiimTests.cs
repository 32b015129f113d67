using System;
using System.IO;
using Xunit;
using Zentevik.EvvaVex.Public.Exceptions;

namespace Tests
{
    /// <summary>The PIIM (normalized) view of DICOM nodes, run from the start: dcmqrscp as the archive, storescp as a node.</summary>
    public class PiimTests : IDisposable
    {
        private const string Image1 = "IMAGE+<PATIENT>P1<STUDY>1.2.3.9<SERIES>1.2.3.9.0<IMAGE>1.2.3.9.1";
        private readonly string folder = HostRun.NewFolder();

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>A CT image of 4 x 4 pixels of 12 bits in study 1.2.3.9, series 1.2.3.9.0.</summary>
        private string MakeImage(string name, string instance, string number)
        {
            // The pixel data is 4 x 4 pixels x 16 bits allocated = 32 bytes, which is the sixteen
            // words given.
            return Dcmtk.Make(folder, name, "(0008,0016) UI =CTImageStorage\n(0008,0018) UI [" + instance + "]\n(0008,0060) CS [CT]\n" +
                "(0010,0010) PN [Doe^John]\n(0010,0020) LO [P1]\n(0010,0030) DA [19700101]\n(0020,000d) UI [1.2.3.9]\n(0020,000e) UI [1.2.3.9.0]\n(0020,0013) IS [" + number + "]\n" +
                "(0028,0002) US 1\n(0028,0004) CS [MONOCHROME2]\n(0028,0010) US 4\n(0028,0011) US 4\n(0028,0100) US 16\n(0028,0101) US 12\n" +
                "(0028,0102) US 11\n(0028,0103) US 0\n(7fe0,0010) OW 0000\\0100\\0200\\0300\\0400\\0500\\0600\\0700\\0800\\0900\\0a00\\0b00\\0c00\\0d00\\0e00\\0f00\n", "");
        }

        /// <summary>An image of a second patient (Roe^Jane, P2) in study 1.2.3.8, series 1.2.3.8.0.</summary>
        private string MakeOtherPatientsImage(string name, string instance)
        {
            string file = MakeImage(name, instance, "1");
            // -nb changes the file in place without leaving a backup copy next to it.
            Dcmtk.Run("dcmodify", "-nb -m (0010,0010)=Roe^Jane -m (0010,0020)=P2 -m (0020,000d)=1.2.3.8 -m (0020,000e)=1.2.3.8.0 " + file);
            return file;
        }

        /// <summary>dcmqrscp as QRSCP holding two images; a retrieve sends back to this node's callback port, a move to storescp.</summary>
        private Peer Archive(int storePort)
        {
            string db = Path.Combine(folder, "db");
            Directory.CreateDirectory(db);
            string cfg = Path.Combine(folder, "qr.cfg");
            // The callback port is fixed before dcmqrscp starts, because its host table sends
            // retrieves back to CONNHOST on that port.
            int callback = Peer.FreePort();
            Environment.SetEnvironmentVariable("PIIM_CALLBACK_PORT", callback.ToString());
            var archive = new Peer("dcmqrscp", port =>
            {
                // The config is written inside the lambda because NetworkTCPPort needs the port
                // that Peer picked.
                File.WriteAllText(cfg, "NetworkTCPPort = " + port + "\nMaxPDUSize = 16384\nMaxAssociations = 16\nHostTable BEGIN\n" +
                    "conn = (CONNHOST, 127.0.0.1, " + callback + ")\nstore = (STORESCP, 127.0.0.1, " + storePort + ")\nHostTable END\n" +
                    "VendorTable BEGIN\nVendorTable END\nAETable BEGIN\nQRSCP " + db + " RW (200, 1024mb) ANY\nAETable END\n");
                return "-c " + cfg;
            }, folder);
            // Every archive starts with these two images, and PIIM_QR_PORT is exported only after
            // they are stored.
            Dcmtk.Run("storescu", "-aec QRSCP 127.0.0.1 " + archive.Port + " " + MakeImage("first", "1.2.3.9.1", "1") + " " + MakeImage("second", "1.2.3.9.2", "2"));
            Environment.SetEnvironmentVariable("PIIM_QR_PORT", archive.Port.ToString());
            return archive;
        }

        [Fact]
        public void QueryListsThePatientStudySeriesAndImageObjectsOfTheArchive()
        {
            // The query never moves anything, but the host table still needs a store port.
            using (Archive(Peer.FreePort()))
            {
                string output;
                Assert.Equal(0, HostRun.Run(out output, "piim", "query", "PiimQR"));
                // Carriage returns are stripped so the line checks are the same on every platform.
                // Each level is indented two spaces more than its parent.
                string[] lines = output.Replace("\r", "").Split('\n');
                Assert.Equal("Patient PATIENT+<PATIENT>P1<STUDY>1.2.3.9 0x00100010=Doe^John 0x00100020=P1", lines[0]);
                Assert.StartsWith("  Study STUDY+<PATIENT>P1<STUDY>1.2.3.9", lines[1]);
                Assert.StartsWith("    Examination EXAMINATION+", lines[2]);
                Assert.StartsWith("      GeneralSeries SERIES+<PATIENT>P1<STUDY>1.2.3.9<SERIES>1.2.3.9.0 0x00080060=CT", lines[3]);
                Assert.StartsWith("        Image " + Image1, lines[4]);
                Assert.StartsWith("        Image IMAGE+<PATIENT>P1<STUDY>1.2.3.9<SERIES>1.2.3.9.0<IMAGE>1.2.3.9.2", lines[5]);
            }
        }

        [Fact]
        public void RetrieveImportsTheImageAsANormalizedCTImage()
        {
            using (Archive(Peer.FreePort()))
            {
                string output;
                Assert.Equal(0, HostRun.Run(out output, "piim", "retrieve", "PiimQR", Image1));
                output = output.Replace("\r", "");
                Assert.Contains("type CTImage " + Image1 + "\n", output);
                Assert.Contains("  0x00080018 1.2.3.9.1\n", output);
                Assert.Contains("  0x00280101 12\n", output);
                Assert.Contains("  0x7FE00010", output);
                // Study and patient attributes belong to the levels above the normalized image.
                Assert.DoesNotContain("0x0020000D", output);
            }
        }

        [Fact]
        public void ExportStoresTheNormalizedImageAsACompositeAtTheNode()
        {
            string received = Path.Combine(folder, "received");
            Directory.CreateDirectory(received);
            using (var node = new Peer("storescp", port => "-od " + received + " " + port, folder))
            using (Archive(node.Port))
            {
                Environment.SetEnvironmentVariable("PIIM_STORE_PORT", node.Port.ToString());
                string output;
                Assert.Equal(0, HostRun.Run(out output, "piim", "export", "PiimQR", "PiimStore", Image1));
                Assert.Contains("exported 1", output);
            }
            string file = Path.Combine(received, "CT.1.2.3.9.1");
            string dump = Dcmtk.Run("dcmdump", file);
            Assert.Contains("(0020,000d) UI [1.2.3.9]", dump);
            Assert.Contains("(0020,000e) UI [1.2.3.9.0]", dump);
            Assert.Contains("(0028,0101) US 12", dump);
            Assert.Contains("(0010,0030) DA [19700101]", dump);   // the patient level read whole, as the image
            // Pixel data is the last element, and its 32 bytes fill the tail, so equal tails show
            // the pixels came through unchanged.
            Assert.Equal(Dcmtk.Tail(Path.Combine(folder, "first.dcm"), 32), Dcmtk.Tail(file, 32));
        }

        [Fact]
        public void TransferFromTheArchiveStoresTheImagesOfTwoPatientsAtTheNode()
        {
            string received = Path.Combine(folder, "received");
            Directory.CreateDirectory(received);
            using (var node = new Peer("storescp", port => "-od " + received + " " + port, folder))
            using (var archive = Archive(node.Port))
            {
                Environment.SetEnvironmentVariable("PIIM_STORE_PORT", node.Port.ToString());
                // An import needs the study ID, date and time (the performed procedure step's fall-backs).
                string first = Path.Combine(folder, "first.dcm"), other = MakeOtherPatientsImage("other", "1.2.3.8.1");
                // Both files are changed and then stored again, so the archive holds the study ID,
                // date and time for them.
                Dcmtk.Run("dcmodify", "-nb -i (0020,0010)=S1 -i (0008,0020)=20260101 -i (0008,0030)=101010 " + first + " " + other);
                Dcmtk.Run("storescu", "-aec QRSCP 127.0.0.1 " + archive.Port + " " + first + " " + other);
                string output;
                Assert.True(HostRun.Run(out output, "perform", "Transfer", HostRun.WriteFile(folder, "xfer.txt", "type = DORLELIOTransferInParams\n" +
                    "0x30012005 = PiimQR\n0x30012001 = PiimStore\n0x30012004 roid = " + Image1 + "\\IMAGE+<PATIENT>P2<STUDY>1.2.3.8<SERIES>1.2.3.8.0<IMAGE>1.2.3.8.1\n"), "60") == 0, output);
            }
            Assert.Equal(Dcmtk.Tail(Path.Combine(folder, "first.dcm"), 32), Dcmtk.Tail(Path.Combine(received, "CT.1.2.3.9.1"), 32));
            Assert.Equal(Dcmtk.Tail(Path.Combine(folder, "other.dcm"), 32), Dcmtk.Tail(Path.Combine(received, "CT.1.2.3.8.1"), 32));
        }

        [Fact]
        public void WorklistQueryPresentsTheScheduledPatient()
        {
            string worklists = Path.Combine(folder, "worklists");
            Directory.CreateDirectory(Path.Combine(worklists, "WLMSCP"));
            // wlmscpfs serves an AE folder only when it holds a lockfile.
            File.WriteAllText(Path.Combine(worklists, "WLMSCP", "lockfile"), "");
            Dcmtk.Run("dump2dcm", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "Data", "worklist.dump") + " " + Path.Combine(worklists, "WLMSCP", "item.wl"));
            using (var worklist = new Peer("wlmscpfs", port => "-dfp " + worklists + " " + port, folder))
            {
                Environment.SetEnvironmentVariable("PIIM_WLM_PORT", worklist.Port.ToString());
                string output;
                Assert.Equal(0, HostRun.Run(out output, "piim", "worklist", "PiimWorklist"));
                output = output.Replace("\r", "");
                Assert.Contains("found 1\ntype Patient PATIENT+<PATIENT>PID001\n", output);
                Assert.Contains("  0x00100010 Doe^John\n", output);
                // A key narrows the worklist: a matching patient ID finds the item, an unknown one
                // finds nothing.
                Assert.Equal(0, HostRun.Run(out output, "piim", "worklist", "PiimWorklist", "0x00100020=PID001"));
                Assert.Contains("found 1", output);
                Assert.Equal(0, HostRun.Run(out output, "piim", "worklist", "PiimWorklist", "0x00100020=XYZ"));
                Assert.Contains("found 0", output);
            }
        }

        /// <summary>Runs the start's PIIM SCP for one association while the client (a dcmtk tool) talks to it.</summary>
        private string ServeOneAssociation(string target, Func<int, string> client)
        {
            int port = Peer.FreePort();
            Environment.SetEnvironmentVariable("PIIM_SCP_PORT", port.ToString());
            string scpOutput = null;
            var scp = System.Threading.Tasks.Task.Run(() => HostRun.Run(out scpOutput, "piim", "scp", "PiimSCP", target));
            string clientOutput = null;
            for (int i = 0; i < 50 && clientOutput == null; i++)
            {
                try { clientOutput = Dcmtk.Run(client(port).Split(new[] { ' ' }, 2)[0], client(port).Split(new[] { ' ' }, 2)[1]); }
                catch (Exception e) when (e.Message.Contains("Association Request Failed") && !scp.IsCompleted) { System.Threading.Thread.Sleep(200); }
            }
            Assert.True(scp.Wait(30000));
            Assert.Equal(0, scp.Result);
            return scpOutput + clientOutput;
        }

        [Fact]
        public void TheScpAnswersFindscuWithTheMatchesOfThePiimArchive()
        {
            using (var archive = Archive(Peer.FreePort()))
            {
                // A second patient's study in the archive: the patient key restricts the studies to P1's.
                Dcmtk.Run("storescu", "-aec QRSCP 127.0.0.1 " + archive.Port + " " + MakeOtherPatientsImage("other", "1.2.3.8.1"));
                string output = ServeOneAssociation("PiimQR", port => "findscu -v -P -aet DCMTK -aec CONNHOST -k QueryRetrieveLevel=STUDY -k StudyInstanceUID -k PatientID=P1 127.0.0.1 " + port);
                Assert.Contains("find STUDY: 1 match(es)", output);
                // Only one pending response: P2's study is not returned.
                Assert.Contains("Find Response: 1 (Pending)", output);
                Assert.DoesNotContain("Find Response: 2", output);
            }
        }

        [Fact]
        public void TheScpImportsWhatStorescuSendsAsNormalizedObjects()
        {
            string image = MakeImage("stored", "1.2.3.9.7", "7"), other = MakeOtherPatientsImage("other", "1.2.3.8.7");
            string output = ServeOneAssociation("PiimQR", port => "storescu -aet DCMTK -aec CONNHOST 127.0.0.1 " + port + " " + image + " " + other);
            output = output.Replace("\r", "");
            // The parent number counts the levels above, from 0 at the patient to 4 at the image.
            Assert.Contains("stored Patient (parent 0) 0x00100010=Doe^John 0x00100020=P1\n", output);
            Assert.Contains("stored Study (parent 1) 0x0020000D=1.2.3.9\n", output);
            Assert.Contains("stored Examination (parent 2)\n", output);
            Assert.Contains("stored Series (parent 3) 0x00080060=CT 0x0020000E=1.2.3.9.0\n", output);
            Assert.Contains("stored CTImage (parent 4) 0x00080018=1.2.3.9.7\n", output);
            // The second patient in the same association: a new transfer from its patient level down.
            Assert.Contains("stored Patient (parent 0) 0x00100010=Roe^Jane 0x00100020=P2\n", output);
            Assert.Contains("stored CTImage (parent 4) 0x00080018=1.2.3.8.7\n", output);
        }

        [Fact]
        public void RoidFormsNameTheLevelAndRefuseVoxelsAndBareIds()
        {
            using (Archive(Peer.FreePort()))
            {
                string output;
                Assert.Equal(0, HostRun.Run(out output, "piim", "retrieve", "PiimQR", "Series+<PATIENT>P1<STUDY>1.2.3.9<SERIES>1.2.3.9.0"));
                Assert.Contains("type Series SERIES+<PATIENT>P1<STUDY>1.2.3.9<SERIES>1.2.3.9.0", output);
                // A bare path without a level prefix is not found. A VOXEL ROID fails outright.
                Assert.Throws<NotPresentException>(() => HostRun.Run(out output, "piim", "retrieve", "PiimQR", "<PATIENT>P1"));
                Assert.Throws<FailException>(() => HostRun.Run(out output, "piim", "retrieve", "PiimQR", "VOXEL+1"));
                // A frame of a single-frame image: the image is read, and it has no frames.
                var frame = Assert.Throws<FailException>(() => HostRun.Run(out output, "piim", "retrieve", "PiimQR", "FRAME+1+" + Image1.Substring(6)));
                Assert.Contains("nrOfFrames:0", frame.Message);
            }
        }

        [Fact]
        public void TheScpMovesWhatMovescuAsksForFromThePiimArchive()
        {
            string received = Path.Combine(folder, "received");
            Directory.CreateDirectory(received);
            using (var node = new Peer("storescp", port => "-od " + received + " " + port, folder))
            using (Archive(node.Port))
            {
                string output = ServeOneAssociation("PiimQR", port => "movescu -P -aet DCMTK -aec CONNHOST -aem STORESCP -k QueryRetrieveLevel=STUDY -k PatientID=P1 -k StudyInstanceUID=1.2.3.9 127.0.0.1 " + port);
                Assert.Contains("move STUDY+<PATIENT>P1<STUDY>1.2.3.9 to STORESCP: True", output);
            }
            Assert.True(File.Exists(Path.Combine(received, "CT.1.2.3.9.1")));
            Assert.True(File.Exists(Path.Combine(received, "CT.1.2.3.9.2")));
        }

        [Fact]
        public void MppsCreateAndSetGoThroughThePiimMppsControllers()
        {
            string kept = Path.Combine(folder, "mpps");
            Directory.CreateDirectory(kept);
            const string head = "(0008,0016) UI [1.2.840.10008.3.1.2.3.3]\n(0008,0018) UI [1.2.3.77.1]\n";
            string create = Dcmtk.Make(folder, "create", head + "(0010,0010) PN [Doe^John]\n(0010,0020) LO [P77]\n(0040,0252) CS [IN PROGRESS]\n(0040,0253) SH [PPS77]\n", "");
            string set = Dcmtk.Make(folder, "set", head + "(0040,0250) DA [20260101]\n(0040,0252) CS [COMPLETED]\n", "");
            // Each step gets its own mpps-scp on a fresh port, which serves one request and ends.
            // The shared folder lets set update the object that create wrote.
            foreach (string[] step in new[] { new[] { "create", create }, new[] { "set", set } })
            {
                int port = Peer.FreePort();
                Environment.SetEnvironmentVariable("PIIM_MPPS_PORT", port.ToString());
                var text = new StringWriter();
                // The server task writes while the loop below reads the text, so writes are
                // synchronized.
                TextWriter writer = TextWriter.Synchronized(text);
                var scp = System.Threading.Tasks.Task.Run(() => ConnectivityHost.Program.Run(new[] { "service", "mpps-scp", port.ToString(), kept }, writer));
                // The loop waits up to 100 x 100 ms for "listening", or stops early if the server
                // has already ended.
                for (int i = 0; i < 100 && !scp.IsCompleted && !text.ToString().Contains("listening"); i++) System.Threading.Thread.Sleep(100);
                string output;
                Assert.Equal(0, HostRun.Run(out output, "piim", "mpps", "PiimMpps", step[0], step[1]));
                Assert.Contains(step[0] + " status 0x0000", output);
                Assert.True(scp.Wait(20000));
            }
            // The file is named after the SOP instance UID in head. Its status comes from set and
            // its patient name from create.
            string dump = Dcmtk.Run("dcmdump", Path.Combine(kept, "1.2.3.77.1.dcm"));
            Assert.Contains("(0040,0252) CS [COMPLETED]", dump);
            Assert.Contains("(0010,0010) PN [Doe^John]", dump);
        }
    }
}
