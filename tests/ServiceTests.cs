/*
 * Runs the host's service commands for MPPS, print and storage commitment against loopback peers.
 * A peer is either a serving command of the host run in-process by Server, or an external program
 * started by Peer. Each test gets a fresh folder that Dispose deletes, and ports reach the host
 * through environment variables set before the client command runs. The MPPS and commitment
 * helpers start a serving command, run the client through HostRun and return both outputs joined,
 * so one string shows both requests and answers.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    /// <summary>The DICOM normalized-service jobs of the start program (MPPS, storage commitment, print) on 127.0.0.1.</summary>
    public class ServiceTests : IDisposable
    {
        private readonly string folder = HostRun.NewFolder();

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>A serving command of the start, run on a thread; its output so far.</summary>
        private sealed class Server
        {
            /// <summary>
            /// The server thread writes through writer; text is read only through Output under the
            /// same lock.
            /// </summary>
            private readonly StringWriter text = new StringWriter();
            private readonly TextWriter writer;
            public readonly Task<int> Task;

            public Server(params string[] args)
            {
                // The synchronized wrapper's methods lock on the wrapper itself, so Output's lock
                // on writer keeps a read from interleaving with a write.
                writer = TextWriter.Synchronized(text);
                Task = System.Threading.Tasks.Task.Run(() => ConnectivityHost.Program.Run(args, writer));
                // Blocks until the command prints "listening", so a client does not connect before
                // the server is up. If the command ends first, it returns early.
                WaitFor("listening");
            }

            public string Output
            {
                get { lock (writer) return text.ToString(); }
            }

            /// <summary>Waits (at most 20 s) until the output holds the text or the command has ended; returns the output.</summary>
            public string WaitFor(string expected)
            {
                // 200 polls of 100 ms bound the wait to 20 s. On timeout it returns what is there
                // and leaves the failure to the assertion.
                for (int i = 0; i < 200 && !Task.IsCompleted && !Output.Contains(expected); i++) Thread.Sleep(100);
                return Output;
            }
        }

        private string MppsFile(string name, string dump)
        {
            // Prepends SOP instance UID 1.2.3.77.1, so create and set address the same step and
            // the SCP keeps it as 1.2.3.77.1.dcm.
            return Dcmtk.Make(folder, name, "(0008,0018) UI [1.2.3.77.1]\n" + dump, "");
        }

        /// <summary>
        /// Holds the patient name and ID, step status IN PROGRESS, the step ID and a one-item
        /// (0040,0270) sequence carrying (0040,1001) RP77, which is later checked in the kept file.
        /// </summary>
        private const string Create = "(0010,0010) PN [Doe^John]\n(0010,0020) LO [P77]\n(0040,0252) CS [IN PROGRESS]\n(0040,0253) SH [PPS77]\n" +
            "(0040,0270) SQ (Sequence with explicit length #=1)\n(fffe,e000) na (Item with explicit length #=1)\n(0040,1001) SH [RP77]\n" +
            "(fffe,e00d) na (ItemDelimitationItem)\n(fffe,e0dd) na (SequenceDelimitationItem)\n";

        /// <summary>Runs the MPPS job against the MPPS SCP stand-in for one association; returns the job's and the SCP's output.</summary>
        private string Mpps(string kept, string status, string file, int expected)
        {
            // Each call gets a new port and SCP; only the kept folder carries the step from one
            // call to the next.
            int port = Peer.FreePort();
            Environment.SetEnvironmentVariable("MPPSSCP_PORT", port.ToString());
            var scp = new Server("service", "mpps-scp", port.ToString(), kept);
            string output;
            // The status argument is the step status handed to the job.
            Assert.Equal(expected, HostRun.Run(out output, "service", "mpps", "MPPSSCP", status, file));
            // After a refusal the performer keeps its association (for a retry); the SCP's answer is in its output.
            return output + scp.WaitFor(expected == 0 ? "released" : " status 0x");
        }

        [Fact]
        public void MppsCreateThenSetKeepsTheStepAtTheScp()
        {
            // Both calls share kept, so the set finds the instance the create stored.
            string kept = Path.Combine(folder, "kept");
            string output = Mpps(kept, "IN PROGRESS", MppsFile("create", Create), 0);
            Assert.Contains("request 0x0140 1.2.3.77.1 status 0x0000", output);
            Assert.Contains("(0040,1001) SH [RP77]", Dcmtk.Run("dcmdump", Path.Combine(kept, "1.2.3.77.1.dcm")));
            // The set carries only an end date and a status, so the patient ID asserted below must
            // survive from the create.
            output = Mpps(kept, "COMPLETED", MppsFile("set", "(0040,0250) DA [20260101]\n(0040,0252) CS [COMPLETED]\n"), 0);
            // 0x0120 is N-SET, as 0x0140 above is N-CREATE.
            Assert.Contains("request 0x0120 1.2.3.77.1 status 0x0000", output);
            string stored = Dcmtk.Run("dcmdump", Path.Combine(kept, "1.2.3.77.1.dcm"));
            Assert.Contains("(0040,0252) CS [COMPLETED]", stored);
            Assert.Contains("(0010,0020) LO [P77]", stored);
        }

        [Fact]
        public void TheMppsScpRefusesACreateOfAKeptStepAndASetOfAnUnknownOrEndedStep()
        {
            string kept = Path.Combine(folder, "kept");
            // The order of the calls below matters, since each one sees the kept folder the one
            // before left.
            string create = MppsFile("create", Create), set = MppsFile("set", "(0040,0252) CS [DISCONTINUED]\n");
            Assert.Contains("status 0x0112", Mpps(kept, "DISCONTINUED", set, 1));   // no such instance
            // This create succeeds and makes the next identical create a duplicate.
            Mpps(kept, "IN PROGRESS", create, 0);
            Assert.Contains("status 0x0111", Mpps(kept, "IN PROGRESS", create, 1));   // duplicate instance
            // Ending the step with DISCONTINUED succeeds, so the following set meets an ended
            // step.
            Mpps(kept, "DISCONTINUED", set, 0);
            Assert.Contains("status 0x0110", Mpps(kept, "COMPLETED", set, 1));   // the step has ended
        }

        [Fact]
        public void TheMppsJobFailsAtANodeThatDoesNotAcceptTheMppsSopClass()
        {
            // A storage SCP is put in place of the MPPS node, so the job must end with 1 and
            // report Failure for the step.
            using (var storescp = new Peer("storescp", port => "-od " + folder + " " + port, folder))
            {
                Environment.SetEnvironmentVariable("MPPSSCP_PORT", storescp.Port.ToString());
                string output;
                Assert.Equal(1, HostRun.Run(out output, "service", "mpps", "MPPSSCP", "IN PROGRESS", MppsFile("create", Create)));
                Assert.Contains("mpps IN PROGRESS 1.2.3.77.1 Failure", output);
            }
        }

        private string Image(string name, string uid)
        {
            // A 2×2 image with one 8-bit monochrome sample per pixel: 2 × 2 × 1 byte gives the 4
            // pixel bytes.
            return Dcmtk.Make(folder, name, "(0008,0016) UI =SecondaryCaptureImageStorage\n(0008,0018) UI [" + uid + "]\n(0028,0002) US 1\n" +
                "(0028,0004) CS [MONOCHROME2]\n(0028,0010) US 2\n(0028,0011) US 2\n(0028,0100) US 8\n(0028,0101) US 8\n(0028,0102) US 7\n" +
                "(0028,0103) US 0\n(7fe0,0010) OB 00\\40\\80\\ff\n", "");
        }

        /// <summary>dcmprscp with one implicit-VR printer PRINTSCP keeping what it prints in the database folder.</summary>
        private Peer PrintScp(string database)
        {
            Directory.CreateDirectory(database);
            string cfg = Path.Combine(folder, "print.cfg");
            // Peer hands the chosen port to the lambda, which writes it into the config before
            // returning the arguments; ImplicitOnly matches the implicit-VR printer.
            var peer = new Peer("dcmprscp", port =>
            {
                File.WriteAllText(cfg, "[[GENERAL]]\n[DATABASE]\nDirectory = " + database + "\n[[COMMUNICATION]]\n[PRINTSCP]\nAetitle = PRINTSCP\n" +
                    "Hostname = localhost\nPort = " + port + "\nType = LOCALPRINTER\nDisplayFormat = 1,1\\2,1\nFilmSizeID = 8INX10IN\n" +
                    "MediumType = PAPER\nMagnificationType = REPLICATE\nMaxDensity = 320\nMinDensity = 20\nMaxPDU = 16384\n" +
                    "SupportsPresentationLUT = true\nSupports12Bit = true\nImplicitOnly = true\nDisableNewVRs = true\n");
                return "-c " + cfg + " -p PRINTSCP";
            }, folder);
            // Set only after the peer exists, since the port is known only then.
            Environment.SetEnvironmentVariable("PRINTSCP_PORT", peer.Port.ToString());
            return peer;
        }

        [Fact]
        public void PrintCreatesTheFilmSessionFilmBoxAndImageBoxesAndPrintsThePage()
        {
            string database = Path.Combine(folder, "db");
            string first = Image("first", "1.2.3.88.1"), second = Image("second", "1.2.3.88.2");
            // The peer is disposed after the run, before its database is read below.
            using (PrintScp(database))
            {
                string output;
                Assert.Equal(0, HostRun.Run(out output, "service", "print", "PrintSCP", first, second));
                Assert.Contains("printer status 0", output);
                Assert.Contains("printed 2 image(s)", output);
            }
            // Expects one SP_ file for the printed page, carrying the 2,1 display format and the
            // IDENTITY presentation LUT shape, and one HG_ file per image.
            string[] storedPrint = Directory.GetFiles(database, "SP_*.dcm");
            Assert.Single(storedPrint);
            string dump = Dcmtk.Run("dcmdump", storedPrint[0]);
            Assert.Contains("(2010,0010) ST [STANDARD\\2,1]", dump);
            Assert.Contains("(2050,0020) CS [IDENTITY]", dump);
            Assert.Equal(2, Directory.GetFiles(database, "HG_*.dcm").Length);
        }

        [Fact]
        public void PrintIsRefusedWhereNoPrinterListens()
        {
            string image = Image("image", "1.2.3.88.1");
            string output;
            // A free port with nothing listening on it.
            Environment.SetEnvironmentVariable("PRINTSCP_PORT", Peer.FreePort().ToString());
            Assert.Equal(1, HostRun.Run(out output, "service", "print", "PrintSCP", image));
            Assert.Contains("association refused: error 0x1000", output);   // printer not present
        }
    
        /// <summary>Runs the commit job against the project's own SCP side (commit-scp) keeping the files given as network scp keeps them.</summary>
        private string Commit(int expected, string[] kept, params string[] files)
        {
            // Shadows the field, so the files to keep go to its kept subfolder.
            string folder = Path.Combine(this.folder, "kept");
            Directory.CreateDirectory(folder);
            foreach (string file in kept)
                File.Copy(file, Path.Combine(folder, Path.GetFileNameWithoutExtension(file) + ".dcm"), true);
            int port = Peer.FreePort();
            Environment.SetEnvironmentVariable("COMMIT_PORT", port.ToString());
            // Started before the client, and its wait for "listening" keeps the client from
            // connecting too early.
            var scp = new Server("service", "commit-scp", "CommitPerformer", folder);
            var args = new System.Collections.Generic.List<string> { "service", "commit", "CommitSCP" };
            args.AddRange(files);
            string output;
            Assert.Equal(expected, HostRun.Run(out output, args.ToArray()));
            // The commit-scp command must end within 20 s after the job, or the test fails.
            Assert.True(scp.Task.Wait(20000));
            return output + scp.Output;
        }

        [Fact]
        public void StorageCommitmentIsAnsweredByTheProjectsScpWithAnEventReport()
        {
            // The image file is named after its UID.
            string image = Image("1.2.3.88.1", "1.2.3.88.1");
            string output = Commit(0, new[] { image }, image);
            Assert.Contains("commitment: 1 committed, 0 failed", output);
            // The transaction UID is checked only for its 2.25. start.
            Assert.Contains("commit result 2 transaction 2.25.", output);
            Assert.Contains("committed 1.2.3.88.1", output);
        }

        [Fact]
        public void StorageCommitmentFailsTheInstancesTheScpDoesNotKeepWithTheirReason()
        {
            string kept = Image("1.2.3.88.1", "1.2.3.88.1"), unknown = Image("1.2.3.88.2", "1.2.3.88.2");
            // Has the same instance UID as the kept image but another SOP class, so it fails by
            // class rather than by instance.
            string otherClass = Dcmtk.Make(folder, "other", "(0008,0016) UI =CTImageStorage\n(0008,0018) UI [1.2.3.88.1]\n", "");
            // With two of three instances failing, the job gives 1.
            string output = Commit(1, new[] { kept }, kept, unknown, otherClass);
            Assert.Contains("commitment: 1 committed, 2 failed", output);
            Assert.Contains("commit result 1", output);
            Assert.Contains("failed 1.2.3.88.2 reason 0x0112", output);   // no such object instance
            Assert.Contains("failed 1.2.3.88.1 reason 0x0122", output);   // SOP class not supported
        }
    }
}
