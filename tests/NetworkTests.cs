/*
 * Exercises the host program's DICOM network jobs (echo, store, find, move, worklist find, its own
 * SCP and the listener daemons) against dcmtk command-line peers and against the program's own SCP
 * on loopback. Each test gets a fresh folder that Dispose deletes recursively. Peers are started
 * through Peer with a callback that turns the chosen port into the tool's arguments, and that port
 * reaches the host's config through a process-wide environment variable set before HostRun.Run is
 * called. Where the program itself serves, HostRun.Run runs on a background task while the client
 * retries until the listener accepts, then the task's exit code and captured output are checked.
 */
using System;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>The DICOM network SCU jobs of the start program against dcmtk's storescp on 127.0.0.1.</summary>
    public class NetworkTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for every test, so each test gets its own folder
        /// here.
        /// </summary>
        private readonly string folder = HostRun.NewFolder();

        public void Dispose()
        {
            // Runs after the using blocks inside the test have disposed their peers; the recursive
            // delete removes received files, peer configs and databases.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Starts storescp with the given extra options, storing received objects under
        /// folder/received, and publishes its port as STORESCP_PORT. The caller owns the returned
        /// peer and must dispose it to stop storescp.
        /// </summary>
        private Peer StoreScp(string options)
        {
            string received = Path.Combine(folder, "received");
            Directory.CreateDirectory(received);
            // The lambda gets the port Peer picked, so with options "--refuse" and port 12345 the
            // arguments become "--refuse -od <folder>/received 12345".
            var peer = new Peer("storescp", port => options + " -od " + received + " " + port, folder);
            // Must be set before HostRun.Run so that the config's StoreSCP entry resolves to this
            // port; being process-wide, it cannot be shared by tests running at once.
            Environment.SetEnvironmentVariable("STORESCP_PORT", peer.Port.ToString());
            return peer;
        }

        [Fact]
        public void EchoVerifiesTheNode()
        {
            using (StoreScp(""))
            {
                string output;
                // Exit code 0 means the job succeeded; the output line checked next carries the
                // C-ECHO status storescp answered with.
                Assert.Equal(0, HostRun.Run(out output, "network", "echo", "StoreSCP"));
                Assert.Contains("echo verified status 0", output);
            }
        }

        [Fact]
        public void StoreSendsEachFileAndThePeerWritesThem()
        {
            // Dcmtk.Make builds a DICOM file from dump-style text; the SOP class is given by name
            // and the SOP instance UID later names the file storescp writes.
            string first = Dcmtk.Make(folder, "first", "(0008,0016) UI =CTImageStorage\n(0008,0018) UI [1.2.3.9.1]\n(0010,0020) LO [P1]\n", "");
            string second = Dcmtk.Make(folder, "second", "(0008,0016) UI =MRImageStorage\n(0008,0018) UI [1.2.3.9.2]\n(0010,0020) LO [P1]\n", "");
            using (StoreScp(""))
            {
                string output;
                // The peer is only disposed when this block ends, so the received folder is
                // inspected after storescp has stopped.
                Assert.Equal(0, HostRun.Run(out output, "network", "store", "StoreSCP", first, second));
            }
            string received = Path.Combine(folder, "received");
            // storescp names each file by a modality prefix and the SOP instance UID, so
            // CT.1.2.3.9.1 is the first file; dumping it shows the patient ID arrived intact.
            Assert.Contains("(0010,0020) LO [P1]", Dcmtk.Run("dcmdump", Path.Combine(received, "CT.1.2.3.9.1")));
            Assert.True(File.Exists(Path.Combine(received, "MR.1.2.3.9.2")));
        }

        [Fact]
        public void TheProjectsOwnScpAnswersEchoscuAndTheProjectsOwnScu()
        {
            // The same check runs twice: first with dcmtk's echoscu as client, then with the
            // host's own echo job against the OwnSCP repository.
            foreach (bool ownScu in new[] { false, true })
            {
                // A fresh port each round, because each echo-scp run serves a single association
                // and then exits.
                int port = Peer.FreePort();
                string scpOutput = null;
                // The SCP runs on a thread-pool task; scpOutput is filled through the closure and
                // is read only after Wait succeeds.
                var scp = System.Threading.Tasks.Task.Run(() => HostRun.Run(out scpOutput, "network", "echo-scp", port.ToString()));
                // The SCP serves one association: wait until it listens by retrying while the connection is refused.
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        if (ownScu)
                        {
                            // Set inside the retry loop so every attempt points the config's
                            // OwnSCP entry at this round's port.
                            Environment.SetEnvironmentVariable("OWNSCP_PORT", port.ToString());
                            string output;
                            Assert.Equal(0, HostRun.Run(out output, "network", "echo", "OwnSCP"));
                        }
                        else
                        {
                            // CONNHOST is the called AE title this SCP accepts; the second half of
                            // the test shows another title is rejected.
                            Dcmtk.Run("echoscu", "-aec CONNHOST 127.0.0.1 " + port);
                        }
                        break;
                    }
                    catch (Exception e) when (attempt < 50 && !scp.IsCompleted && (e is System.Net.Sockets.SocketException || e.ToString().Contains("refused")))
                    {
                        // The filter retries only while attempts remain (at most 50, about 10 s at
                        // 200 ms), the SCP task is still running and the failure looks like a
                        // refused connection; any other exception, or a refusal after the SCP
                        // exited, propagates and fails the test.
                        System.Threading.Thread.Sleep(200);
                    }
                }
                // The SCP must exit within 20 s with code 0, and its count of answered requests
                // shows exactly one C-ECHO was served.
                Assert.True(scp.Wait(20000));
                Assert.Equal(0, scp.Result);
                Assert.Contains("answered 1 C-ECHO request(s)", scpOutput);
            }
            // Another called AE title is rejected, as this node's SCP rejects it.
            int otherPort = Peer.FreePort();
            // rejected starts empty so the loop condition's Contains call works before the first
            // attempt.
            string otherOutput = null, rejected = "";
            var other = System.Threading.Tasks.Task.Run(() => HostRun.Run(out otherOutput, "network", "echo-scp", otherPort.ToString()));
            // Stops once echoscu's error message mentions a rejection, the SCP task ends, or 50
            // attempts pass; a refused connection during startup also lands in the catch, but its
            // message lacks "Rejected", so trying continues.
            for (int attempt = 0; attempt < 50 && !other.IsCompleted && !rejected.Contains("Rejected"); attempt++)
            {
                try { Dcmtk.Run("echoscu", "-aec OTHER 127.0.0.1 " + otherPort); }
                catch (Exception e) { rejected = e.Message; System.Threading.Thread.Sleep(200); }
            }
            Assert.True(other.Wait(20000));
            // Exit code 1 shows the SCP run counts the rejected association as a failure.
            Assert.Equal(1, other.Result);
            Assert.Contains("Called AE Title Not Recognized", rejected);
        }

        [Fact]
        public void FindAtStudyLevelThroughTheNetworkRepositoryListsTheArchivesStudiesAndMoveSendsOne()
        {
            // The storage area of dcmqrscp's single AE, QRSCP, as named in the config written
            // below.
            string db = Path.Combine(folder, "db");
            Directory.CreateDirectory(db);
            string cfg = Path.Combine(folder, "qr.cfg");
            // The destination is created first so its port is known when the archive's config is
            // written; the nested usings dispose the archive before it.
            using (var destination = StoreScp(""))
            using (var archive = new Peer("dcmqrscp", port =>
            {
                // The config is written inside the callback because the port is only known there;
                // the host table maps the AE STORESCP to destination.Port so a C-MOVE to STORESCP
                // reaches storescp.
                File.WriteAllText(cfg, "NetworkTCPPort = " + port + "\nMaxPDUSize = 16384\nMaxAssociations = 16\n" +
                    "HostTable BEGIN\ndest = (STORESCP, 127.0.0.1, " + destination.Port + ")\nHostTable END\nVendorTable BEGIN\nVendorTable END\n" +
                    "AETable BEGIN\nQRSCP " + db + " RW (200, 1024mb) ANY\nAETable END\n");
                return "-c " + cfg;
            }, folder))
            {
                string first = Dcmtk.Make(folder, "first", "(0008,0016) UI =CTImageStorage\n(0008,0018) UI [1.2.3.9.1]\n(0010,0010) PN [Doe^John]\n(0010,0020) LO [P1]\n(0020,000d) UI [1.2.3.9]\n(0020,000e) UI [1.2.3.9.0]\n", "");
                string second = Dcmtk.Make(folder, "second", "(0008,0016) UI =CTImageStorage\n(0008,0018) UI [1.2.3.8.1]\n(0010,0010) PN [Roe^Jane]\n(0010,0020) LO [P2]\n(0020,000d) UI [1.2.3.8]\n(0020,000e) UI [1.2.3.8.0]\n", "");
                // Both studies are loaded into the archive with dcmtk's storescu, so what the
                // host's find reports comes from the archive alone.
                Dcmtk.Run("storescu", "-aec QRSCP 127.0.0.1 " + archive.Port + " " + first + " " + second);
                Environment.SetEnvironmentVariable("QRSCP_PORT", archive.Port.ToString());
                string output;
                // The QRSCP repository's port comes from QRSCP_PORT, set just above.
                Assert.Equal(0, HostRun.Run(out output, "network", "find", "QRSCP", "STUDY"));
                Assert.Contains("found 2", output);
                // Carriage returns are stripped so the check on the line end holds for either
                // newline form.
                Assert.Contains("0x0020000D 1.2.3.9\n", output.Replace("\r", ""));
                Assert.Contains("0x0020000D 1.2.3.8\n", output.Replace("\r", ""));
                // The result line carries the study's identifier in the host's ROID form, patient
                // then study, which is the form the move below takes.
                Assert.Contains("result STUDY <PATIENT>P1<STUDY>1.2.3.9", output);
                // An unknown query level escapes HostRun.Run as an ArgumentException rather than
                // coming back as an exit code.
                Assert.Throws<ArgumentException>(() => HostRun.Run(out output, "network", "find", "QRSCP", "BOGUS"));
                Assert.Equal(0, HostRun.Run(out output, "network", "move", "QRSCP", "<PATIENT>P1<STUDY>1.2.3.9", "STORESCP"));
                Assert.Contains("moved True", output);
            }
            Assert.True(File.Exists(Path.Combine(folder, "received", "CT.1.2.3.9.1")));
            Assert.False(File.Exists(Path.Combine(folder, "received", "CT.1.2.3.8.1")));
        }

        [Fact]
        public void WorklistQueryThroughTheWorklistRepositoryReturnsTheScheduledItem()
        {
            string worklists = Path.Combine(folder, "worklists");
            // wlmscpfs serves worklist files from a subfolder named after the called AE title, so
            // this folder must match the WLMSCP AE the host calls, and it needs the lockfile
            // there.
            Directory.CreateDirectory(Path.Combine(worklists, "WLMSCP"));
            File.WriteAllText(Path.Combine(worklists, "WLMSCP", "lockfile"), "");
            // Resolved three directory levels above the test binaries' base directory.
            string dump = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "Data", "worklist.dump");
            // dump2dcm turns the text dump into the item.wl file that wlmscpfs answers with.
            Dcmtk.Run("dump2dcm", dump + " " + Path.Combine(worklists, "WLMSCP", "item.wl"));
            using (var worklist = new Peer("wlmscpfs", port => "-dfp " + worklists + " " + port, folder))
            {
                Environment.SetEnvironmentVariable("WLMSCP_PORT", worklist.Port.ToString());
                string output;
                // The last argument is FindWorklist where the query/retrieve finds pass a level
                // such as STUDY.
                Assert.Equal(0, HostRun.Run(out output, "network", "find", "WLMSCP", "FindWorklist"));
                Assert.Contains("found 1", output);
                Assert.Contains("0x00100010 Doe^John", output);
                Assert.Contains("0x00401001 RP001", output);
                // The Scheduled Procedure Step Sequence's item, below it.
                Assert.Contains("  0x00400100 1 item(s)\n    0x00080060 CT\n", output.Replace("\r", ""));
                Assert.Contains("    0x00400009 SPS001\n", output.Replace("\r", ""));
            }
        }

        /// <summary>Runs the start's SCP for one association while the client (a dcmtk tool) talks to it.</summary>
        private string ServeOneAssociation(string kept, Func<int, string> client)
        {
            // The port is free when picked and reaches the host's config through SCP_PORT before
            // the scp job starts.
            int port = Peer.FreePort();
            Environment.SetEnvironmentVariable("SCP_PORT", port.ToString());
            string scpOutput = null;
            // The scp job serves one association and exits, keeping what it stores in the kept
            // folder, so each call covers exactly one client run.
            var scp = System.Threading.Tasks.Task.Run(() => HostRun.Run(out scpOutput, "network", "scp", "SCP", kept));
            string clientOutput = null;
            // Loops until the client returns output; refused connections while the SCP is still
            // starting are retried up to 50 times, any other failure propagates.
            for (int attempt = 0; clientOutput == null; attempt++)
            {
                try
                {
                    clientOutput = client(port);
                }
                catch (Exception e) when (attempt < 50 && !scp.IsCompleted && e.Message.Contains("refused"))
                {
                    System.Threading.Thread.Sleep(200);
                }
            }
            Assert.True(scp.Wait(20000));
            Assert.Equal(0, scp.Result);
            // Both outputs joined so callers can assert on the SCP's log and the client's output
            // together.
            return scpOutput + clientOutput;
        }

        [Fact]
        public void TheScpConnectionKeepsStoredObjectsAndAnswersFindWithTheMatchingOnes()
        {
            string kept = Path.Combine(folder, "kept");
            string file = Dcmtk.Make(folder, "image", "(0008,0016) UI =CTImageStorage\n(0008,0018) UI [1.2.3.7.1]\n(0010,0020) LO [P7]\n(0020,000d) UI [1.2.3.7]\n(0020,000e) UI [1.2.3.7.0]\n", "");
            string second = Dcmtk.Make(folder, "second", "(0008,0016) UI =CTImageStorage\n(0008,0018) UI [1.2.3.7.2]\n(0010,0020) LO [P7]\n(0020,000d) UI [1.2.3.7]\n(0020,000e) UI [1.2.3.7.0]\n", "");
            // First association: storescu sends both images, and the SCP writes each to kept as
            // its SOP instance UID plus .dcm.
            string output = ServeOneAssociation(kept, port => Dcmtk.Run("storescu", "-aet DCMTK -aec CONNHOST 127.0.0.1 " + port + " " + file + " " + second));
            Assert.Contains("stored 1.2.3.7.1", output);
            Assert.Contains("(0010,0020) LO [P7]", Dcmtk.Run("dcmdump", Path.Combine(kept, "1.2.3.7.1.dcm")));
            // A new SCP run over the same kept folder answers the study-level query for P7, which
            // shows what was kept persists between runs.
            output = ServeOneAssociation(kept, port => Dcmtk.Run("findscu", "-S -aet DCMTK -aec CONNHOST -k QueryRetrieveLevel=STUDY -k PatientID=P7 -k StudyInstanceUID 127.0.0.1 " + port));
            Assert.Contains("find FindStudyRoot_STUDY: 1 match(es)", output);   // one study of two images
            // A patient ID with nothing kept gives zero matches, so the find filters on the key
            // rather than returning everything kept.
            output = ServeOneAssociation(kept, port => Dcmtk.Run("findscu", "-S -aet DCMTK -aec CONNHOST -k QueryRetrieveLevel=STUDY -k PatientID=OTHER 127.0.0.1 " + port));
            Assert.Contains("find FindStudyRoot_STUDY: 0 match(es)", output);
        }

        [Fact]
        public void TheListenerDaemonsAnswerEchoscu()
        {
            int port = Peer.FreePort();
            // Set before the listen job starts so Listener1 binds to this port.
            Environment.SetEnvironmentVariable("SCP_PORT", port.ToString());
            string daemonOutput = null;
            // The listen job runs on a background task and must end by itself within the 20 s
            // waited below.
            var daemons = System.Threading.Tasks.Task.Run(() => HostRun.Run(out daemonOutput, "listen", "Listener1", "6"));
            string echo = null;
            // Retries only refused connections, at most 40 times at 200 ms; any other failure
            // propagates.
            for (int attempt = 0; echo == null; attempt++)
            {
                try
                {
                    // --repeat 2 sends two C-ECHOs over one association, and -v makes echoscu
                    // print each response, which the count below relies on.
                    echo = Dcmtk.Run("echoscu", "-v --repeat 2 -aet DCMTK -aec CONNHOST 127.0.0.1 " + port);
                }
                catch (Exception e) when (attempt < 40 && e.Message.Contains("refused"))
                {
                    System.Threading.Thread.Sleep(200);
                }
            }
            // Both echoes of the one association are answered.
            Assert.Equal(2, echo.Split(new[] { "Received Echo Response (Success)" }, StringSplitOptions.None).Length - 1);
            Assert.True(daemons.Wait(20000));
            Assert.Contains("stopped", daemonOutput);
        }

        [Fact]
        public void ARefusedAssociationFailsTheJob()
        {
            // --refuse makes storescp refuse associations, so the echo job throws instead of
            // returning an exit code.
            using (StoreScp("--refuse"))
            {
                string output;
                Assert.ThrowsAny<Exception>(() => HostRun.Run(out output, "network", "echo", "StoreSCP"));
            }
        }

        /// <summary>A TLS peer (storescp +tls) whose certificate is self-signed is not trusted while no TLS setting allows it.</summary>
        [Fact]
        public void ATlsPeerWithASelfSignedCertificateIsNotTrusted()
        {
            string peerKey = Path.Combine(folder, "peer.key"), peerCert = Path.Combine(folder, "peer.pem");
            string clientKey = Path.Combine(folder, "client.key"), clientCert = Path.Combine(folder, "client.pem"), client = Path.Combine(folder, "client.p12");
            // A self-signed peer certificate, CN localhost, valid for one day.
            Dcmtk.Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout " + peerKey + " -out " + peerCert + " -days 1 -subj /CN=localhost");
            Dcmtk.Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout " + clientKey + " -out " + clientCert + " -days 1 -subj /CN=CONNHOST");
            // The client key and certificate go into a PKCS#12 file with an empty password and
            // PBE-SHA1-3DES encryption, for the TLS setting written into the config below to load.
            Dcmtk.Run("openssl", "pkcs12 -export -inkey " + clientKey + " -in " + clientCert + " -out " + client +
                " -passout pass: -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
            // storescp takes its TLS key and certificate after +tls, and -ic makes it discard what
            // it receives.
            using (var peer = new Peer("storescp", port => "+tls " + peerKey + " " + peerCert + " -ic " + port, folder))
            {
                // The shipped config with a peer that the network repository reaches over TLS (certificate, encryption).
                string config = HostRun.WriteFile(folder, "tls.config", File.ReadAllText(ConnectivityHost.Program.DefaultConfigPath) +
                    "\nrepository TlsSCP\n  0x30011004 = DORLELIO_DICOM_SCU\n  0x30011028 = STORESCP\n  0x30011029 = " + peer.Port +
                    "\n  0x30011030 = 127.0.0.1\n  0x300172B0 = " + client + "\n  0x300172B1 = TRUE\nend\n");
                string output;
                // --config replaces the shipped config with the written one; the message check
                // makes sure the job fails for the certificate and not for another reason such as
                // an unreachable port.
                Exception e = Assert.ThrowsAny<Exception>(() => HostRun.Run(out output, "--config", config, "network", "find", "TlsSCP", "STUDY"));
                Assert.Contains("Authentication failed", e.Message);
            }
        }
    }
}
