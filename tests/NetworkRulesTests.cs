/*
 * Checks the network jobs of the start program against dcmtk tools and scripted peers on loopback
 * ports. Archive starts dcmqrscp with a config written into the test folder, fills it with the
 * three Images through storescu and publishes its port as QRSCP_PORT. Serve runs the start's own
 * SCP job on a background task while a client function talks to it. The start program and the
 * peers find each other through environment variables (QRSCP_PORT, STORESCP_PORT, SCP_PORT,
 * RETRIEVE_PORT and the time-out variables), so each test sets them before running a job. Job
 * turns a thrown exception into -1, so thrown and returned failures can be told apart.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    /// <summary>
    /// C-FIND at each level and the retrieve to this node through the start program, and the rules the network jobs
    /// rest on: association accept and reject, presentation-context choice, status handling, reply and ARTIM time-outs.
    /// </summary>
    public class NetworkRulesTests : IDisposable
    {
        /// <summary>
        /// Fresh per test instance; it holds the archive database, its config, the made images and
        /// the received files, and Dispose deletes all of them.
        /// </summary>
        private readonly string folder = HostRun.NewFolder();

        public void Dispose()
        {
            // The two time-out variables are cleared because environment variables are
            // process-wide and would otherwise still be set for tests that run after this one.
            foreach (string name in new[] { "QRSCP_REPLY_TIMEOUT", "SCP_ARTIM" }) Environment.SetEnvironmentVariable(name, null);
            Directory.Delete(folder, true);
        }

        private static readonly string[] Images =
        {
            "(0008,0016) UI =CTImageStorage\n(0008,0018) UI [1.2.3.9.1]\n(0008,0060) CS [CT]\n(0010,0010) PN [Doe^John]\n(0010,0020) LO [P1]\n(0020,000d) UI [1.2.3.9]\n(0020,000e) UI [1.2.3.9.0]\n(0020,0011) IS [1]\n(0020,0013) IS [1]\n",
            "(0008,0016) UI =CTImageStorage\n(0008,0018) UI [1.2.3.9.2]\n(0008,0060) CS [CT]\n(0010,0010) PN [Doe^John]\n(0010,0020) LO [P1]\n(0020,000d) UI [1.2.3.9]\n(0020,000e) UI [1.2.3.9.0]\n(0020,0011) IS [1]\n(0020,0013) IS [2]\n",
            "(0008,0016) UI =MRImageStorage\n(0008,0018) UI [1.2.3.8.1]\n(0008,0060) CS [MR]\n(0010,0010) PN [Roe^Jane]\n(0010,0020) LO [P2]\n(0020,000d) UI [1.2.3.8]\n(0020,000e) UI [1.2.3.8.0]\n(0020,0011) IS [1]\n(0020,0013) IS [1]\n",
        };

        /// <summary>
        /// dcmqrscp as QRSCP (its AE title as given) holding the three images; its host table knows this node's retrieve
        /// port. Options -QS -QO leave it the patient root model only.
        /// </summary>
        private Peer Archive(string options, string aeTitle = "QRSCP")
        {
            string db = Path.Combine(folder, "db");
            Directory.CreateDirectory(db);
            string cfg = Path.Combine(folder, "qr.cfg");
            int retrievePort = Peer.FreePort();
            Environment.SetEnvironmentVariable("RETRIEVE_PORT", retrievePort.ToString());
            // The lambda receives the peer's port and returns the dcmqrscp arguments; it writes
            // the config as a side effect, so the file names the same port.
            var archive = new Peer("dcmqrscp", port =>
            {
                // The AETable has a single entry: the AE title with the db folder, RW access, the
                // quota (200, 1024mb) and ANY peer. The rejection test passes OTHER here, so an
                // association called QRSCP is not known to the archive.
                File.WriteAllText(cfg, "NetworkTCPPort = " + port + "\nMaxPDUSize = 16384\nMaxAssociations = 16\n" +
                    "HostTable BEGIN\nself = (CONNHOST, 127.0.0.1, " + retrievePort + ")\nHostTable END\nVendorTable BEGIN\nVendorTable END\n" +
                    "AETable BEGIN\n" + aeTitle + " " + db + " RW (200, 1024mb) ANY\nAETable END\n");
                return options + " -c " + cfg;
            }, folder);
            // Published after the peer exists so that the find and retrieve jobs reach this
            // archive.
            Environment.SetEnvironmentVariable("QRSCP_PORT", archive.Port.ToString());
            string files = "";
            for (int i = 0; i < Images.Length; i++) files += " " + Dcmtk.Make(folder, "image" + i, Images[i], "");
            // storescu sends all three files in one call to the archive's AE title, so the
            // database is filled before any query runs.
            Dcmtk.Run("storescu", "-aec " + aeTitle + " 127.0.0.1 " + archive.Port + files);
            return archive;
        }

        /// <summary>Runs a job of the start; a job that throws gives -1 and its message as output.</summary>
        private static int Job(out string output, params string[] args)
        {
            try
            {
                // Line endings are normalised so the assertions can match \n whatever the platform
                // writes.
                int rc = HostRun.Run(out output, args);
                output = output.Replace("\r", "");
                return rc;
            }
            catch (Exception e)
            {
                // A throwing job becomes -1 with its message. This is why rejected associations,
                // unsupported levels and time-outs are checked as -1, while statuses that a job
                // reports are checked as 1.
                output = e.Message;
                return -1;
            }
        }

        private static string Find(params string[] levelAndKeys)
        {
            string output;
            // Every find goes to the node named QRSCP, with the level first and then tag=value
            // keys.
            var args = new System.Collections.Generic.List<string> { "network", "find", "QRSCP" };
            args.AddRange(levelAndKeys);
            Assert.Equal(0, Job(out output, args.ToArray()));
            return output;
        }

        [Fact]
        public void FindQueriesEachLevelOfThePatientRootModel()
        {
            // With -QS -QO only the patient root model is offered, so a PATIENT-level query is
            // possible.
            using (Archive("-QS -QO"))
            {
                string output = Find("PATIENT", "0x00100010=Doe*");
                // Doe* matches only P1's name; the result ROID lists the key of each level in
                // angle brackets.
                Assert.Contains("found 1\nresult PATIENT <PATIENT>P1\n", output);
                output = Find("STUDY", "0x00100020=P1");
                Assert.Contains("found 1\nresult STUDY <PATIENT>P1<STUDY>1.2.3.9\n", output);
                output = Find("SERIES", "0x00080060=MR");
                Assert.Contains("found 1\nresult SERIES <PATIENT>P2<STUDY>1.2.3.8<SERIES>1.2.3.8.0\n", output);
                // Two keys narrow P1's two CT images to the one with instance number 2.
                output = Find("IMAGE", "0x00100020=P1", "0x00200013=2");
                Assert.Contains("found 1\nresult IMAGE <PATIENT>P1<STUDY>1.2.3.9<SERIES>1.2.3.9.0<IMAGE>1.2.3.9.2\n", output);
            }
        }

        [Fact]
        public void TheStudyRootModelStartsAtTheStudyLevelWhichTakesThePatientKeys()
        {
            // Without -QS -QO the job queries by the study root model, as the refused PATIENT
            // level below shows.
            using (Archive(""))
            {
                // Patient keys are accepted at the STUDY level of this model, and the patient name
                // comes back in the result.
                string output = Find("STUDY", "0x00100010=Roe*");
                Assert.Contains("found 1\nresult STUDY <PATIENT>P2<STUDY>1.2.3.8\n", output);
                Assert.Contains("0x00100010 Roe^Jane", output);
                // An IMAGE query by study UID alone finds both CT images of 1.2.3.9.
                output = Find("IMAGE", "0x0020000D=1.2.3.9");
                Assert.Contains("found 2", output);
                // The job refuses a PATIENT level under this model by throwing, so Job returns -1.
                Assert.Equal(-1, Job(out output, "network", "find", "QRSCP", "PATIENT"));
                Assert.Contains("starts below the PATIENT level", output);
            }
        }

        [Fact]
        public void RetrieveMovesTheObjectToThisNodesOwnStoreScp()
        {
            using (Archive(""))
            {
                string got = Path.Combine(folder, "got"), output;
                // got is the output folder; the ROID names every level down to one image, which
                // arrives through this node's store SCP and is kept as got/1.2.3.9.2.dcm.
                Assert.Equal(0, Job(out output, "network", "retrieve", "QRSCP", got, "<PATIENT>P1<STUDY>1.2.3.9<SERIES>1.2.3.9.0<IMAGE>1.2.3.9.2"));
                Assert.Contains("retrieved 1.2.3.9.2", output);
                Assert.Contains("(0020,0013) IS [2]", Dcmtk.Run("dcmdump", Path.Combine(got, "1.2.3.9.2.dcm")));
            }
        }

        [Fact]
        public void RetrieveTakesTheRootModelThatFitsEachObject()
        {
            // The first ROID has no patient ID and goes by the study root model, the second (a patient) by the patient root.
            using (Archive(""))
            {
                string got = Path.Combine(folder, "got"), output;
                // A ROID that stops at the patient level retrieves every image under it; for P2
                // that is the one MR image 1.2.3.8.1.
                Assert.Equal(0, Job(out output, "network", "retrieve", "QRSCP", got, "<PATIENT><STUDY>1.2.3.9<SERIES>1.2.3.9.0<IMAGE>1.2.3.9.2", "<PATIENT>P2"));
                Assert.Contains("retrieved 1.2.3.8.1", output);
            }
        }

        /// <summary>The start's SCP repository connection for one association while the client (a dcmtk tool) talks to it.</summary>
        private Task<int> Serve(Func<int, string> client, out string clientOutput)
        {
            // A fresh port for each call, passed to the scp job through SCP_PORT.
            int port = Peer.FreePort();
            Environment.SetEnvironmentVariable("SCP_PORT", port.ToString());
            string kept = Path.Combine(folder, "kept");
            // The scp job runs on a pool thread and its output is discarded; the kept folder is
            // where it puts received objects, as the presentation context test checks.
            Task<int> scp = Task.Run(() => { string output; return HostRun.Run(out output, "network", "scp", "SCP", kept); });
            // The client may try before the scp listens. A refused connection is retried every 200
            // ms, up to 50 times, while the scp task is still running; that makes about 50 × 200
            // ms = 10 s.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    clientOutput = client(port);
                    return scp;
                }
                catch (Exception e) when (attempt < 50 && !scp.IsCompleted && e.Message.Contains("refused"))
                {
                    System.Threading.Thread.Sleep(200);
                }
                catch (Exception e)
                {
                    // Any other failure, or a refusal after the retries run out, becomes the
                    // client output so the tests can assert on its message.
                    clientOutput = e.Message;
                    return scp;
                }
            }
        }

        [Fact]
        public void AnAssociationForAnUnknownCalledAETitleIsRejected()
        {
            // This node as SCU: the archive knows the AE title OTHER only.
            using (Archive("", "OTHER"))
            {
                string output;
                // The archive rejects the association because it knows only OTHER, and the find
                // job throws.
                Assert.Equal(-1, Job(out output, "network", "find", "QRSCP", "STUDY"));
            }
            // This node as SCP: it accepts its own AE title only.
            string echo;
            Task<int> scp = Serve(port => Dcmtk.Run("echoscu", "-aet DCMTK -aec NOBODY 127.0.0.1 " + port), out echo);
            Assert.Contains("Called AE Title Not Recognized", echo);
            // After rejecting the only association the scp job ends with an exception, which Wait
            // rethrows wrapped in an AggregateException.
            Assert.ThrowsAny<Exception>(() => scp.Wait(20000));
            // CONNHOST is the called AE title the scp accepts; -v makes echoscu print Association
            // Accepted.
            scp = Serve(port => Dcmtk.Run("echoscu", "-v -aet DCMTK -aec CONNHOST 127.0.0.1 " + port), out echo);
            Assert.Contains("Association Accepted", echo);
            Assert.True(scp.Wait(20000));
        }

        [Fact]
        public void APresentationContextOfAnUnsupportedSopClassIsRejected()
        {
            // This node as SCP supports no nuclear medicine image storage: storescu finds no presentation context.
            string file = Dcmtk.Make(folder, "nm", "(0008,0016) UI =NuclearMedicineImageStorage\n(0008,0018) UI [1.2.3.7.7]\n", "");
            string store;
            // The association is set up but the proposed context is refused, so storescu reports
            // no presentation context and the scp still ends normally.
            Task<int> scp = Serve(port => Dcmtk.Run("storescu", "-aet DCMTK -aec CONNHOST 127.0.0.1 " + port + " " + file), out store);
            Assert.Contains("No presentation context", store);
            Assert.True(scp.Wait(20000));
            Assert.False(File.Exists(Path.Combine(folder, "kept", "1.2.3.7.7.dcm")));
            // This node as SCU: storescp refuses a private SOP class, so the store job fails.
            file = Dcmtk.Make(folder, "private", "(0008,0016) UI [1.2.3.4.5.6]\n(0008,0018) UI [1.2.3.7.8]\n", "");
            using (var peer = new Peer("storescp", port => "-od " + folder + " " + port, folder))
            {
                Environment.SetEnvironmentVariable("STORESCP_PORT", peer.Port.ToString());
                string output;
                // The store job throws on the refused context instead of returning a status, so
                // Job returns -1.
                Assert.Equal(-1, Job(out output, "network", "store", "StoreSCP", file));
                Assert.Contains("not supported", output);
            }
        }

        [Fact]
        public void TheDataSetTravelsInTheTransferSyntaxThePeerChose()
        {
            string file = Dcmtk.Make(folder, "image", Images[0], "");
            // Each pair holds a storescp option and the transfer syntax dcmdump should report:
            // without an option storescp prefers explicit little endian, with +xi implicit.
            foreach (var choice in new[] { new[] { "", "Little Endian Explicit" }, new[] { "+xi", "Little Endian Implicit" } })
            {
                // A separate folder per choice, named after the option, keeps the two received
                // files apart.
                string received = Path.Combine(folder, "received" + choice[0]);
                Directory.CreateDirectory(received);
                using (var peer = new Peer("storescp", port => choice[0] + " -od " + received + " " + port, folder))
                {
                    Environment.SetEnvironmentVariable("STORESCP_PORT", peer.Port.ToString());
                    string output;
                    Assert.Equal(0, Job(out output, "network", "store", "StoreSCP", file));
                }
                // storescp names a received file by modality and SOP instance UID, here
                // CT.1.2.3.9.1.
                Assert.Contains("# Used TransferSyntax: " + choice[1], Dcmtk.Run("dcmdump", Path.Combine(received, "CT.1.2.3.9.1")));
            }
        }

        [Fact]
        public void WarningStatusesLetTheJobGoOnAndFailureStatusesFailIt()
        {
            string output, file = Dcmtk.Make(folder, "image", Images[0], "");
            // C-STORE warning B000 (coercion of data elements): the object counts as stored.
            using (var peer = new ScriptedPeer(0xB000))
            {
                // The scripted peer is built with the status under test, and STORESCP_PORT sends
                // the store job to it.
                Environment.SetEnvironmentVariable("STORESCP_PORT", peer.Port.ToString());
                Assert.Equal(0, Job(out output, "network", "store", "StoreSCP", file));
                Assert.Contains("stored 1.2.3.9.1 status 0xB000", output);
            }
            // C-STORE failure A700 (out of resources): the object is not stored and the job fails.
            using (var peer = new ScriptedPeer(0xA700))
            {
                Environment.SetEnvironmentVariable("STORESCP_PORT", peer.Port.ToString());
                // A failure status is returned as code 1 and not thrown, unlike the find failure
                // below, which gives -1.
                Assert.Equal(1, Job(out output, "network", "store", "StoreSCP", file));
                Assert.Contains("not stored 1.2.3.9.1 status 0xA700", output);
            }
            // C-ECHO failure 0211 (unrecognized operation): the node is not verified.
            using (var peer = new ScriptedPeer(0x0211))
            {
                Environment.SetEnvironmentVariable("STORESCP_PORT", peer.Port.ToString());
                Assert.Equal(1, Job(out output, "network", "echo", "StoreSCP"));
                Assert.Contains("echo failed", output);
            }
            // C-FIND failure C001 (unable to process) fails the query.
            using (var peer = new ScriptedPeer(0xC001))
            {
                Environment.SetEnvironmentVariable("QRSCP_PORT", peer.Port.ToString());
                Assert.Equal(-1, Job(out output, "network", "find", "QRSCP", "STUDY"));
                Assert.Contains("Unable to process", output);
            }
            // C-MOVE warning B000 (sub-operations complete, one or more failures) fails the move.
            using (var peer = new ScriptedPeer(0xB000))
            {
                Environment.SetEnvironmentVariable("QRSCP_PORT", peer.Port.ToString());
                Assert.NotEqual(0, Job(out output, "network", "move", "QRSCP", "<PATIENT>P1<STUDY>1.2.3.9", "STORESCP"));
                // Requests records the command fields the peer received; 0x0021 is the C-MOVE-RQ,
                // so the move was sent and it failed on the B000 answer.
                Assert.Contains((ushort)0x0021, peer.Requests);
            }
        }

        [Fact]
        public void ACancelStatusThatWasNotAskedForEndsTheQueryWithAnError()
        {
            using (var peer = new ScriptedPeer(0xFE00))
            {
                Environment.SetEnvironmentVariable("QRSCP_PORT", peer.Port.ToString());
                string output;
                Assert.Equal(-1, Job(out output, "network", "find", "QRSCP", "STUDY"));
                // 0x0020 is the C-FIND-RQ: the query was sent, and the FE00 answer that nobody
                // asked for ended it with an exception.
                Assert.Contains((ushort)0x0020, peer.Requests);
            }
        }

        [Fact]
        public void APeerThatNeverAnswersIsGivenUpAfterTheReplyTimeOut()
        {
            // Two seconds, so the give-up comes well inside the 15 s bound checked below; Dispose
            // clears it again.
            Environment.SetEnvironmentVariable("QRSCP_REPLY_TIMEOUT", "2");
            // A peer that accepts the TCP connection but never answers the association request.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
            listener.Start();
            try
            {
                Environment.SetEnvironmentVariable("QRSCP_PORT", ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
                Stopwatch watch = Stopwatch.StartNew();
                string output;
                Assert.Equal(-1, Job(out output, "network", "find", "QRSCP", "STUDY"));
                // 15 s leaves room above the 2 s time-out but still fails a job that keeps
                // waiting.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(15), "gave up after " + watch.Elapsed);
            }
            finally
            {
                // Stopped in finally so the port is released even when an assertion fails.
                listener.Stop();
            }
            // A peer that accepts the association but never answers the C-FIND request.
            using (var peer = new ScriptedPeer(null))
            {
                Environment.SetEnvironmentVariable("QRSCP_PORT", peer.Port.ToString());
                Stopwatch watch = Stopwatch.StartNew();
                string output;
                Assert.Equal(-1, Job(out output, "network", "find", "QRSCP", "STUDY"));
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(15), "gave up after " + watch.Elapsed);
                // The C-FIND-RQ did arrive, so the time-out struck while the job waited for the
                // reply and not during association set-up.
                Assert.Contains((ushort)0x0020, peer.Requests);
            }
        }

        [Fact]
        public void TheScpGivesUpAnAssociationRequestThatNeverComesAfterTheArtimTimeOut()
        {
            // Two seconds for the scp to wait for an association request after a connection opens;
            // Dispose clears it again.
            Environment.SetEnvironmentVariable("SCP_ARTIM", "2");
            string nothing;
            Stopwatch watch = Stopwatch.StartNew();
            Task<int> scp = Serve(port =>
            {
                // The client connects and sends nothing, so the scp has no association request to
                // answer.
                var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return "connected";
            }, out nothing);
            // Once the ARTIM time-out expires the scp job ends with an exception, well before the
            // 20 s wait runs out.
            Assert.ThrowsAny<Exception>(() => scp.Wait(20000));
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(15), "gave up after " + watch.Elapsed);
        }
    }
}
