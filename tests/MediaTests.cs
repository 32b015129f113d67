/*
 * Exercises the Media, Mirror and VR repositories of the host's shipped config against folders of
 * DICOM files built with dump2dcm and dcmmkdir, and checks results through dcmdump output and the
 * host's printed text. The constructor gives each test a medium holding one image and a DICOMDIR,
 * and points DICOM_MEDIA_HOME at it; tests that need another folder overwrite that process-wide
 * variable. Dump builds dump2dcm text for a synthetic instance, and Make hands that text to
 * Dcmtk.Make and deletes the leftover text file. Most runs go through HostRun; two tests create
 * repositories through Factory after loading the config.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;

namespace Tests
{
    /// <summary>The DICOM media repository of the start's config on a folder with a DICOMDIR made by dcmtk's dcmmkdir.</summary>
    [Collection("DICOM media home")]   // shares DICOM_MEDIA_HOME with CdHelperTests: not run at the same time
    public class MediaTests : IDisposable
    {
        /// <summary>
        /// A fresh temporary folder per test instance, deleted in Dispose; it serves as the Media
        /// repository's medium.
        /// </summary>
        private readonly string medium = HostRun.NewFolder();

        public MediaTests()
        {
            Directory.CreateDirectory(Path.Combine(medium, "IMAGES"));
            // The dump file is read from a Data folder three levels above the test binaries'
            // directory.
            string dump = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "Data", "media-image.dump");
            Dcmtk.Run("dump2dcm", dump + " " + Path.Combine(medium, "IMAGES", "IM000001"));
            // dcmmkdir runs inside the medium so the DICOMDIR's referenced file IDs are relative,
            // such as IMAGES\IM000001.
            Dcmtk.Run("sh", "-c \"cd " + medium + " && dcmmkdir --general-purpose +r IMAGES/IM000001\"");
            // Set only after the DICOMDIR exists. Tests that point it elsewhere rely on the next
            // test's constructor to set it back.
            Environment.SetEnvironmentVariable("DICOM_MEDIA_HOME", medium);
        }

        public void Dispose()
        {
            Directory.Delete(medium, true);
        }

        [Fact]
        public void TheDicomdirRecordsAreBrowsedAndTheImageIsRead()
        {
            string output;
            // Records are printed with their type and key path, and an image record also with
            // "ref" and its file ID.
            Assert.Equal(0, HostRun.Run(out output, "repo", "list", "Media"));
            Assert.Contains("PATIENT <PATIENT>PID001", output);
            Assert.Contains("<SERIES>1.2.826.0.1.3680043.2.1125.1.3<IMAGE>1.2.826.0.1.3680043.2.1125.1.1.1 ref IMAGES\\IM000001", output);
            // Here access takes the full file path, while the Mirror test passes a file ID
            // relative to its home folder.
            Assert.Equal(0, HostRun.Run(out output, "repo", "access", "Media", Path.Combine(medium, "IMAGES", "IM000001")));
            Assert.Contains("type IMAGE", output);
            Assert.Contains("0x00100010 Doe^John", output);
            Assert.Contains("0x00280010 4", output);
        }

        /// <summary>A dump2dcm text of an instance of a SOP class (UIDs below 1.2.826.0.1.3680043.2.1125.7), with extra elements and size bytes of pixel data.</summary>
        private static string Dump(string sopClass, string patient, int series, int instance, string extra, int size)
        {
            // Sets the transfer syntax so dump2dcm writes explicit little endian.
            var dump = new StringBuilder("(0002,0010) UI =LittleEndianExplicit\n");
            // UIDs are derived from the patient ID's length, not its text. For example, PID002 (6
            // characters) with series 1 and instance 1 gives SOP instance ...1125.7.6.1.1, study
            // ...7.6 and series ...7.6.1, so two patients whose IDs have the same length share a
            // study UID.
            dump.Append("(0008,0016) UI [" + sopClass + "]\n(0008,0018) UI [1.2.826.0.1.3680043.2.1125.7." + patient.Length + "." + series + "." + instance + "]\n");
            dump.Append("(0008,0020) DA [20240101]\n(0008,0030) TM [120000]\n(0008,0050) SH [ACC1]\n(0008,0023) DA [20240101]\n(0008,0033) TM [120000]\n(0008,0060) CS [OT]\n");
            dump.Append("(0010,0010) PN [" + patient + "^Test]\n(0010,0020) LO [" + patient + "]\n(0020,000d) UI [1.2.826.0.1.3680043.2.1125.7." + patient.Length + "]\n");
            dump.Append("(0020,000e) UI [1.2.826.0.1.3680043.2.1125.7." + patient.Length + "." + series + "]\n(0020,0010) SH [S1]\n(0020,0011) IS [" + series + "]\n(0020,0013) IS [" + instance + "]\n");
            dump.Append(extra);
            // With size 0 no pixel module is added, as for the non-image SOP classes. Otherwise
            // the image is 64 columns wide and size/64 rows high, so 4096 bytes gives 64 x 64,
            // with pixel values counting 0 to 255 and wrapping.
            if (size > 0)
                dump.Append("(0028,0002) US 1\n(0028,0004) CS [MONOCHROME2]\n(0028,0010) US " + size / 64 + "\n(0028,0011) US 64\n(0028,0100) US 8\n(0028,0101) US 8\n(0028,0102) US 7\n(0028,0103) US 0\n(7fe0,0010) OB "
                    + string.Join("\\", Enumerable.Range(0, size).Select(i => (i % 256).ToString("x2"))) + "\n");
            return dump.ToString();
        }

        private string Make(string folder, string name, string dump)
        {
            Directory.CreateDirectory(folder);
            // The extra option is passed straight through. The returned path ends in .dcm, as the
            // generated file IDs such as A\IM1.dcm show.
            string file = Dcmtk.Make(folder, name, dump, "+l 40000");
            // The leftover dump text next to the output is removed so the folder holds only the
            // DICOM file.
            File.Delete(Path.Combine(folder, name + ".txt"));
            return file;
        }

        /// <summary>
        /// Secondary capture image storage, which gets an IMAGE record.
        /// </summary>
        private const string SecondaryCapture = "1.2.840.10008.5.1.4.1.1.7";

        [Fact]
        public void StoredObjectsAreListedInTheRewrittenDicomdir()
        {
            string file = Make(HostRun.NewFolder(), "new", Dump(SecondaryCapture, "PID002", 1, 1, "", 64));
            string output;
            // The store copies the file onto the medium as DICOM\IM_0001 and prints its key path;
            // the study and series UIDs carry the 7.6 that comes from PID002's length.
            Assert.Equal(0, HostRun.Run(out output, "media", "store", "Media", file));
            Assert.Equal("stored <PATIENT>PID002<STUDY>1.2.826.0.1.3680043.2.1125.7.6<SERIES>1.2.826.0.1.3680043.2.1125.7.6.1<IMAGE>1.2.826.0.1.3680043.2.1125.7.6.1.1", output.Trim());
            string dicomdir = Dcmtk.Run("dcmdump", Path.Combine(medium, "DICOMDIR"));
            // The rewritten DICOMDIR still holds the original patient next to the new one.
            Assert.Contains("(0010,0020) LO [PID001]", dicomdir);
            Assert.Contains("(0010,0020) LO [PID002]", dicomdir);
            // The exact dcmdump line, length 14 with 2 values, shows the file ID is stored as two
            // components.
            Assert.Contains("(0004,1500) CS [DICOM\\IM_0001]                          #  14, 2 ReferencedFileID", dicomdir);
            Assert.True(File.Exists(Path.Combine(medium, "DICOM", "IM_0001")));
            Assert.Equal(0, HostRun.Run(out output, "repo", "list", "Media"));
            Assert.Contains("PATIENT <PATIENT>PID002", output);
            // dcmmkdir reads the rewritten DICOMDIR and finds the new file's record in it.
            Assert.Contains("file DICOM/IM_0001: directory record for this SOP instance already exists",
                Dcmtk.Run("sh", "-c \"cd " + medium + " && dcmmkdir +A --general-purpose DICOM/IM_0001\""));
        }

        /// <summary>After a rewrite, each offset of the DICOMDIR (root first and last, next record, lower level) is that of a record.</summary>
        [Fact]
        public void DicomdirOffsetsPointAtTheRecordsAfterARewrite()
        {
            string folder = HostRun.NewFolder();
            // Same patient with series numbers 1 and 2: one patient and one study holding two
            // series of one image each.
            string[] files = { Make(folder, "a", Dump(SecondaryCapture, "PID002", 1, 1, "", 64)), Make(folder, "b", Dump(SecondaryCapture, "PID002", 2, 1, "", 64)) };
            string output;
            Assert.Equal(0, HostRun.Run(out output, "media", "store", "Media", files[0], files[1]));
            string dicomdir = Dcmtk.Run("dcmdump", Path.Combine(medium, "DICOMDIR"));
            // The records (offset, type, text) as dcmdump lists them.
            var records = Regex.Matches(dicomdir, @"Directory Record"" (\w+)[^\n]*\n\s+#  offset=\$(\d+)(.*?)\(fffe,e00d\)", RegexOptions.Singleline).Cast<Match>()
                .Select(m => new { Type = m.Groups[1].Value, Offset = m.Groups[2].Value, Text = m.Groups[3].Value }).ToList();
            Assert.Equal(10, records.Count);   // PID001: patient, study, series, image; PID002: patient, study, two series with an image each
            // Matches every offset link: root first and last once each, and each record's next and
            // lower-level offset, all of which dcmdump prints as "up N".
            MatchCollection offsets = Regex.Matches(dicomdir, @"\((0004,1200|0004,1202|0004,1400|0004,1420)\) up (\d+)");
            // Two root offsets plus two per record: 2 + 2 x 10 = 22.
            Assert.Equal(2 + 2 * records.Count, offsets.Count);
            foreach (Match offset in offsets)
                Assert.True(offset.Groups[2].Value == "0" || records.Any(r => r.Offset == offset.Groups[2].Value), offset.Value);
            // The second patient is the last record of the root and the next one after the first patient; its two
            // series follow each other.
            var second = records.Single(r => r.Type == "PATIENT" && r.Text.Contains("[PID002]"));
            // The trailing space keeps an offset such as 123 from matching inside 1234.
            Assert.Contains("(0004,1202) up " + second.Offset + " ", dicomdir);
            Assert.Contains("(0004,1400) up " + second.Offset + " ", records.Single(r => r.Type == "PATIENT" && r.Text.Contains("[PID001]")).Text);
            // ".7.6." picks PID002's series, whose UIDs come from its six-character ID.
            var series = records.Where(r => r.Type == "SERIES" && r.Text.Contains(".7.6.")).ToList();
            Assert.Equal(2, series.Count);
            // The first series' next-record link points at the second, in the order dcmdump lists
            // them.
            Assert.Contains("(0004,1400) up " + series[1].Offset + " ", series[0].Text);
        }

        [Fact]
        public void ADicomdirIsGeneratedAndExtended()
        {
            string folder = HostRun.NewFolder();
            Make(Path.Combine(folder, "A"), "IM1", Dump(SecondaryCapture, "PID003", 1, 1, "", 64));
            // Redirecting DICOM_MEDIA_HOME makes generate build a DICOMDIR in this new folder and
            // leaves the constructor's medium alone.
            Environment.SetEnvironmentVariable("DICOM_MEDIA_HOME", folder);
            string output;
            Assert.Equal(0, HostRun.Run(out output, "media", "generate", "Media"));
            string dicomdir = Dcmtk.Run("dcmdump", Path.Combine(folder, "DICOMDIR"));
            Assert.Contains("(0004,1500) CS [A\\IM1.dcm]", dicomdir);
            Make(Path.Combine(folder, "B"), "IM2", Dump(SecondaryCapture, "PID003", 1, 2, "", 64));
            // extend adds the files under B, and the DICOMDIR still lists A's file as well.
            Assert.Equal(0, HostRun.Run(out output, "media", "extend", "Media", Path.Combine(folder, "B")));
            dicomdir = Dcmtk.Run("dcmdump", Path.Combine(folder, "DICOMDIR"));
            Assert.Contains("(0004,1500) CS [A\\IM1.dcm]", dicomdir);
            Assert.Contains("(0004,1500) CS [B\\IM2.dcm]", dicomdir);
            // Both instances have PID003 and so the same study UID, so the extended DICOMDIR holds
            // a single PATIENT record.
            Assert.Single(Regex.Matches(dicomdir, @"CS \[PATIENT\]").Cast<Match>());
            Directory.Delete(folder, true);
        }

        /// <summary>The record type of an instance follows its SOP class; a SOP class without one is not stored.</summary>
        [Fact]
        public void RecordTypesFollowTheSopClass()
        {
            string folder = HostRun.NewFolder();
            Make(folder, "IM", Dump(SecondaryCapture, "PID004", 1, 1, "", 64));
            // A presentation state without pixel data (size 0), carrying the content label, date
            // and time elements.
            Make(folder, "PR", Dump("1.2.840.10008.5.1.4.1.1.11.1", "PID004", 2, 1, "(0070,0080) CS [LABEL]\n(0070,0082) DA [20240101]\n(0070,0083) TM [120000]\n", 0));
            // A structured report with completion and verification flags and a concept name code
            // sequence.
            Make(folder, "SR", Dump("1.2.840.10008.5.1.4.1.1.88.11", "PID004", 3, 1, "(0040,a491) CS [COMPLETE]\n(0040,a493) CS [UNVERIFIED]\n"
                + "(0040,a043) SQ (Sequence with explicit length #=1)\n(fffe,e000) na (Item with explicit length #=1)\n(0008,0100) SH [11528-7]\n(fffe,e00d) na (ItemDelimitationItem)\n(fffe,e0dd) na (SequenceDelimitationItem)\n", 0));
            // An encapsulated PDF with its MIME type and no pixel data.
            Make(folder, "PDF", Dump("1.2.840.10008.5.1.4.1.1.104.1", "PID004", 4, 1, "(0042,0012) LO [application/pdf]\n", 0));
            Environment.SetEnvironmentVariable("DICOM_MEDIA_HOME", folder);
            string output;
            Assert.Equal(0, HostRun.Run(out output, "media", "generate", "Media"));
            string dicomdir = Dcmtk.Run("dcmdump", Path.Combine(folder, "DICOMDIR"));
            foreach (string record in new[] { "IMAGE\"  refFileID=\"IM.dcm", "PRESENTATION\"  refFileID=\"PR.dcm", "SR DOCUMENT\"  refFileID=\"SR.dcm", "ENCAP DOC\"  refFileID=\"PDF.dcm" })
                Assert.Matches("Directory Record\" " + record.Split('"')[0] + @" #=\d+\s+# u/l, 1 Item\s+#  offset=\$\d+" + record.Substring(record.IndexOf('"') + 1), dicomdir);
            // Type-specific elements from the instances are copied into their records.
            Assert.Contains("(0070,0080) CS [LABEL]", dicomdir);
            Assert.Contains("(0040,a491) CS [COMPLETE]", dicomdir);
            Assert.Contains("(0042,0012) LO [application/pdf]", dicomdir);
            // A SOP class under the test UID root that has no DICOMDIR record type.
            string unknown = Make(HostRun.NewFolder(), "unknown", Dump("1.2.826.0.1.3680043.2.1125.99", "PID004", 5, 1, "", 0));
            // This refusal comes out of Program.Run as an exception, not as a return code.
            Exception error = Assert.ThrowsAny<Exception>(() => HostRun.Run(out output, "media", "store", "Media", unknown));
            Assert.Contains("No DICOMDIR record info for SOPClass 1.2.826.0.1.3680043.2.1125.99", error.Message);
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// A media repository whose target platform (context object 0x30011025, as a PIIM repository passes it down) is
        /// MARS takes duplicate SOP instances; a repository connected after it in the same process still refuses one.
        /// </summary>
        [Fact]
        public void AMarsRepositoryLeavesOtherRepositoriesRefusingDuplicates()
        {
            string mars = HostRun.NewFolder();
            Environment.SetEnvironmentVariable("DICOM_MEDIA_HOME", mars);
            // Loading the config registers the repository definitions, so Factory can create Media
            // in this process.
            ConnectivityHost.HostConfig.Load(ConnectivityHost.Program.DefaultConfigPath);
            IDataRepository repository = Factory.CreateIDataRepository("Media");
            ((IContextAccess)repository)[0x30011025u] = "MARS";
            // Only connecting and closing is done with the MARS setting; no store goes through
            // that repository.
            repository.ConnectToRepository().CloseRepositoryConnection();
            // The next store targets the constructor's medium, whose DICOMDIR already lists
            // IM000001, so storing that same file is a duplicate.
            Environment.SetEnvironmentVariable("DICOM_MEDIA_HOME", medium);
            string output;
            Exception error = Assert.ThrowsAny<Exception>(() => HostRun.Run(out output, "media", "store", "Media", Path.Combine(medium, "IMAGES", "IM000001")));
            Assert.Contains("Already present in data repository: SOP Instance 1.2.826.0.1.3680043.2.1125.1.1.1", error.Message);
            Directory.Delete(mars, true);
        }

        [Fact]
        public void AMissingMediumIsNotWritten()
        {
            string file = Make(HostRun.NewFolder(), "new", Dump(SecondaryCapture, "PID002", 1, 1, "", 64));
            // A subfolder that does not exist.
            Environment.SetEnvironmentVariable("DICOM_MEDIA_HOME", Path.Combine(medium, "absent"));
            string output;
            Exception error = Assert.ThrowsAny<Exception>(() => HostRun.Run(out output, "media", "store", "Media", file));
            Assert.Contains("No readable media", error.Message);
            // The store fails with "No readable media" and does not create the missing folder.
            Assert.False(Directory.Exists(Path.Combine(medium, "absent")));
        }

        /// <summary>
        /// The read-only medium Mirror (device MediaDevice): its DICOMDIR lies in the mirror folder, its files below the
        /// home folder; the repository jobs read through the device, which refuses a store (4100).
        /// </summary>
        [Fact]
        public void TheMirroredMediumIsReadAndNotWritten()
        {
            string home = HostRun.NewFolder(), mirror = HostRun.NewFolder();
            // Make's output is renamed without .dcm, so the file IDs become A\IM1 and B\IM2.
            File.Move(Make(Path.Combine(home, "A"), "IM1", Dump(SecondaryCapture, "PID006", 1, 1, "", 64)), Path.Combine(home, "A", "IM1"));
            File.Move(Make(Path.Combine(home, "B"), "IM2", Dump(SecondaryCapture, "PID0007", 1, 1, "", 64)), Path.Combine(home, "B", "IM2"));
            // dcmmkdir runs in the home folder to get relative IDs, then the DICOMDIR is moved to
            // the mirror folder, leaving home with just the two files.
            Dcmtk.Run("sh", "-c \"cd " + home + " && dcmmkdir --general-purpose +r A/IM1 B/IM2 && mv DICOMDIR " + mirror + "\"");
            Environment.SetEnvironmentVariable("MIRROR_HOME", home);
            Environment.SetEnvironmentVariable("MIRROR_DIR", mirror);
            string output;
            Assert.Equal(0, HostRun.Run(out output, "repo", "list", "Mirror"));
            Assert.Contains("PATIENT <PATIENT>PID006", output);
            // PID0007 has seven characters, hence the .7.7 in its UIDs.
            Assert.Contains("<SERIES>1.2.826.0.1.3680043.2.1125.7.7.1<IMAGE>1.2.826.0.1.3680043.2.1125.7.7.1.1 ref B\\IM2", output);
            // Here access takes a file ID relative to the home folder.
            Assert.Equal(0, HostRun.Run(out output, "repo", "access", "Mirror", "B\\IM2"));
            Assert.Contains("0x00100020 PID0007", output);
            string file = Make(HostRun.NewFolder(), "new", Dump(SecondaryCapture, "PID08", 1, 1, "", 64));
            Exception error = Assert.ThrowsAny<Exception>(() => HostRun.Run(out output, "media", "store", "Mirror", file));
            // The refusal arrives wrapped in other exceptions; the loop walks InnerException down
            // to the FailException with error code 4100.
            while (!(error is Zentevik.EvvaVex.Public.Exceptions.FailException) || ((Zentevik.EvvaVex.Public.Exceptions.FailException)error).ErrorCode != 4100)
                error = error.InnerException;
            Assert.Equal("Write not supported on this media", error.Message);
            // The refused store added nothing to the home folder.
            Assert.Equal(2, Directory.GetFiles(home, "*", SearchOption.AllDirectories).Length);   // A/IM1, B/IM2
            Directory.Delete(home, true);
            Directory.Delete(mirror, true);
        }

        /// <summary>
        /// A CD image of the config's VR repository (limit 10250 KB, of which 10 MB are kept free: 10 KB of objects): the
        /// second patient spans to the next medium; each medium has the viewer files and a DICOMDIR of its own patient.
        /// </summary>
        [Fact]
        public void TheDiscImageSpansToTheNextMediumWhenFull()
        {
            string home = HostRun.NewFolder(), viewer = Path.Combine(home, "viewer"), discs = Path.Combine(home, "discs");
            Directory.CreateDirectory(Path.Combine(home, "medium"));
            Directory.CreateDirectory(viewer);
            File.WriteAllText(Path.Combine(viewer, "index.htm"), "<html>viewer</html>");
            Environment.SetEnvironmentVariable("VR_HOME", home);
            Environment.SetEnvironmentVariable("DICOM_VIEWER_DIR", viewer);
            // The arguments are the job, the VR repository, the output folder for the disc images,
            // and then the input files.
            var args = new List<string> { "media", "vr", "VR", discs };
            // Two patients, PAX and PBX, with two images of 4096 pixel bytes each; all four cannot
            // share the roughly 10 KB kept for objects.
            foreach (string patient in new[] { "PA", "PB" })
                for (int i = 1; i <= 2; i++)
                    args.Add(Make(Path.Combine(home, "in"), patient + i, Dump(SecondaryCapture, patient + "X", 1, i, "", 4096)));
            string output;
            Assert.Equal(0, HostRun.Run(out output, args.ToArray()));
            // DISC1 is written when the medium fills, and DISC2 at the end for the last medium.
            Assert.Contains("medium full: written " + Path.Combine(discs, "DISC1"), output);
            Assert.Contains("last medium: written " + Path.Combine(discs, "DISC2"), output);
            for (int disc = 1; disc <= 2; disc++)
            {
                string root = Path.Combine(discs, "DISC" + disc);
                Assert.True(File.Exists(Path.Combine(root, "VIEWER", "index.htm")));
                string dicomdir = Dcmtk.Run("dcmdump", Path.Combine(root, "DICOMDIR"));
                // Each DICOMDIR lists only its own patient: PAX on DISC1 and PBX on DISC2.
                Assert.Contains("(0010,0020) LO [" + (disc == 1 ? "PAX" : "PBX") + "]", dicomdir);
                Assert.Single(Regex.Matches(dicomdir, @"CS \[PATIENT\]").Cast<Match>());
                // The patient folder number follows the disc, PT000001 on DISC1 and PT000002 on
                // DISC2, while study and series folders start at 000001 on each.
                string folder = "DICOM\\PT00000" + disc + "\\ST000001\\SE000001\\";
                Assert.Contains("(0004,1500) CS [" + folder + "IM_0001]", dicomdir);
                Assert.Contains("(0004,1500) CS [" + folder + "IM_0002]", dicomdir);
                // The file ID's backslashes become slashes for the file-system check.
                Assert.True(File.Exists(Path.Combine(root, folder.Replace('\\', '/') + "IM_0002")));
            }
            Directory.Delete(home, true);
        }

        /// <summary>
        /// A CD image of the VR repository closed after its medium got full while the full medium is still there (its
        /// listener only takes note, as the export's composer does): the close brings the spanned patient back onto the
        /// medium and rewrites the DICOMDIR with it.
        /// </summary>
        [Fact]
        public void ADiscImageClosedBeforeTheFullMediumIsTakenBringsTheSpannedPatientBack()
        {
            string home = HostRun.NewFolder(), disc = Path.Combine(home, "medium");
            Directory.CreateDirectory(disc);
            Environment.SetEnvironmentVariable("VR_HOME", home);
            ConnectivityHost.HostConfig config = ConnectivityHost.HostConfig.Load(ConnectivityHost.Program.DefaultConfigPath);
            IDataObject definition = config.Repository("VR");
            // Starts DiscStoreService with the VR definition's 0x30011E06 value as its first
            // argument, and with the medium and overflow folders.
            Zentevik.EvvaVex.Services.DiscStoreService.Start(DAIUtil.GetUInt32Value(definition, 0x30011E06u).ToString(),
                new Dictionary<string, string> { { "VRMedium", disc }, { "VROverflow", Path.Combine(home, "overflow") } });
            Directory.CreateDirectory(Path.Combine(home, "overflow"));
            Wall.Set("DICOMFileAccessLevelBundle", "dicomHomeDir", disc);
            IDataRepositoryConnection connection = Factory.CreateIDataRepository("VR").ConnectToRepository();
            ((IInParamsConfiguration)connection).InParamsData = new DataObject("DEFAULT");
            int full = 0;
            ((IMediaFullEvent)connection).MediaFull += delegate(object sender) { full++; };
            foreach (string name in new[] { "PA1", "PA2", "PB1" })
            {
                // PA1 and PA2 give patient PAX instances 1 and 2, and PB1 gives PBX instance 1;
                // name[2] - '0' turns the digit into the instance number.
                string file = Make(Path.Combine(home, "in"), name, Dump(SecondaryCapture, name.Substring(0, 2) + "X", 1, name[2] - '0', "", 4096));
                var dicomFile = new DICOMFileConnection();
                dicomFile.DICOMHomeDir = Path.GetDirectoryName(file);
                var meta = (IDataObjectModify)DataItemsFactoryUtil.CreateDataObject(null, DAIDictionaryUtil.DICOMDictionary, "DICOM");
                var dataSet = (IDataObjectModify)DataItemsFactoryUtil.CreateDataObject(null, DAIDictionaryUtil.DICOMDictionary, "DICOM");
                // Each file is read from its own folder into a meta object and a data set, and
                // only the data set is stored.
                dicomFile.ReadDataObject(file, meta, dataSet);
                IPersistentDataObject stored;
                ((IDataStore)connection).StoreObject(dataSet, null, out stored);
            }
            // The medium reported full exactly once across the three stores.
            Assert.Equal(1, full);
            // Closing while the full medium is still present brings the spanned patient back onto
            // it.
            connection.CloseRepositoryConnection();
            string dicomdir = Dcmtk.Run("dcmdump", Path.Combine(disc, "DICOMDIR"));
            Assert.Contains("(0010,0020) LO [PAX]", dicomdir);
            Assert.Contains("(0010,0020) LO [PBX]", dicomdir);
            // Nothing is left in the overflow folder after the close.
            Assert.Empty(Directory.GetFiles(Path.Combine(home, "overflow"), "*", SearchOption.AllDirectories));
            Directory.Delete(home, true);
        }

        /// <summary>A full medium holding one series only cannot be split: the store fails.</summary>
        [Fact]
        public void AFullMediumWithOneSeriesIsNotSplit()
        {
            string home = HostRun.NewFolder();
            Directory.CreateDirectory(Path.Combine(home, "medium"));
            Environment.SetEnvironmentVariable("VR_HOME", home);
            var args = new List<string> { "media", "vr", "VR", Path.Combine(home, "discs") };
            for (int i = 1; i <= 3; i++)
                args.Add(Make(Path.Combine(home, "in"), "IM" + i, Dump(SecondaryCapture, "PC", 1, i, "", 4096)));
            string output;
            Exception error = Assert.ThrowsAny<Exception>(() => HostRun.Run(out output, args.ToArray()));
            Assert.Contains("Splitting below Series level is not supported", error.Message);
            // The failure happens before any disc image folder is created.
            Assert.False(Directory.Exists(Path.Combine(home, "discs")));
            Directory.Delete(home, true);
        }
    }
}
