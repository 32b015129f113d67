/*
 * Runs the host program's performer jobs (medium format, erase and eject, transfers, DICOM copy
 * and their interactive forms) and its listener daemons, mostly through HostRun.Run with in-params
 * written as text files of tag = value lines. The constructor points the medium home and
 * DAISTAR_ROOT at the test's fresh folder through environment variables; these are process-wide,
 * which is why the assembly attribute turns off parallel test runs. Copy and listener tests pair
 * the host with a dcmtk storescp Peer or dcmtk clients, retrying while the listener's port still
 * refuses connections. One test calls the job scheduler directly to watch an interactive job's
 * status while it waits.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Zentevik.EvvaVex.Private.Base.Job.Scheduler;
using Zentevik.EvvaVex.Public.Interfaces.Job.Performer;

// The tests point the shipped config at their folders and ports through process-wide environment variables, so test
// classes must not run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Performer jobs of the start program (perform ALIAS INPARAMS) and the listener daemons (listen DAEMON).</summary>
    public class PerformerTests : IDisposable
    {
        /// <summary>
        /// Fresh per test instance; the medium and the device root both live below it, so Dispose
        /// removes them too.
        /// </summary>
        private readonly string folder = HostRun.NewFolder();
        private readonly string media;

        public PerformerTests()
        {
            // Only a path here: tests that need the folder create it themselves.
            media = Path.Combine(folder, "medium");
            Environment.SetEnvironmentVariable("DICOM_MEDIA_HOME", media);
            Environment.SetEnvironmentVariable("DAISTAR_ROOT", Path.Combine(folder, "device"));
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Builds a 2×2, 8-bit MONOCHROME2 Secondary Capture image of the given SOP instance in one
        /// fixed series, so every image matches the Series ROID below and storescp names received
        /// files SC.&lt;uid&gt;.
        /// </summary>
        private string Image(string name, string sopInstance)
        {
            return Dcmtk.Make(folder, name,
                "(0008,0016) UI [1.2.840.10008.5.1.4.1.1.7]\n(0008,0018) UI [" + sopInstance + "]\n(0010,0020) LO [PID8]\n" +
                "(0020,000d) UI [1.2.8.1]\n(0020,000e) UI [1.2.8.1.1]\n(0028,0010) US 2\n(0028,0011) US 2\n(0028,0100) US 8\n" +
                "(0028,0101) US 8\n(0028,0102) US 7\n(0028,0002) US 1\n(0028,0004) CS [MONOCHROME2]\n(7fe0,0010) OB 01\\02\\03\\04\n", "");
        }

        /// <summary>
        /// The ROID of that series: each level tag followed by its key, patient then study then
        /// series; an image's ROID appends &lt;IMAGE&gt; and its SOP instance UID.
        /// </summary>
        private const string Series = "<PATIENT>PID8<STUDY>1.2.8.1<SERIES>1.2.8.1.1";

        [Fact]
        public void FormatEraseAndEjectWorkOnTheFolderMedium()
        {
            // A file under the medium first, so the emptying done by Format can be checked.
            Directory.CreateDirectory(Path.Combine(media, "DICOM"));
            File.WriteAllText(Path.Combine(media, "DICOM", "IM1"), "x");
            string output;
            // On failure the job output becomes the assertion message; Format must leave the
            // medium folder empty and write the label to a sibling file named after it plus
            // .label.
            Assert.True(HostRun.Run(out output, "perform", "Format", HostRun.WriteFile(folder, "format.txt", "0x30012005 = Removable\n0x3001200E = VOL8\n")) == 0, output);
            Assert.Empty(Directory.GetFileSystemEntries(media));
            Assert.Equal("VOL8", File.ReadAllText(media + ".label"));

            // Erase is checked on a file at the top level of the medium.
            File.WriteAllText(Path.Combine(media, "IM2"), "x");
            string medium = HostRun.WriteFile(folder, "medium.txt", "0x30012005 = Removable\n");
            Assert.Equal(0, HostRun.Run(out output, "perform", "Erase", medium));
            Assert.Empty(Directory.GetFileSystemEntries(media));
            // Eject uses the same in-params file; only its reported status is checked.
            Assert.Equal(0, HostRun.Run(out output, "perform", "Eject", medium));
            Assert.Contains("status Success", output);
        }

        [Fact]
        public void FailedMediumJobsGiveTheirStatusAndSubStatusCodes()
        {
            string output;
            // No repository id: bad in-params (8); eject adds the sub-status internal error (4103).
            string none = HostRun.WriteFile(folder, "none.txt", "0x3001200E = VOL8\n");
            // Format and Eject both get this file and both exit 1 with the same status value; only
            // Eject adds the sub-status line.
            Assert.Equal(1, HostRun.Run(out output, "perform", "Format", none));
            Assert.Contains("status Failure", output);
            Assert.Contains("out 0x3001144D = 8", output);
            Assert.Equal(1, HostRun.Run(out output, "perform", "Eject", none));
            Assert.Contains("out 0x3001144D = 8", output);
            Assert.Contains("out 0x30012015 = 4103", output);
            // The medium's folder is not there: path not found (10).
            Assert.Equal(1, HostRun.Run(out output, "perform", "Eject", HostRun.WriteFile(folder, "medium.txt", "0x30012005 = Removable\n")));
            Assert.Contains("out 0x3001144D = 10", output);
        }

        [Fact]
        public void InteractiveTransferTakesMoreObjectsWhileItRuns()
        {
            string output;
            // Both images go into DaiStar first: the in-params name only the first, and the
            // control file adds the second while the job runs.
            Assert.Equal(0, HostRun.Run(out output, "repo", "store", "DaiStar", Image("first", "1.2.8.1.1.1")));
            Assert.Equal(0, HostRun.Run(out output, "repo", "store", "DaiStar", Image("second", "1.2.8.1.1.2")));
            // The type line selects the in-params class, and the ROID carries a DEV1: prefix;
            // DaiStar2 is where the object is expected afterwards.
            string inParams = HostRun.WriteFile(folder, "transfer.txt", "type = DORLELIOTransferInParams\n0x30012005 = DaiStar\n0x30012001 = DaiStar2\n" +
                "0x30012004 roid = DEV1:" + Series + "<IMAGE>1.2.8.1.1.1\n");
            string more = HostRun.WriteFile(folder, "more.txt", "type = AddROIDsControl\n0x30012005 = DaiStar\n0x30012004 roid = DEV1:" + Series + "<IMAGE>1.2.8.1.1.2\n");
            // After the in-params come 60 and the control file, which is fed to the job while it
            // runs.
            Assert.Equal(0, HostRun.Run(out output, "perform", "TransferInteractive", inParams, "60", more));
            Assert.Contains("status Success", output);
            // The out-param lists both ROIDs joined by a backslash, the in-params one before the
            // added one.
            Assert.Contains("out 0x30018033 = " + Series + "<IMAGE>1.2.8.1.1.1\\" + Series + "<IMAGE>1.2.8.1.1.2", output);
            // The object of the in-params is in the target; the one added while the job ran is reported pushed above (after
            // other transfers in the same process the job can end before the target has stored it).
            Assert.Equal(0, HostRun.Run(out output, "repo", "list", "DaiStar2"));
            Assert.Contains("IMAGE " + Series + "<IMAGE>1.2.8.1.1.1", output);
        }

        [Fact]
        public void DicomCopySendsTheListedFilesToStorescp()
        {
            Directory.CreateDirectory(media);
            // The in-params list these files by name only, relative to the medium folder.
            File.Copy(Image("first", "1.2.8.1.1.5"), Path.Combine(media, "first.dcm"));
            File.Copy(Image("second", "1.2.8.1.1.6"), Path.Combine(media, "second.dcm"));
            // Not a DICOM file: the scan of the listed files leaves it out.
            File.WriteAllText(Path.Combine(media, "notes.dcm"), "not DICOM");
            string received = Path.Combine(folder, "received");
            Directory.CreateDirectory(received);
            using (var storescp = new Peer("storescp", port => "-od " + received + " " + port, folder))
            {
                Environment.SetEnvironmentVariable("STORESCP_PORT", storescp.Port.ToString());
                string output;
                // The copy succeeds with notes.dcm in the list; the checks below show both images
                // arrived.
                Assert.True(HostRun.Run(out output, "perform", "DICOMCopy",
                    HostRun.WriteFile(folder, "copy.txt", "0x30012005 = Media\n0x30012001 = StoreSCPNode\n0x3001201B = first.dcm\\notes.dcm\\second.dcm\n")) == 0, output);
            }
            Assert.True(File.Exists(Path.Combine(received, "SC.1.2.8.1.1.5")));
            Assert.True(File.Exists(Path.Combine(received, "SC.1.2.8.1.1.6")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DicomCopyStopsAtAnObjectTheTargetRefusesUnlessToldToSkipIt(bool skip)
        {
            Directory.CreateDirectory(media);
            File.Copy(Image("first", "1.2.8.1.1.9"), Path.Combine(media, "first.dcm"));
            // odd carries a SOP class UID that storescp refuses, placed between two images so the
            // test can see whether the copy goes on after it.
            File.Copy(Dcmtk.Make(folder, "odd", "(0008,0016) UI [1.2.826.0.1.3680043.9.9999.1]\n(0008,0018) UI [1.2.8.1.1.10]\n", ""), Path.Combine(media, "odd.dcm"));
            File.Copy(Image("second", "1.2.8.1.1.11"), Path.Combine(media, "second.dcm"));
            string received = Path.Combine(folder, "received");
            Directory.CreateDirectory(received);
            string output;
            using (var storescp = new Peer("storescp", port => "-od " + received + " " + port, folder))
            {
                Environment.SetEnvironmentVariable("STORESCP_PORT", storescp.Port.ToString());
                // Without a scan first (0x30012030 = FALSE) the odd SOP class is only found when its file is sent.
                Assert.Equal(1, HostRun.Run(out output, "perform", "DICOMCopy", HostRun.WriteFile(folder, "copy.txt",
                    "0x30012005 = Media\n0x30012001 = StoreSCPNode\n0x3001201B = first.dcm\\odd.dcm\\second.dcm\n0x30012030 = FALSE\n" +
                    (skip ? "0x30012033 = TRUE\n" : ""))));
            }
            Assert.Contains("status Failure", output);
            // The image before the refused one arrives either way; the one after it arrives only
            // when skipping.
            Assert.True(File.Exists(Path.Combine(received, "SC.1.2.8.1.1.9")));
            Assert.Equal(skip, File.Exists(Path.Combine(received, "SC.1.2.8.1.1.11")));
            // Skipped objects are listed in the out-params (0x30012034).
            Assert.Equal(skip, output.Contains("out 0x30012034 = FailedObjects"));
        }

        [Fact]
        public void DicomCopyFailsAtAListedFileItCannotRead()
        {
            Directory.CreateDirectory(media);
            File.Copy(Image("first", "1.2.8.1.1.12"), Path.Combine(media, "first.dcm"));
            string received = Path.Combine(folder, "received");
            Directory.CreateDirectory(received);
            string output;
            using (var storescp = new Peer("storescp", port => "-od " + received + " " + port, folder))
            {
                Environment.SetEnvironmentVariable("STORESCP_PORT", storescp.Port.ToString());
                // Without a scan first the missing file is only found when it is read to be sent.
                Assert.Equal(1, HostRun.Run(out output, "perform", "DICOMCopy", HostRun.WriteFile(folder, "copy.txt",
                    "0x30012005 = Media\n0x30012001 = StoreSCPNode\n0x3001201B = first.dcm\\missing.dcm\n0x30012030 = FALSE\n")));
            }
            // Only the failure status is checked, not whether first.dcm reached storescp.
            Assert.Contains("status Failure", output);
        }

        [Fact]
        public void InteractiveDicomCopyTakesMoreFilesWhileItRuns()
        {
            Directory.CreateDirectory(media);
            File.Copy(Image("first", "1.2.8.1.1.7"), Path.Combine(media, "first.dcm"));
            File.Copy(Image("second", "1.2.8.1.1.8"), Path.Combine(media, "second.dcm"));
            string received = Path.Combine(folder, "received");
            Directory.CreateDirectory(received);
            using (var storescp = new Peer("storescp", port => "-od " + received + " " + port, folder))
            {
                Environment.SetEnvironmentVariable("STORESCP_PORT", storescp.Port.ToString());
                string output;
                // The in-params list only first.dcm; more.txt adds second.dcm while the job runs,
                // and both must arrive.
                Assert.True(HostRun.Run(out output, "perform", "DICOMCopyInteractive",
                    HostRun.WriteFile(folder, "copy.txt", "0x30012005 = Media\n0x30012001 = StoreSCPNode\n0x3001201B = first.dcm\n"), "60",
                    HostRun.WriteFile(folder, "more.txt", "type = AddFilesControl\n0x3001201B = second.dcm\n")) == 0, output);
            }
            Assert.True(File.Exists(Path.Combine(received, "SC.1.2.8.1.1.7")));
            Assert.True(File.Exists(Path.Combine(received, "SC.1.2.8.1.1.8")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AnInteractiveJobWaitsForInputUntilCancelledOrAborted(bool abort)
        {
            // The scheduler is driven directly here, so the shipped config is loaded into the
            // process before the in-params are read.
            ConnectivityHost.HostConfig.Load(ConnectivityHost.Program.DefaultConfigPath);
            // In-params with no ROIDs, so the interactive transfer has nothing to do and waits for
            // more input.
            var inParams = ConnectivityHost.HostConfig.LoadDataObject(HostRun.WriteFile(folder, "empty.txt", "type = DORLELIOTransferInParams\n0x30012005 = DaiStar\n0x30012001 = DaiStar2\n"));
            PerformerStatus whileWaiting = PerformerStatus.JobIdle;
            // The callback gets the started performer; after one second it records its status and
            // then requests abort or cancel, depending on the case.
            IPerformer performer = new JobScheduler().Run("TransferInteractive", inParams, 20000, started =>
            {
                Thread.Sleep(1000);
                whileWaiting = started.Status;
                if (abort) started.AbortRequest(); else started.CancelRequest();
            });
            // Running while waiting shows an interactive job waiting for input counts as running;
            // if the callback never ran, the initial JobIdle stays and this fails.
            Assert.Equal(PerformerStatus.Running, whileWaiting);
            // Both abort and cancel end in Cancelled.
            Assert.Equal(PerformerStatus.Cancelled, performer.Status);
        }

        /// <summary>
        /// Runs a dcmtk client against the listener: refused connections are retried up to 40 times
        /// at 200 ms, any other error or the 41st refusal propagates, and the first successful run
        /// returns the tool's output.
        /// </summary>
        private static string EchoOrStore(string tool, string arguments, int port)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return Dcmtk.Run(tool, "-v -aet DCMTK -aec CONNHOST 127.0.0.1 " + port + " " + arguments);
                }
                catch (Exception e) when (attempt < 40 && e.Message.Contains("refused"))
                {
                    Thread.Sleep(200);
                }
            }
        }

        [Fact]
        public void TheListenerStoresWhatStorescuSendsIntoItsRepository()
        {
            int port = Peer.FreePort();
            // Set before the listen job starts so Listener1 binds to this port.
            Environment.SetEnvironmentVariable("SCP_PORT", port.ToString());
            string first = Image("first", "1.2.8.1.1.3"), second = Image("second", "1.2.8.1.1.4");
            string daemonOutput = null;
            // Listener1 with argument 8 runs on a background task and must end by itself within
            // the 20 s waited below.
            Task<int> daemons = Task.Run(() => HostRun.Run(out daemonOutput, "listen", "Listener1", "8"));
            string stored = EchoOrStore("storescu", first + " " + second, port);
            Assert.Contains("Received Store Response (Success)", stored);
            Assert.True(daemons.Wait(20000));
            string output;
            // The listener stores into DaiStar, so both images appear there under the shared
            // series ROID.
            Assert.Equal(0, HostRun.Run(out output, "repo", "list", "DaiStar"));
            Assert.Contains("IMAGE " + Series + "<IMAGE>1.2.8.1.1.3", output);
            Assert.Contains("IMAGE " + Series + "<IMAGE>1.2.8.1.1.4", output);
        }

        [Fact]
        public void AnAssociationOverTheLimitIsRejected()
        {
            int port = Peer.FreePort();
            // Listener2 reads its port from LISTENER_PORT, not SCP_PORT.
            Environment.SetEnvironmentVariable("LISTENER_PORT", port.ToString());
            string daemonOutput = null;
            Task<int> daemons = Task.Run(() => HostRun.Run(out daemonOutput, "listen", "Listener2", "50"));
            // The first echo both waits until the listener accepts and shows an association can
            // succeed before the limit is tested.
            Assert.Contains("Received Echo Response (Success)", EchoOrStore("echoscu", "", port));
            // A connection that sends nothing holds the daemon's one slot; the next association waits 30 s, then is rejected.
            using (var holder = new TcpClient())
            {
                holder.Connect(IPAddress.Loopback, port);
                // -to 60 and -ta 60 give echoscu 60 s timeouts, longer than the listener's 30 s
                // wait, so the rejection arrives before echoscu gives up.
                Exception rejected = Assert.ThrowsAny<Exception>(() => Dcmtk.Run("echoscu", "-to 60 -ta 60 -aet DCMTK -aec CONNHOST 127.0.0.1 " + port));
                // The message doubles as the assertion message, so a different failure shows its
                // text.
                Assert.True(rejected.Message.Contains("Local Limit Exceeded"), rejected.Message);
            }
            // The held connection and the 30 s wait lengthen the daemon's run, hence the 60 s
            // bound.
            Assert.True(daemons.Wait(60000));
        }
    }
}
