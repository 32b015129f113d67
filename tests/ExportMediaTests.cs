using System;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>Export to a disc image (perform ExportToVR) from a PIIM removable medium, with the disc-store service of the start (disc-store), and the media export that burns it (media-export).</summary>
    [Collection("DICOM media home")]   // shares DICOM_MEDIA_HOME and the disc-store service with MediaTests
    public class ExportMediaTests : IDisposable
    {
        private readonly string folder = HostRun.NewFolder();
        private readonly string medium, image, burner;

        public ExportMediaTests()
        {
            medium = Path.Combine(folder, "medium");
            image = Path.Combine(folder, "image");
            burner = Path.Combine(folder, "burner");
            Environment.SetEnvironmentVariable("REMOVABLE_HOME", medium);
            Environment.SetEnvironmentVariable("DICOM_MEDIA_HOME", image);
            Environment.SetEnvironmentVariable("EXPORT_VR_HOME", Path.Combine(folder, "vr"));
            Environment.SetEnvironmentVariable("BURN_HOME", burner);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>The removable medium with images (pixel bytes of the size given, one unless told) in one series of each patient PIDn, n = 1.., and its DICOMDIR.</summary>
        private void MakeMedium(int patients, int pixelBytes, int images = 1)
        {
            Directory.CreateDirectory(Path.Combine(medium, "DICOM"));
            string pixels = Path.Combine(folder, "pixels.raw");
            File.WriteAllBytes(pixels, new byte[pixelBytes]);
            string files = "";
            for (int n = 1; n <= patients; n++)
            for (int i = 1; i <= images; i++)
            {
                Dcmtk.Make(medium, "DICOM/IM" + n + i,
                    "(0008,0016) UI [1.2.840.10008.5.1.4.1.1.7]\n(0008,0018) UI [1.2.9." + n + ".1." + i + "]\n(0008,0020) DA [20240101]\n" +
                    "(0008,0030) TM [120000]\n(0008,0050) SH [ACC7]\n(0008,0060) CS [OT]\n(0008,0064) CS [WSD]\n(0010,0010) PN [Test^P" + n + "]\n" +
                    "(0010,0020) LO [PID" + n + "]\n(0020,000d) UI [1.2.9." + n + "]\n(0020,000e) UI [1.2.9." + n + ".1]\n(0020,0010) SH [1]\n(0020,0011) IS [1]\n" +
                    "(0020,0013) IS [" + i + "]\n(0028,0010) US " + pixelBytes / 2 + "\n(0028,0011) US 2\n(0028,0100) US 8\n(0028,0101) US 8\n(0028,0102) US 7\n" +
                    "(0028,0002) US 1\n(0028,0004) CS [MONOCHROME2]\n(0028,0103) US 0\n(7fe0,0010) OB =" + pixels + "\n", "+te");
                File.Move(Path.Combine(medium, "DICOM", "IM" + n + i + ".dcm"), Path.Combine(medium, "DICOM", "IM" + n + i));
                files += " DICOM/IM" + n + i;
            }
            Dcmtk.Run("sh", "-c \"cd " + medium + " && dcmmkdir --general-purpose +r" + files + "\"");
        }

        [Fact]
        public void ExportToVRComposesTheDiscImageWithItsDicomdir()
        {
            MakeMedium(1, 4, 2);
            string output;
            Assert.Equal(0, HostRun.Run(out output, "disc-store", "ExportVR", "0"));

            string inParams = Path.Combine(folder, "export.txt");
            File.WriteAllText(inParams, "type = ExportToVRInParams\n0x30012005 = PiimRemovable\n0x30012001 = ExportVR\n0x30012004 roid = PATIENT+<PATIENT>PID1\n");
            Assert.True(HostRun.Run(out output, "perform", "ExportToVR", inParams, "60") == 0, output);
            Assert.Contains("status Success", output);
            Assert.Contains("(0004,1500) CS [DICOM\\PT000001\\ST000001\\SE000001\\IM_0001]", Dicomdir(image));
            string first = Dcmtk.Run("dcmdump", Path.Combine(image, "DICOM", "PT000001", "ST000001", "SE000001", "IM_0001"));
            Assert.Contains("1.2.9.1.1.1", first);
            // The platform's attributes go with the creator of their private block, so that the disc is read back into them.
            Assert.Contains("(2001,0010) LO [PLATFORM PRIVATE 2001 10]", first);
            // The second image of the series keeps its patient, study and series (the codec's cached parents are not emptied).
            Assert.Contains("(0004,1500) CS [DICOM\\PT000001\\ST000001\\SE000001\\IM_0002]", Dicomdir(image));
            Assert.Contains("[PID1]", Dcmtk.Run("dcmdump", Path.Combine(image, "DICOM", "PT000001", "ST000001", "SE000001", "IM_0002")));
        }

        /// <summary>Runs media-export of the patients PID1.. labelled DISC (with the answer file of that type to a hang, if any).</summary>
        private int MediaExport(int patients, string answerType, out string output)
        {
            string inParams = Path.Combine(folder, "media.txt"), answer = Path.Combine(folder, "answer.txt");
            string roids = "PATIENT+<PATIENT>PID1" + (patients > 1 ? "\\PATIENT+<PATIENT>PID2" : "");
            File.WriteAllText(inParams, "0x30012005 = PiimRemovable\n0x30012001 = Burner\n0x30012045 = DISC\n0x30012004 roid = " + roids + "\n");
            File.WriteAllText(answer, "type = " + answerType + "\n0x30012056 int32 = 1\n");
            return config == null ? HostRun.Run(out output, "media-export", inParams, "60", answer)
                : HostRun.Run(out output, "--config", config, "media-export", inParams, "60", answer);
        }

        /// <summary>The config of a run with auditing on (set by Audited while its action runs; MediaExport runs with it then).</summary>
        private string config;

        /// <summary>Runs the action with auditing on (the shipped config and the setting Audit.Enabled = true) and gives what the log wrote; the setting is off again after it.</summary>
        private string Audited(Action action)
        {
            config = Path.Combine(folder, "audit.config");
            File.WriteAllText(config, File.ReadAllText(ConnectivityHost.Program.DefaultConfigPath) + "\nwall Audit.Enabled = true\n");
            TextWriter error = Console.Error;
            var log = new StringWriter();
            Console.SetError(log);   // the log stand-in writes to standard error
            try
            {
                action();
            }
            finally
            {
                Console.SetError(error);
                Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping.Wall.Set("Audit", "Enabled", "false");
                config = null;
            }
            return log.ToString();
        }

        /// <summary>The DICOMDIR of a disc as dcmdump reads it (its file IDs as backslash-separated components).</summary>
        private static string Dicomdir(string disc)
        {
            return Dcmtk.Run("dcmdump", Path.Combine(disc, "DICOMDIR"));
        }

        [Fact]
        public void MediaExportComposesThenBurnsTheImageWithItsLabel()
        {
            MakeMedium(1, 4);
            string output;
            Assert.True(MediaExport(1, "ResumeAction", out output) == 0, output);
            Assert.Contains("status Success", output);
            Assert.DoesNotContain("hanging", output);
            Assert.Contains("1.2.9.1.1.1", Dcmtk.Run("dcmdump", Path.Combine(burner, "DICOM", "PT000001", "ST000001", "SE000001", "IM_0001")));
            Assert.Contains("PID1", Dicomdir(burner));
            Assert.Equal("DISC", File.ReadAllText(burner + ".label"));
        }

        // Two patients overflow one disc (DICOMVRAdministration.maxSizeAllowedinKB 10250, 10 MB of it kept free): the second spans
        // to the next disc; the drive holds the first then, the burn hangs (sub-status Swiching) for the next medium.
        [Fact]
        public void ASpannedExportHangsForTheNextMediumAndGoesOnWhenResumed()
        {
            MakeMedium(2, 6000);
            string output;
            Assert.True(MediaExport(2, "ResumeAction", out output) == 0, output);
            Assert.Contains("hanging, sub-status 5: resumed", output);
            Assert.Contains("status Success", output);
            string first = burner + "-DISC_1";   // the first disc, taken out of the drive
            Assert.Contains("PID1", Dicomdir(first));
            Assert.DoesNotContain("PID2", Dicomdir(first));
            Assert.Contains("PID2", Dicomdir(burner));
            Assert.DoesNotContain("PID1", Dicomdir(burner));
            Assert.Equal("DISC_2", File.ReadAllText(burner + ".label"));
        }

        [Fact]
        public void AnExportWhoseSeriesCannotBeSplitFailsWithoutWaitingForTheTimeout()
        {
            // Each patient's series (two images) is more than a disc holds, and a series is not split.
            MakeMedium(2, 6000, 2);
            string output;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            Assert.Equal(1, MediaExport(2, "ResumeAction", out output));
            Assert.True(watch.Elapsed.TotalSeconds < 30, output);
            Assert.Contains("status Failure", output);
        }

        [Fact]
        public void ABurnThatFailsEndsTheExportWithoutWaitingForTheTimeout()
        {
            MakeMedium(1, 4);
            // The burner cannot write the disc's label (a folder is in its place): the burn ends Failure after its files.
            Directory.CreateDirectory(burner + ".label");
            string output;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            Assert.Equal(1, MediaExport(1, "ResumeAction", out output));
            Assert.True(watch.Elapsed.TotalSeconds < 30, output);
            Assert.Contains("status Failure", output);
        }

        [Fact]
        public void AnAuditedExportThatFailsBeforeComposingReleasesItsResources()
        {
            MakeMedium(1, 4);
            string output = null;
            string log = Audited(delegate
            {
                // A Blu-ray disc is asked for: the drive writes CD or DVD, the export fails before it composes.
                File.WriteAllText(Path.Combine(folder, "media.txt"), "0x30012040 = BD\n0x30012005 = PiimRemovable\n0x30012001 = Burner\n0x30012045 = DISC\n0x30012004 roid = PATIENT+<PATIENT>PID1\n");
                Assert.Equal(1, HostRun.Run(out output, "--config", config, "media-export", Path.Combine(folder, "media.txt"), "60"));
            });
            Assert.Contains("status Failure", output);
            Assert.DoesNotContain("failed to release its resources", log);
        }

        [Fact]
        public void AnAuditedExportWhoseBurnIsCancelledEmptiesItsStore()
        {
            MakeMedium(2, 6000);
            string output = null;
            string log = Audited(delegate { Assert.Equal(1, MediaExport(2, "Cancel", out output)); });
            Assert.Contains("hanging, sub-status 5: cancelled", output);
            Assert.DoesNotContain("failed to release its resources", log);
            // The store of the composed image (DICOM_MEDIA_HOME) is emptied at the end, as without auditing.
            Assert.Empty(Directory.GetFileSystemEntries(image));
        }

        [Fact]
        public void ACancelOfTheHangingExportEndsItWithTheFirstDiscOnly()
        {
            MakeMedium(2, 6000);
            string output;
            Assert.Equal(1, MediaExport(2, "Cancel", out output));
            Assert.Contains("hanging, sub-status 5: cancelled", output);
            Assert.Contains("status Failure", output);
            Assert.Contains("PID1", Dicomdir(burner));
            Assert.False(Directory.Exists(Path.Combine(burner, "DICOM", "PT000002")));
            Assert.Equal("DISC_1", File.ReadAllText(burner + ".label"));
        }
    }
}
