using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The N-EVENT-REPORT performer (perform EventReport) against this node's listener daemons, and the MPPS accumulator
    /// (perform MppsAccumulator) between the Mpps performer's N-CREATE and N-SET to the MPPS SCP stand-in.
    /// </summary>
    public class NServiceTests : IDisposable
    {
        private readonly string folder = HostRun.NewFolder();

        public NServiceTests()
        {
            Environment.SetEnvironmentVariable("DAISTAR_ROOT", Path.Combine(folder, "device"));
            Environment.SetEnvironmentVariable("MPPS_HOME", folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private string Write(string name, string text)
        {
            string file = Path.Combine(folder, name + ".txt");
            File.WriteAllText(file, text);
            return file;
        }

        /// <summary>A serving command of the start on a thread, returned once it listens.</summary>
        private static Task<int> Serve(StringWriter text, params string[] args)
        {
            TextWriter writer = TextWriter.Synchronized(text);
            Task<int> server = Task.Run(() => ConnectivityHost.Program.Run(args, writer));
            for (int i = 0; i < 200 && !server.IsCompleted; i++)
            {
                lock (writer) if (text.ToString().Contains("listening")) break;
                Thread.Sleep(100);
            }
            return server;
        }

        private const string StorageCommitReport = "0x00000002 = 1.2.840.10008.1.20.1\n0x00001000 = 1.2.840.10008.1.20.1.1\n0x00001002 us = 1\n" +
            "0x30011405/0x00081195 = 1.2.9.1.1\n0x30011405/0x00081199/0x00081150 = 1.2.840.10008.5.1.4.1.1.7\n0x30011405/0x00081199/0x00081155 = 1.2.9.1.1.1\n";

        /// <summary>The event information of the in-params (generic data objects) goes out as DICOM and the daemons answer Success.</summary>
        [Fact]
        public void TheEventReportIsAnsweredByTheListenerDaemons()
        {
            Environment.SetEnvironmentVariable("SCP_PORT", Peer.FreePort().ToString());
            string image = Dcmtk.Make(folder, "image", "(0008,0016) UI [1.2.840.10008.5.1.4.1.1.7]\n(0008,0018) UI [1.2.9.1.1.1]\n" +
                "(0010,0020) LO [PID9]\n(0020,000d) UI [1.2.9.1]\n(0020,000e) UI [1.2.9.1.1]\n", "");
            string output;
            Assert.Equal(0, HostRun.Run(out output, "repo", "store", "DaiStar", image));
            Task<int> daemons = Serve(new StringWriter(), "listen", "Listener1", "6");
            Assert.True(HostRun.Run(out output, "perform", "EventReport", Write("report", "0x30012001 = ArchiveSCP\n" + StorageCommitReport)) == 0, output);
            Assert.Contains("status Success", output);
            Assert.True(daemons.Wait(20000));
        }

        /// <summary>A node that does not take storage commitment (storescp) refuses the report; a missing target or SOP class fails before any association.</summary>
        [Fact]
        public void AnEventReportToARefusingNodeOrWithoutTargetFails()
        {
            string received = Path.Combine(folder, "received");
            Directory.CreateDirectory(received);
            string output;
            using (var storescp = new Peer("storescp", port => "-od " + received + " " + port, folder))
            {
                Environment.SetEnvironmentVariable("STORESCP_PORT", storescp.Port.ToString());
                Assert.Equal(1, HostRun.Run(out output, "perform", "EventReport", Write("refused", "0x30012001 = StoreSCPNode\n" + StorageCommitReport)));
                Assert.Contains("out 0x3001144D = 1", output);
            }
            Assert.Equal(1, HostRun.Run(out output, "perform", "EventReport", Write("notarget", StorageCommitReport)));
            Assert.Contains("out 0x3001144D = 8", output);
            Assert.Equal(1, HostRun.Run(out output, "perform", "EventReport", Write("noclass", "0x30012001 = ArchiveSCP\n0x00001002 us = 1\n")));
            Assert.Contains("out 0x3001144D = 2", output);
        }

        /// <summary>Loads patient, study and an exam whose performed step (0008,1111) names the MPPS 1.2.3.100.9; returns the exam's ROID.</summary>
        private string Exam()
        {
            string output;
            Assert.Equal(0, HostRun.Run(out output, "mpps", "load", "Exams",
                Write("patient", "type = Patient\n0x00100010 = Doe^Jane\n0x00100020 = P100\n"),
                Write("study", "type = Study\n0x0020000D = 1.2.3.100\n0x00080050 = ACC100\n0x00401001 = RP100\n"),
                Write("exam", "type = Examination\n0x0020000D = 1.2.3.100\n0x00400275/0x00400009 = SPS100\n" +
                    "0x00081111/0x00080016 = 1.2.840.10008.3.1.2.3.3\n0x00081111/0x00080018 = 1.2.3.100.9\n0x00081111/0x00400253 = PPS100\n" +
                    "0x00081111/0x00400252 = IN PROGRESS\n0x00081111/0x00400244 = 20240301\n")));
            return Regex.Match(output, "stored Examination (\\S+)").Groups[1].Value;
        }

        /// <summary>The Mpps performer for the exam with the status given, against the MPPS SCP stand-in for one association.</summary>
        private string Mpps(string exam, string status, string kept)
        {
            int port = Peer.FreePort();
            Environment.SetEnvironmentVariable("PIIM_MPPS_PORT", port.ToString());
            var scpText = new StringWriter();
            Task<int> scp = Serve(scpText, "service", "mpps-scp", port.ToString(), kept);
            string output;
            Assert.True(HostRun.Run(out output, "perform", "Mpps", Write("mpps", "0x30012001 = PiimMpps\n0x00400252 = " + status +
                "\n0x30012005 = Exams\n0x30012004 roid = " + exam + "\n")) == 0, output);
            Assert.True(scp.Wait(20000));
            return scpText.ToString();
        }

        private string Accumulate(string exams, string image, int expected)
        {
            string output;
            Assert.Equal(expected, HostRun.Run(out output, "perform", "MppsAccumulator", Write("cookie", "0x30012005 = Exams\n0x30012004 roid = " + exams +
                "\n0x30012100/0x0020000E = 1.2.3.100.1\n0x30012100/0x00080060 = CR\n0x30012100/0x3001102D/0x00080016 = 1.2.840.10008.5.1.4.1.1.1\n" +
                "0x30012100/0x3001102D/0x00080018 = " + image + "\n")));
            return output;
        }

        /// <summary>N-CREATE, the accumulated series excerpt in the cached MPPS, then the N-SET that carries it to the SCP.</summary>
        [Fact]
        public void TheAccumulatedSeriesGoOutWithTheFinalMpps()
        {
            string exam = Exam(), kept = Path.Combine(folder, "kept");
            Assert.Contains("request 0x0140 1.2.3.100.9 status 0x0000", Mpps(exam, "IN PROGRESS", kept));
            Assert.Contains("(0010,0010) PN [Doe^Jane]", Dcmtk.Run("dcmdump", Path.Combine(kept, "1.2.3.100.9.dcm")));
            Assert.Contains("status Success", Accumulate(exam, "1.2.3.100.1.1", 0));
            Assert.Contains("request 0x0120 1.2.3.100.9 status 0x0000", Mpps(exam, "COMPLETED", kept));
            Assert.Matches(@"\(0040,0340\) SQ[^\n]*\n[^\n]*Item[\s\S]*\(0008,1140\) SQ[\s\S]*\(0008,1155\) UI \[1.2.3.100.1.1\][\s\S]*\(0020,000e\) \w\w \[1.2.3.100.1\]",
                Dcmtk.Run("dcmdump", Path.Combine(kept, "1.2.3.100.9.dcm")));
        }

        /// <summary>Exam ROIDs and cookies pair by index: two ROIDs with one cookie fail (2); an image already accumulated is not added again.</summary>
        [Fact]
        public void TheAccumulatorPairsExamsWithCookiesAndSkipsKnownImages()
        {
            string exam = Exam();
            Mpps(exam, "IN PROGRESS", Path.Combine(folder, "kept"));
            string output = Accumulate(exam + "\\" + exam, "1.2.3.100.1.1", 1);
            Assert.Contains("out 0x3001144D = 2", output);
            Accumulate(exam, "1.2.3.100.1.1", 0);
            Accumulate(exam, "1.2.3.100.1.1", 0);
            Accumulate(exam, "1.2.3.100.1.2", 0);
            Assert.Equal(0, HostRun.Run(out output, "mpps", "list"));
            Assert.Single(Regex.Matches(output, "0x00081155 1.2.3.100.1.1"));
            Assert.Contains("0x00081155 1.2.3.100.1.2", output);
        }
    }
}
