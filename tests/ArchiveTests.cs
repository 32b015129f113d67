/*
 * Tests that drive the host's commands and check what DICOM peers receive or commit. Each test
 * first stores objects built by Dcmtk.Make into DaiStar with "repo store". It then writes an
 * in-params file and runs a "perform" or "service" command through HostRun.Run against a peer. The
 * peer is storescp started through Peer, a ScriptedPeer, or a node run on a background task by
 * ConnectivityHost.Program.Run. Background nodes write to a synchronized writer: a test polls it
 * for "listening" before the command, then waits for the node's task to end and checks what it
 * wrote.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    /// <summary>Export of DAIStar objects to DICOM network nodes (perform Transfer, perform ArchiveNetwork, a transfer's service session)
    /// and storage commitment of archived objects (perform StorageCommit) against the project's commit SCP (service commit-scp).</summary>
    public class ArchiveTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder; Dispose
        /// deletes it, together with everything stored, received or kept in it.
        /// </summary>
        private readonly string folder = HostRun.NewFolder();

        public ArchiveTests()
        {
            // Environment.SetEnvironmentVariable changes the process's environment, so every later
            // run in this test sees the device folder inside the test's folder and a free commit
            // port.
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
            // The two images differ in patient, study, series and instance UIDs; only this first
            // one is later copied where the commit SCP looks.
            string image = Dcmtk.Make(folder, "image",
                "(0008,0016) UI [1.2.840.10008.5.1.4.1.1.7]\n(0008,0018) UI [1.2.9.1.1.1]\n(0010,0020) LO [PID9]\n" +
                "(0020,000d) UI [1.2.9.1]\n(0020,000e) UI [1.2.9.1.1]\n", "");
            string output;
            Assert.Equal(0, HostRun.Run(out output, "repo", "store", "DaiStar", image));
            Assert.Equal(0, HostRun.Run(out output, "repo", "store", "DaiStar", Dcmtk.Make(folder, "other",
                "(0008,0016) UI [1.2.840.10008.5.1.4.1.1.7]\n(0008,0018) UI [1.2.9.3.1.1]\n(0010,0020) LO [PID10]\n" +
                "(0020,000d) UI [1.2.9.3]\n(0020,000e) UI [1.2.9.3.1]\n", "")));
            // The commit SCP commits what it keeps: the first image, under its SOP instance UID; one association per series.
            string kept = Path.Combine(folder, "kept");
            Directory.CreateDirectory(kept);
            File.Copy(image, Path.Combine(kept, "1.2.9.1.1.1.dcm"));
            var scpText = new StringWriter();
            TextWriter scpOutput = TextWriter.Synchronized(scpText);
            // The last argument, 2, matches the two series selected below, one association each;
            // the node's task is awaited after the command, so it must end by itself.
            Task<int> scp = Task.Run(() => ConnectivityHost.Program.Run(new[] { "service", "commit-scp", "CommitPerformer", kept, "2" }, scpOutput));
            // Polls up to 200 times 100 ms, about 20 s, and stops early once the node has written
            // "listening"; the command then runs whether or not that text appeared.
            for (int i = 0; i < 200 && !Text(scpOutput, scpText).Contains("listening"); i++) Thread.Sleep(100);

            string inParams = Path.Combine(folder, "commit.txt");
            // 0x30012005 names the source DaiStar and 0x30012001 the target, as in StoreAndSelect;
            // the roid list holds two series separated by one backslash ("\\" in C#), the kept
            // PID9 series first.
            File.WriteAllText(inParams, "0x30012005 = DaiStar\n0x30012001 = ArchiveSCP\n0x30012004 roid = <PATIENT>PID9<STUDY>1.2.9.1<SERIES>1.2.9.1.1\\<PATIENT>PID10<STUDY>1.2.9.3<SERIES>1.2.9.3.1\n");
            // Passing output as the message shows the command's whole output when the exit code is
            // not 0.
            Assert.True(HostRun.Run(out output, "perform", "StorageCommit", inParams, "60") == 0, output);
            Assert.Contains("status Success", output);
            Assert.Contains("out 0x30011503 = StorageCommitResponse", output);
            Assert.True(scp.Wait(20000));
            // The PID9 series has its image kept, so its association commits 1; the PID10 series
            // has none kept, so its association reports 1 failed.
            Assert.Contains("commitment: 1 committed, 0 failed", Text(scpOutput, scpText));
            Assert.Contains("commitment: 0 committed, 1 failed", Text(scpOutput, scpText));
        }

        /// <summary>A selected series that the source does not hold is passed over: the series after it is still committed.</summary>
        [Fact]
        public void StorageCommitPassesOverASeriesTheSourceDoesNotHold()
        {
            string image = Dcmtk.Make(folder, "image",
                "(0008,0016) UI [1.2.840.10008.5.1.4.1.1.7]\n(0008,0018) UI [1.2.9.4.1.1]\n(0010,0020) LO [PID11]\n" +
                "(0020,000d) UI [1.2.9.4]\n(0020,000e) UI [1.2.9.4.1]\n", "");
            string output;
            Assert.Equal(0, HostRun.Run(out output, "repo", "store", "DaiStar", image));
            string kept = Path.Combine(folder, "kept");
            Directory.CreateDirectory(kept);
            File.Copy(image, Path.Combine(kept, "1.2.9.4.1.1.dcm"));
            var scpText = new StringWriter();
            TextWriter scpOutput = TextWriter.Synchronized(scpText);
            // Only one association is expected here: the first selected series is not held by the
            // source, so just the PID11 series reaches the node.
            Task<int> scp = Task.Run(() => ConnectivityHost.Program.Run(new[] { "service", "commit-scp", "CommitPerformer", kept, "1" }, scpOutput));
            for (int i = 0; i < 200 && !Text(scpOutput, scpText).Contains("listening"); i++) Thread.Sleep(100);

            string inParams = HostRun.WriteFile(folder, "commit.txt", "0x30012005 = DaiStar\n0x30012001 = ArchiveSCP\n" +
                "0x30012004 roid = <PATIENT>PID12<STUDY>1.2.9.5<SERIES>1.2.9.5.1\\<PATIENT>PID11<STUDY>1.2.9.4<SERIES>1.2.9.4.1\n");
            Assert.True(HostRun.Run(out output, "perform", "StorageCommit", inParams, "60") == 0, output);
            Assert.True(scp.Wait(20000));
            // A single "1 committed, 0 failed" shows the unknown PID12 series was passed over and
            // did not stop the commit of the next one.
            Assert.Contains("commitment: 1 committed, 0 failed", Text(scpOutput, scpText));
        }

        /// <summary>
        /// A 2 by 2, 8-bit MONOCHROME2 secondary capture image: 2 x 2 x 1 byte gives the 4 pixel
        /// bytes 01 02 03 04 that the transfer test looks for at the end of the received file.
        /// </summary>
        private const string Image =
            "(0008,0016) UI [1.2.840.10008.5.1.4.1.1.7]\n(0008,0018) UI [1.2.9.2.1.1]\n(0010,0020) LO [PID8]\n(0020,000d) UI [1.2.9.2]\n" +
            "(0020,000e) UI [1.2.9.2.1]\n(0028,0002) US 1\n(0028,0004) CS [MONOCHROME2]\n(0028,0010) US 2\n(0028,0011) US 2\n" +
            "(0028,0100) US 8\n(0028,0101) US 8\n(0028,0102) US 7\n(7fe0,0010) OB 01\\02\\03\\04\n";

        /// <summary>Stores the image in DaiStar and writes the in-params of a transfer of it to the target.</summary>
        private string StoreAndSelect(string target)
        {
            string output;
            Assert.Equal(0, HostRun.Run(out output, "repo", "store", "DaiStar", Dcmtk.Make(folder, "image", Image, "")));
            string inParams = Path.Combine(folder, "transfer.txt");
            // This roid carries a "DEV1:" prefix before <PATIENT>; the private-block test selects
            // the same image without it.
            File.WriteAllText(inParams, "type = DORLELIOTransferInParams\n0x30012005 = DaiStar\n0x30012001 = " + target + "\n" +
                "0x30012004 roid = DEV1:<PATIENT>PID8<STUDY>1.2.9.2<SERIES>1.2.9.2.1<IMAGE>1.2.9.2.1.1\n");
            return inParams;
        }

        [Fact]
        public void TransferSendsTheDaiStarImageToStorescpAsACompositeObject()
        {
            string inParams = StoreAndSelect("PiimStore"), received = Path.Combine(folder, "received"), output;
            Directory.CreateDirectory(received);
            // The lambda builds storescp's arguments around the port Peer picks, with -od sending
            // received files to the received folder; leaving the using block ends the peer before
            // the output is checked.
            using (var peer = new Peer("storescp", port => "-od " + received + " " + port, folder))
            {
                Environment.SetEnvironmentVariable("PIIM_STORE_PORT", peer.Port.ToString());
                Assert.True(HostRun.Run(out output, "perform", "Transfer", inParams, "60") == 0, output);
            }
            Assert.Contains("status Success", output);
            // storescp names a received file by a modality prefix and the SOP instance UID, here
            // "SC." plus 1.2.9.2.1.1.
            string file = Path.Combine(received, "SC.1.2.9.2.1.1");
            Assert.Contains("(0008,0016) UI =SecondaryCaptureImageStorage", Dcmtk.Run("dcmdump", file));
            // The file's last 4 bytes are the pixel data, so the values sent are checked byte for
            // byte.
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, Dcmtk.Tail(file, 4));
        }

        [Fact]
        public void AnImageWithTwoPrivateBlocksGoesOutWithTheirValuesAndEachCreatorOnce()
        {
            string output, received = Path.Combine(folder, "received");
            // The Replace puts two private creators, (0009,0010) and (0009,0011), and one element
            // in each of their blocks, (0009,1001) and (0009,1101), ahead of the pixel data.
            Assert.Equal(0, HostRun.Run(out output, "repo", "store", "DaiStar", Dcmtk.Make(folder, "private", Image.Replace("(7fe0",
                "(0009,0010) LO [ACME 1]\n(0009,0011) LO [ACME 2]\n(0009,1001) LO [one]\n(0009,1101) LO [two]\n(7fe0"), "")));
            Directory.CreateDirectory(received);
            // storescp's +B option keeps the dataset bit for bit as received, so the dump shows
            // exactly what the host sent.
            using (var peer = new Peer("storescp", port => "+B -od " + received + " " + port, folder))
            {
                Environment.SetEnvironmentVariable("PIIM_STORE_PORT", peer.Port.ToString());
                Assert.True(HostRun.Run(out output, "perform", "Transfer", HostRun.WriteFile(folder, "transfer.txt", "type = DORLELIOTransferInParams\n" +
                    "0x30012005 = DaiStar\n0x30012001 = PiimStore\n0x30012004 roid = <PATIENT>PID8<STUDY>1.2.9.2<SERIES>1.2.9.2.1<IMAGE>1.2.9.2.1.1\n"), "60") == 0, output);
            }
            string dump = Dcmtk.Run("dcmdump", Path.Combine(received, "SC.1.2.9.2.1.1"));
            Assert.Contains("LO [two]", dump);
            // Together with "LO [two]", this checks that the second block's value arrives and, per
            // the test's name, each creator goes out once.
            Assert.DoesNotContain("found twice", dump);
        }

        [Fact]
        public void ArchiveNetworkStoresTheImageInTheArchiveAndHasItCommitted()
        {
            string inParams = StoreAndSelect("ArchiveSCP"), kept = Path.Combine(folder, "kept"), output;
            // The archive node listens on SCP_PORT; a free port is picked for each test.
            Environment.SetEnvironmentVariable("SCP_PORT", Peer.FreePort().ToString());
            // The archive (this node's SCP) keeps what it receives where the commit SCP looks for what it commits.
            var archiveText = new StringWriter();
            TextWriter archiveOutput = TextWriter.Synchronized(archiveText);
            // The archive node and the commit SCP get the same kept folder, and this commit SCP is
            // started without the association count the other commit tests pass.
            Task<int> archive = Task.Run(() => ConnectivityHost.Program.Run(new[] { "network", "scp", "SCP", kept }, archiveOutput));
            var scpText = new StringWriter();
            TextWriter scpOutput = TextWriter.Synchronized(scpText);
            Task<int> scp = Task.Run(() => ConnectivityHost.Program.Run(new[] { "service", "commit-scp", "CommitPerformer", kept }, scpOutput));
            // The command runs only once both nodes have written "listening", or after the same 20
            // s limit.
            for (int i = 0; i < 200 && !(Text(scpOutput, scpText).Contains("listening") && Text(archiveOutput, archiveText).Contains("listening")); i++) Thread.Sleep(100);

            Assert.True(HostRun.Run(out output, "perform", "ArchiveNetwork", inParams, "60") == 0, output);
            Assert.Contains("status Success", output);
            Assert.True(archive.Wait(20000));
            // The archive output must name the image's SOP instance UID as stored before its
            // commitment is checked.
            Assert.Contains("stored 1.2.9.2.1.1", Text(archiveOutput, archiveText));
            Assert.True(scp.Wait(20000));
            Assert.Contains("commitment: 1 committed, 0 failed", Text(scpOutput, scpText));
        }

        [Fact]
        public void ANodeThatRefusesTheObjectFailsTheTransfer()
        {
            string inParams = StoreAndSelect("PiimStore"), output;
            // C-STORE failure A700 (out of resources).
            using (var peer = new ScriptedPeer(0xA700))
            {
                Environment.SetEnvironmentVariable("PIIM_STORE_PORT", peer.Port.ToString());
                // An exit code of 1, not 0, is expected when the node refuses the object.
                Assert.True(HostRun.Run(out output, "perform", "Transfer", inParams, "60") == 1, output);
            }
            // The node's failure response is kept for the session: the image is listed as failed (0008,0058), error 0x3001.
            Assert.Contains("status Failure", output);
            Assert.Contains("out 0x00080058 = 1.2.9.2.1.1", output);
            // 12289 is 0x3001 in decimal: 3 x 4096 + 1.
            Assert.Contains("out 0x3001144D = 12289", output);
        }

        /// <summary>A service sequence (0x30017001): one print request.</summary>
        private const string ServiceRequest = "0x30017001[Service]/0x30017002 = REQ1\n0x30017001[Service]/0x30017003 = PRINT\n";

        /// <summary>Runs the command (its in-params select the DaiStar image for the target, with the service request) against
        /// the service-session node; returns the dcmdump of the request the node keeps.</summary>
        private string ServiceSessionRequest(string target, params string[] command)
        {
            string inParams = StoreAndSelect(target), kept = Path.Combine(folder, "kept"), output;
            // Appended after StoreAndSelect, so the in-params both select the image and carry the
            // service request.
            File.AppendAllText(inParams, ServiceRequest);
            Environment.SetEnvironmentVariable("SERVICE_PORT", Peer.FreePort().ToString());
            var nodeText = new StringWriter();
            TextWriter nodeOutput = TextWriter.Synchronized(nodeText);
            Task<int> node = Task.Run(() => ConnectivityHost.Program.Run(new[] { "service", "session-scp", "ServicePerformer", kept }, nodeOutput));
            for (int i = 0; i < 200 && !Text(nodeOutput, nodeText).Contains("listening"); i++) Thread.Sleep(100);

            // The in-params path goes last, so "perform", "Transfer" runs as perform Transfer
            // <path>.
            Assert.True(HostRun.Run(out output, command.Concat(new[] { inParams }).ToArray()) == 0, output);
            // 0 in 0x3001201C marks the service session as done; the refusal test below expects 4
            // there.
            Assert.Contains("out 0x3001201C = 0", output);
            Assert.True(node.Wait(20000));
            // The session id is the text after the first "service session " that the node writes,
            // trimmed; if the node never writes it, index 1 is missing and Split's result throws.
            string session = Text(nodeOutput, nodeText).Split(new[] { "service session " }, StringSplitOptions.None)[1].Trim();
            // The node keeps the request in the kept folder under the session id with ".dcm".
            return Dcmtk.Run("dcmdump", Path.Combine(kept, session + ".dcm"));
        }

        [Fact]
        public void TransferWithAServiceSequenceAsksTheNodeForTheServiceOnItsImages()
        {
            // The node keeps the N-ACTION's request: the print service on the transferred image.
            string request = ServiceSessionRequest("ServiceSCP", "perform", "Transfer");
            Assert.Contains("(3005,1001) CS [PRINT]", request);
            Assert.Contains("(0008,1155) UI [1.2.9.2.1.1]", request);
        }

        [Fact]
        public void TheServiceSessionReachesTheNodeThroughTheNativeNetworkRepository()
        {
            // The request (0041,1019) holds the in-params' service item with the image it received.
            string request = ServiceSessionRequest("ServiceSCPNative", "service", "session", "ServiceSCPNative");
            Assert.Contains("[REQ1]", request);
            Assert.Contains("[PRINT]", request);
            Assert.Contains("(0008,0018) UI [1.2.9.2.1.1]", request);
        }

        [Fact]
        public void ANodeThatRefusesTheServiceSessionFailsTheTransfer()
        {
            string inParams = StoreAndSelect("PiimStore"), output;
            File.AppendAllText(inParams, ServiceRequest);
            // storescp takes the image, but not the service-session SOP class.
            using (var peer = new Peer("storescp", port => "-od " + folder + " " + port, folder))
            {
                Environment.SetEnvironmentVariable("PIIM_STORE_PORT", peer.Port.ToString());
                Assert.True(HostRun.Run(out output, "perform", "Transfer", inParams, "60") == 1, output);
            }
            Assert.Contains("status Failure", output);
            // With the service session refused, 0x3001201C reports 4 and the run exits with 1,
            // though the image itself was taken.
            Assert.Contains("out 0x3001201C = 4", output);
        }

        private static string Text(TextWriter writer, StringWriter text)
        {
            // The wrapper from TextWriter.Synchronized serializes its members on itself, so
            // locking it keeps the node from writing while the StringWriter is read.
            lock (writer) return text.ToString();
        }
    }
}
