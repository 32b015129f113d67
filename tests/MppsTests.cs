/*
 * Drives the mpps commands of the start program through HostRun. The constructor points MPPS_HOME
 * at a fresh folder, loads a patient, a study and an examination from tag = value text files into
 * the Exams repository, and keeps the examination identifier parsed from the "stored Examination"
 * line. Each test then runs further commands against that exam (initial, final, import, list) and
 * checks their printed output with substring and regex matches. xUnit builds a new instance per
 * test, so every test gets its own folder. The input files and the MPPS cache share that folder,
 * which Dispose deletes, so each test starts with an empty cache.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>The MPPS jobs of the start's config: the Exams file data repository and the MPPS cache (MPPS_HOME).</summary>
    public class MppsTests : IDisposable
    {
        /// <summary>
        /// A new folder per test instance, used both as MPPS_HOME and as the place Write puts its
        /// input files.
        /// </summary>
        private readonly string home = HostRun.NewFolder();
        /// <summary>
        /// Identifier of the examination loaded by the constructor, as printed after "stored
        /// Examination"; the tests pass it back to the mpps commands.
        /// </summary>
        private readonly string exam;

        public MppsTests()
        {
            // Set before the load so that every command run afterwards uses this test's folder as
            // the MPPS cache; the variable is process-wide, so each new instance overwrites it.
            Environment.SetEnvironmentVariable("MPPS_HOME", home);
            string patient = Write("patient", "type = Patient\n0x00100010 = Doe^Jane\n0x00100020 = P100\n");
            string study = Write("study", "type = Study\n0x0020000D = 1.2.3.100\n0x00080050 = ACC100\n0x00401001 = RP100\n");
            // A slash path such as 0x00081111/0x00400253 puts the element inside an item of the
            // sequence (0008,1111); the bare-exam test shows that mpps initial fails without that
            // sequence.
            string examination = Write("exam", "type = Examination\n0x0020000D = 1.2.3.100\n0x00400275/0x00400009 = SPS100\n"
                + "0x00081111/0x00400253 = PPS100\n0x00081111/0x00400252 = IN PROGRESS\n0x00081111/0x00400244 = 20240301\n0x00081111/0x00080060 = CR\n");
            string output;
            Assert.Equal(0, HostRun.Run(out output, "mpps", "load", "Exams", patient, study, examination));
            // \S+ stops at the first whitespace, so only the identifier after "stored Examination"
            // is taken.
            exam = Regex.Match(output, "stored Examination (\\S+)").Groups[1].Value;
        }

        public void Dispose()
        {
            Directory.Delete(home, true);
        }

        /// <summary>
        /// Writes the text to name.txt in the test folder and returns the path; writing the same
        /// name twice replaces the earlier file.
        /// </summary>
        private string Write(string name, string text)
        {
            string file = Path.Combine(home, name + ".txt");
            File.WriteAllText(file, text);
            return file;
        }

        [Fact]
        public void TheInProgressMppsIsKeptAndUpdatedByTheFinalOne()
        {
            string output;
            Assert.Equal(0, HostRun.Run(out output, "mpps", "initial", "Exams", exam));
            // The UID of the created MPPS is the token after MppsCreate; the final command needs
            // it to address the same cached entry.
            string uid = Regex.Match(output, "MppsCreate (\\S+)").Groups[1].Value;
            Assert.Contains("0x00400252 IN PROGRESS", output);
            Assert.Contains("0x00100020 P100", output);   // from the patient
            // The scheduled step sequence (0040,0270) combines the accession number and requested
            // procedure ID from the study with the step ID from the exam's (0040,0275) item.
            Assert.Matches(@"0x00400270 1 item\(s\)\s+ScheduledStepAttributes\s+0x00080050 ACC100\s+0x0020000D 1.2.3.100\s+0x00400009 SPS100\s+0x00401001 RP100", output);
            // The final state names PPS100 again under (0008,1111), sets the status to COMPLETED,
            // adds an end time and one performed series UID nested under (0040,0340).
            string final = Write("final", "0x00081111/0x00400253 = PPS100\n0x00081111/0x00400252 = COMPLETED\n0x00081111/0x00400251 = 103000\n"
                + "0x00081111/0x00400340/0x0020000E = 1.2.3.100.1\n");
            Assert.Equal(0, HostRun.Run(out output, "mpps", "final", "Exams", exam, uid, final));
            Assert.Contains("MppsSetFinal " + uid, output);
            Assert.Contains("0x00400252 COMPLETED", output);
            Assert.Contains("0x0020000E 1.2.3.100.1", output);
            Assert.Equal(0, HostRun.Run(out output, "mpps", "list"));
            // Exactly one line starting with Mpps after the final shows that the final updated the
            // in-progress entry instead of adding a second one.
            Assert.Single(Regex.Matches(output, "^Mpps", RegexOptions.Multiline));
            Assert.Contains("MppsSetFinal " + uid, output);
        }

        /// <summary>An exam without a performed procedure step (0008,1111) gives no MPPS, and the cache stays empty.</summary>
        [Fact]
        public void AnExamWithoutAPerformedStepGivesNoMpps()
        {
            string output;
            // This exam has a study UID but no (0008,1111) item.
            Assert.Equal(0, HostRun.Run(out output, "mpps", "load", "Exams", Write("bare", "type = Examination\n0x0020000D = 1.2.3.101\n")));
            string bare = Regex.Match(output, "stored Examination (\\S+)").Groups[1].Value;
            // The initial command throws instead of returning a code; ThrowsAny accepts any
            // exception type.
            Exception error = Assert.ThrowsAny<Exception>(() => HostRun.Run(out output, "mpps", "initial", "Exams", bare));
            Assert.Contains("NotPresent: (0008,1111)", error.Message);
            Assert.Equal(0, HostRun.Run(out output, "mpps", "list"));
            // The failed initial left nothing in the cache, so the listing is blank.
            Assert.Equal("", output.Trim());
        }

        /// <summary>
        /// The import processor moves the MPPS embedded in a stored series into a new performed series of the exam; a
        /// second series of the same step is added to that MPPS's performed series, the same series once only.
        /// </summary>
        [Fact]
        public void TheEmbeddedMppsMovesIntoThePerformedSeries()
        {
            // Template for an imported series: {0} becomes the last UID component, and the
            // sequence 0x1001101A carries the embedded step ID PPS100 and status COMPLETED.
            string series = "type = Series\n0x0020000E = 1.2.3.100.{0}\n0x1001101A/0x00400253 = PPS100\n0x1001101A/0x00400252 = COMPLETED\n";
            string output;
            Assert.Equal(0, HostRun.Run(out output, "mpps", "import", "Exams", exam, Write("s1", string.Format(series, 1))));
            // The first import adds one PPSSeries to the exam, holding an MPPS whose (0040,0340)
            // sequence lists series 1.2.3.100.1.
            Assert.Matches(@"PPSSeries \S+\s+0x0020000E [\d.]+\s+0x00200011 1\s+0x2001106E PPSSeries\s+MPPS \S+\s+0x00400252 COMPLETED\s+0x00400253 PPS100\s+0x00400340 1 item\(s\)\s+PerformedSeries\s+0x0020000E 1.2.3.100.1", output);
            // The embedded sequence is gone from the output once its content has moved.
            Assert.DoesNotContain("0x1001101A", output);
            Assert.Equal(0, HostRun.Run(out output, "mpps", "import", "Exams", exam, Write("s2", string.Format(series, 2))));
            Assert.Matches(@"0x00400340 2 item\(s\)\s+PerformedSeries\s+0x0020000E 1.2.3.100.1\s+PerformedSeries\s+0x0020000E 1.2.3.100.2", output);
            // The second series of the same step joins the existing PPSSeries instead of creating
            // another one.
            Assert.Single(Regex.Matches(output, "^PPSSeries", RegexOptions.Multiline));
            // Importing series 1 again leaves the count at 2, because a series UID that is already
            // listed is not added twice.
            Assert.Equal(0, HostRun.Run(out output, "mpps", "import", "Exams", exam, Write("s3", string.Format(series, 1))));
            Assert.Contains("0x00400340 2 item(s)", output);
        }

        /// <summary>A series of a step whose MPPS has no performed series yet becomes that MPPS's first performed series.</summary>
        [Fact]
        public void ASeriesOfAStepWithoutPerformedSeriesBecomesItsFirst()
        {
            string output;
            // Here the MPPS for PPS101 is loaded directly, beside a PPSSeries of its own, and it
            // has no (0040,0340) sequence.
            Assert.Equal(0, HostRun.Run(out output, "mpps", "load", "Exams", Write("p101", "type = Patient\n0x00100020 = P101\n"),
                Write("s101", "type = Study\n0x0020000D = 1.2.3.101\n"), Write("e101", "type = Examination\n0x0020000D = 1.2.3.101\n"),
                Write("pps101", "type = PPSSeries\n0x0020000E = 1.2.3.101.9\n"), Write("mpps101", "type = MPPS\n0x00400253 = PPS101\n")));
            string exam101 = Regex.Match(output, "stored Examination (\\S+)").Groups[1].Value;
            Assert.Equal(0, HostRun.Run(out output, "mpps", "import", "Exams", exam101,
                Write("series101", "type = Series\n0x0020000E = 1.2.3.101.1\n0x1001101A/0x00400253 = PPS101\n")));
            Assert.Matches(@"MPPS \S+\s+0x00400253 PPS101\s+0x00400340 1 item\(s\)\s+PerformedSeries\s+0x0020000E 1.2.3.101.1", output);
        }
    }
}
