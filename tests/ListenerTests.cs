/*
 * Tests the listen command against dcmtk tools that connect to a free port on 127.0.0.1. The
 * constructor points the device root and the SCP port at this test's folder and port through
 * environment variables, then stores one image in the DaiStar repository so that queries and moves
 * have something to find. Most tests run the listener in-process on a pool task and must see that
 * task finish within 20 s. Tests that need a process of their own go through StartListener, whose
 * output is gathered in one StringBuilder that is locked by both the event handlers and Text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    /// <summary>The DICOM listener daemons (listen DAEMON) answering findscu and movescu, and their attack throttling.</summary>
    public class ListenerTests : IDisposable
    {
        /// <summary>
        /// One folder per test instance; it holds the device root and every generated file, and
        /// Dispose deletes it.
        /// </summary>
        private readonly string folder = HostRun.NewFolder();
        /// <summary>
        /// Each instance gets its own port; it is handed to the listener through SCP_PORT and to
        /// every tool call.
        /// </summary>
        private readonly int port = Peer.FreePort();

        public ListenerTests()
        {
            // Puts the repository under the test folder, so the stored image is private to this
            // test and is removed with the folder.
            Environment.SetEnvironmentVariable("DAISTAR_ROOT", Path.Combine(folder, "device"));
            Environment.SetEnvironmentVariable("SCP_PORT", port.ToString());
            string image = Dcmtk.Make(folder, "image",
                "(0008,0016) UI [1.2.840.10008.5.1.4.1.1.7]\n(0008,0018) UI [1.2.6.1.1.1]\n(0010,0020) LO [PID6]\n" +
                "(0020,000d) UI [1.2.6.1]\n(0020,000e) UI [1.2.6.1.1]\n(0028,0010) US 2\n(0028,0011) US 2\n(0028,0100) US 16\n" +
                "(0028,0101) US 12\n(0028,0102) US 11\n(0028,0002) US 1\n(0028,0004) CS [MONOCHROME2]\n(7fe0,0010) OW 0001\\0102\\0203\\0304\n", "");
            string output;
            // The store must succeed before any listener starts, or the find tests would get empty
            // answers.
            Assert.Equal(0, HostRun.Run(out output, "repo", "store", "DaiStar", image));
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>Runs a dcmtk tool against the listener, again while the daemons are not yet listening.</summary>
        private string Call(string tool, string arguments)
        {
            // Retries only while the connection is refused, up to 40 times 200 ms (about 8 s),
            // because the daemons start in the background. Any other error escapes at once, and on
            // the 41st refusal the filter is false and the exception escapes too.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // The extra arguments go before host and port; DCMTK is the calling title and
                    // CONNHOST the called title.
                    return Dcmtk.Run(tool, "-v -aet DCMTK -aec CONNHOST " + arguments + " 127.0.0.1 " + port);
                }
                catch (Exception e) when (attempt < 40 && e.Message.Contains("refused"))
                {
                    Thread.Sleep(200);
                }
            }
        }

        [Fact]
        public void FindscuIsAnsweredFromTheListenersRepository()
        {
            string daemonOutput;
            // The daemons run in-process on a pool thread; their printed output is not checked.
            Task<int> daemons = Task.Run(() => HostRun.Run(out daemonOutput, "listen", "Listener1", "6"));
            string found = Call("findscu", "-P -k QueryRetrieveLevel=STUDY -k StudyInstanceUID -k PatientID=PID6");
            string none = Call("findscu", "-P -k QueryRetrieveLevel=STUDY -k StudyInstanceUID -k PatientID=OTHER");
            Assert.True(daemons.Wait(20000));
            Assert.Contains("(0020,000d) UI [1.2.6.1", found);
            Assert.Contains("Received Final Find Response (Success)", found);
            // The search starts at the first "Find Response" so that the verbose echo of the
            // request, which lists the empty (0020,000d) key, is skipped. If that text were
            // missing, IndexOf would give -1 and Substring would throw.
            Assert.DoesNotContain("(0020,000d)", none.Substring(none.IndexOf("Find Response", StringComparison.Ordinal)));
        }

        [Fact]
        public void StudyRootFindscuIsAnsweredWithoutAPatientKey()
        {
            string daemonOutput;
            Task<int> daemons = Task.Run(() => HostRun.Run(out daemonOutput, "listen", "Listener1", "6"));
            // -S asks at study root; PatientID is sent empty as a return key, so PID6 must come
            // from the listener's answer.
            string found = Call("findscu", "-S -k QueryRetrieveLevel=STUDY -k StudyInstanceUID -k PatientID");
            Assert.True(daemons.Wait(20000));
            Assert.Contains("(0010,0020) LO [PID6]", found);
            Assert.Contains("(0020,000d) UI [1.2.6.1", found);
            Assert.Contains("Received Final Find Response (Success)", found);
        }

        [Fact]
        public void MovescuHasTheListenerSendTheStudyToTheDestination()
        {
            string received = Path.Combine(folder, "received");
            Directory.CreateDirectory(received);
            // storescp writes received objects into received; it is disposed only after the move
            // has finished.
            using (var storescp = new Peer("storescp", p => "-od " + received + " " + p, folder))
            {
                // Must be set before the daemons start, as they read it for the move destination's
                // port.
                Environment.SetEnvironmentVariable("STORESCP_PORT", storescp.Port.ToString());
                string daemonOutput;
                Task<int> daemons = Task.Run(() => HostRun.Run(out daemonOutput, "listen", "Listener1", "6"));
                // -aem names STORESCP as the move destination.
                string moved = Call("movescu", "-P -aem STORESCP -k QueryRetrieveLevel=STUDY -k PatientID=PID6 -k StudyInstanceUID=1.2.6.1");
                Assert.True(daemons.Wait(20000));
                Assert.Contains("Received Final Move Response (Success)", moved);
            }
            // The stored pixel data, as OW (16 bits allocated).
            Assert.Contains("(7fe0,0010) OW 0001\\0102\\0203\\0304", Dcmtk.Run("dcmdump", Path.Combine(received, "SC.1.2.6.1.1.1")));
        }

        [Fact]
        public void StorescuOfAPrivateAttributeTheDictionariesDoNotKnowIsStoredWithIt()
        {
            string dump = "(0008,0016) UI [1.2.840.10008.5.1.4.1.1.7]\n(0008,0018) UI [1.2.6.2.1.1]\n(0009,0010) LO [SOME VENDOR]\n" +
                "(0009,1001) LO [x]\n(0010,0020) LO [PID7]\n(0020,000d) UI [1.2.6.2]\n(0020,000e) UI [1.2.6.2.1]\n";
            // The two dumps differ only in SOP instance UID, so they are stored as two separate
            // images.
            string first = Dcmtk.Make(folder, "first", dump, ""), second = Dcmtk.Make(folder, "second", dump.Replace("1.2.6.2.1.1", "1.2.6.2.1.2"), "");
            string daemonOutput, output;
            Task<int> daemons = Task.Run(() => HostRun.Run(out daemonOutput, "listen", "Listener1", "6"));
            // Used only to wait until the daemons listen; the storescu calls after it do not
            // retry.
            Call("echoscu", "");
            // In explicit VR it keeps its VR (LO); in implicit VR it comes as UN, held as bytes.
            Assert.Contains("Store Response (Success)", Dcmtk.Run("storescu", "-v -aet DCMTK -aec CONNHOST 127.0.0.1 " + port + " " + first));
            Assert.Contains("Store Response (Success)", Dcmtk.Run("storescu", "-v -xi -aet DCMTK -aec CONNHOST 127.0.0.1 " + port + " " + second));
            Assert.True(daemons.Wait(20000));
            Assert.Equal(0, HostRun.Run(out output, "repo", "access", "DaiStar", "<PATIENT>PID7<STUDY>1.2.6.2<SERIES>1.2.6.2.1<IMAGE>1.2.6.2.1.1"));
            Assert.Contains("0x0009A001 x", output);
            Assert.Equal(0, HostRun.Run(out output, "repo", "access", "DaiStar", "<PATIENT>PID7<STUDY>1.2.6.2<SERIES>1.2.6.2.1<IMAGE>1.2.6.2.1.2"));
            // Received as UN, the value is kept as bytes, so it is shown starting with 120, the
            // byte of 'x'.
            Assert.Contains("0x0009A001 120", output);
        }

        [Fact]
        public void EachCStoreOfAnAssociationIsAnsweredOnceAndNothingIsSentAfterItsEnd()
        {
            var files = new string[4];
            // i % 2 splits the four files into two patients and studies: f0 and f2 go to PIDS0 and
            // study 1.2.6.3.0, f1 and f3 to PIDS1 and study 1.2.6.3.1.
            for (int i = 0; i < 4; i++)
                files[i] = Dcmtk.Make(folder, "f" + i, "(0008,0016) UI [1.2.840.10008.5.1.4.1.1.7]\n(0008,0018) UI [1.2.6.3." + i + "]\n" +
                    "(0010,0020) LO [PIDS" + i % 2 + "]\n(0020,000d) UI [1.2.6.3." + i % 2 + "]\n(0020,000e) UI [1.2.6.3." + i % 2 + ".1]\n", "");
            TextWriter error = Console.Error;
            var log = new StringWriter();
            // Restored in finally so that a failed assertion does not leave later tests writing
            // into this log.
            Console.SetError(log);   // the log stand-in writes to standard error
            try
            {
                string daemonOutput;
                Task<int> daemons = Task.Run(() => HostRun.Run(out daemonOutput, "listen", "Listener1", "6"));
                Call("echoscu", "");
                // Each association carries two files, i and i + 1, so exactly two store responses
                // are expected per run.
                for (int i = 0; i < 4; i += 2)
                {
                    string stored = Dcmtk.Run("storescu", "-v -aet DCMTK -aec CONNHOST 127.0.0.1 " + port + " " + files[i] + " " + files[i + 1]);
                    Assert.Equal(2, Regex.Matches(stored, "Received Store Response").Count);
                }
                Assert.True(daemons.Wait(20000));
            }
            finally
            {
                Console.SetError(error);
            }
            Assert.DoesNotContain("Unable to send the Response", log.ToString());
            string output;
            Assert.Equal(0, HostRun.Run(out output, "repo", "list", "DaiStar"));
            for (int i = 0; i < 4; i++)
                Assert.Contains("<PATIENT>PIDS" + i % 2 + "<STUDY>1.2.6.3." + i % 2 + "<SERIES>1.2.6.3." + i % 2 + ".1<IMAGE>1.2.6.3." + i + " ", output);
        }

        /// <summary>An association from echoscu that waits 3 s for the answer; its output, whether it succeeded or not.</summary>
        private string Echo()
        {
            // Association and network timeouts of 3 s; a failed run returns the exception message
            // in place of output.
            try { return Dcmtk.Run("echoscu", "-to 3 -ta 3 -aet DCMTK -aec CONNHOST 127.0.0.1 " + port); }
            catch (Exception failed) { return failed.Message; }   // its message holds the tool's output
        }

        /// <summary>The start as its own process listening with Listener1 (its arguments after it), its output into log.</summary>
        private static Process StartListener(string arguments, StringBuilder log, Action<ProcessStartInfo> settings)
        {
            // The arguments are appended as they are, so a non-empty value must start with a
            // space, as " --no-nodes" does.
            var start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConnectivityHost.exe") + " listen Listener1" + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Applied before Process.Start so that environment settings reach the child process.
            settings(start);
            Process listener = Process.Start(start);
            // The handlers run on other threads, hence the lock on log, shared with Text.
            listener.OutputDataReceived += (s, e) => { if (e.Data != null) lock (log) log.AppendLine(e.Data); };
            listener.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (log) log.AppendLine(e.Data); };
            listener.BeginOutputReadLine();
            listener.BeginErrorReadLine();
            // Waits up to 100 × 100 ms = 10 s for "listening"; it returns the process even if that
            // text never appears.
            for (int i = 0; i < 100 && !Text(log).Contains("listening"); i++) Thread.Sleep(100);
            return listener;
        }

        [Fact]
        public void AConnectionDroppedWithoutAReleaseLeavesTheListenerAnsweringTheNextEcho()
        {
            // Its own process: an exception that escapes a thread ends the process.
            var log = new StringBuilder();
            using (Process listener = StartListener("", log, start => { }))
            {
                // echoscu ended (SIGTERM) while it repeats its echoes drops the connection without a release.
                try { Dcmtk.Run("timeout", "2 echoscu --repeat 100000 -aet DCMTK -aec CONNHOST 127.0.0.1 " + port); }
                catch (Exception) { }
                Assert.Contains("Received Echo Response (Success)", Call("echoscu", ""));
                // Closing standard input stops the listener, and it is expected to exit with code
                // 0.
                listener.StandardInput.Close();
                Assert.True(listener.WaitForExit(20000));
                Assert.Equal(0, listener.ExitCode);
            }
            Assert.DoesNotContain("FATAL", Text(log));
        }

        /// <summary>Standard input already at its end: the daemons stop before their accept began, and the start ends cleanly.</summary>
        [Fact]
        public void ListenWithoutStandardInputStopsAtOnce()
        {
            string host = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConnectivityHost.exe");
            // /dev/null puts standard input at its end from the start.
            Assert.Contains("stopped", Dcmtk.Run("sh", "-c \"mono " + host + " listen Listener1 < /dev/null\""));
        }

        [Fact]
        public void ListenFailsOnAPortThatAnotherProgramListensOn()
        {
            // Takes the port on loopback first; the listener must then throw an IOException, or a
            // type derived from it, out of Run.
            var other = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port);
            other.Start();
            try
            {
                string output;
                Assert.ThrowsAny<IOException>(() => HostRun.Run(out output, "listen", "Listener1", "1"));
            }
            finally
            {
                // Frees the port even when the assertion fails.
                other.Stop();
            }
        }

        [Fact]
        public void QuickConnectionsOfAnUnconfiguredCallerAreDelayedThenDroppedUntilTheAttackDataIsReset()
        {
            // The start as its own process: the throttling settings are read once per process. Knowing no other node, the
            // listener takes 127.0.0.1 for an unconfigured caller: 2 connections pass, up to 3 are delayed, up to 4 wait
            // and switch safe mode on; later ones are dropped until 3.6 s (0.001 h) pass without one.
            var log = new StringBuilder();
            using (Process listener = StartListener(" --no-nodes", log, start =>
            {
                // Worked limits: 2 connections pass, up to 3 are delayed, 4 switch safe mode on;
                // 0.05 minutes is 3 s and 0.001 h is 3.6 s. LISTENER_LOG makes the counters appear
                // in log for the checks at the end.
                start.EnvironmentVariables["DOS_ALLOW_CONNECTIONS"] = "2";
                start.EnvironmentVariables["DOS_DELAYED_CONNECTIONS"] = "3";
                start.EnvironmentVariables["DOS_SAFE_MODE_LIMIT"] = "4";
                start.EnvironmentVariables["DOS_SAFE_MODE_MINUTES"] = "0.05";
                start.EnvironmentVariables["DOS_RESET_HOURS"] = "0.001";
                start.EnvironmentVariables["DOS_LIST_RESET_HOURS"] = "0.001";
                start.EnvironmentVariables["LISTENER_LOG"] = "on";
            }))
            {
                // Each association is answered (rejected: the calling AE title is no configured node) until the limit.
                for (int i = 1; i <= 4; i++)
                    Assert.Contains("Calling AE Title Not Recognized", Echo());
                // The fifth gets no answer at all; 4 s later (past the reset time) one is answered again.
                Stopwatch sinceFifth = Stopwatch.StartNew();
                // The fifth gets no rejection text; Echo returns the tool's failure message
                // instead.
                Assert.DoesNotContain("Association Rejected", Echo());
                // Tops up to 4 s after the fifth started, past the 3.6 s reset; Math.Max avoids a
                // negative sleep if that echo took longer.
                Thread.Sleep(Math.Max(0, 4000 - (int)sinceFifth.ElapsedMilliseconds));
                Assert.Contains("Calling AE Title Not Recognized", Echo());
                listener.StandardInput.Close();
                Assert.True(listener.WaitForExit(20000));
            }
            string text = Text(log);
            // The first connection logs a count of 1 with no gap and no timeout.
            Assert.Contains("numberOfAttackAttempts : 1 avgAttackTimeGap : 0 timeOut : 0", text);
            Assert.NotEqual("0", Regex.Match(text, "numberOfAttackAttempts : 2 .* timeOut : (\\d+)").Groups[1].Value);
            Assert.Contains("SafeMode tunred ON", text);
            // After the reset the count starts again.
            Assert.Equal(2, Regex.Matches(text, "numberOfAttackAttempts : 1 ").Count);
        }

        private static string Text(StringBuilder log)
        {
            // Locks the same object as the output handlers, so the read never overlaps an append.
            lock (log) return log.ToString();
        }
    }
}
