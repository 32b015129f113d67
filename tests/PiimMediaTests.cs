using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The PIIM media repositories of the start's config (piim-media): USB and mountable on the drive folders U: and M:
    /// of the working directory, removable and virtual on folders, MOD on a disk image made by tests/Data/make_mod_image.py.
    /// They run alone: the jobs set the DICOM file access level's home folder, a setting of the whole process.
    /// </summary>
    [Collection("PiimMedia")]
    public class PiimMediaTests : IDisposable
    {
        private const string Image = "IMAGE+<PATIENT>PID001<STUDY>1.2.826.0.1.3680043.2.1125.1.2<SERIES>1.2.826.0.1.3680043.2.1125.1.3<IMAGE>1.2.826.0.1.3680043.2.1125.1.1.1";
        private readonly string work = HostRun.NewFolder();
        private readonly string removable, virtualMedium;

        public PiimMediaTests()
        {
            removable = Medium(Path.Combine(work, "removable"));
            virtualMedium = Medium(Path.Combine(work, "virtual"));
            foreach (string drive in new[] { "U:", "M:" })
            {
                Medium(drive);
                Dcmtk.Run("sh", "-c \"ln -sfn " + drive + " '" + drive + "\\'\"");
            }
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "Data", "make_mod_image.py");
            Dcmtk.Run("python3", script + " " + Path.Combine(work, "PHYSICALDRIVE1.img") + " --uids");
            Environment.SetEnvironmentVariable("REMOVABLE_HOME", removable);
            Environment.SetEnvironmentVariable("PIIM_VR_HOME", virtualMedium);
            Environment.SetEnvironmentVariable("PIIM_MOD_HOME", work);
            Environment.SetEnvironmentVariable("DICOM_MEDIA_HOME", work);   // an earlier test may leave it on a deleted folder
        }

        /// <summary>A folder with one DICOM image and its DICOMDIR (dcmmkdir).</summary>
        private static string Medium(string folder)
        {
            Directory.CreateDirectory(Path.Combine(folder, "IMAGES"));
            string dump = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "Data", "media-image.dump");
            Dcmtk.Run("dump2dcm", dump + " " + Path.Combine(folder, "IMAGES", "IM000001"));
            Dcmtk.Run("sh", "-c \"cd '" + folder + "' && dcmmkdir --general-purpose +r IMAGES/IM000001\"");
            return folder;
        }

        public void Dispose()
        {
            Directory.Delete(work, true);
            Dcmtk.Run("sh", "-c \"rm -rf U: M: 'U:\\' 'M:\\' U.out\"");
        }

        [Fact]
        public void EachMediaRepositoryShowsTheObjectsOfItsMedium()
        {
            string output;
            foreach (string repository in new[] { "PiimUSB", "PiimMountable", "PiimRemovable", "PiimVirtual" })
            {
                Assert.Equal(0, HostRun.Run(out output, "piim-media", "list", repository));
                Assert.Contains("    Examination EXAMINATION+<PATIENT>PID001<STUDY>1.2.826.0.1.3680043.2.1125.1.2", output);
                Assert.Contains("        SCImage " + Image, output);
            }
            Assert.Equal(0, HostRun.Run(out output, "piim-media", "read", "PiimUSB", Image));
            Assert.Contains("0x00080016 1.2.840.10008.5.1.4.1.1.7", output);
            Assert.Contains("0x00280010 4", output);
            // Written onto an empty removable medium, the image is a DICOM file there, in its DICOMDIR.
            Directory.Delete(removable, true);
            Directory.CreateDirectory(removable);
            Assert.Equal(0, HostRun.Run(out output, "piim-media", "store", "PiimRemovable", "PiimUSB"));
            Assert.Contains("exported 1", output);
            string written = Dcmtk.Run("dcmdump", Path.Combine(removable, "DICOM", "IM_0001"));
            Assert.Contains("1.2.826.0.1.3680043.2.1125.1.1.1", written);
            Assert.Contains("(2001,0010) LO [PLATFORM PRIVATE 2001 10]", written);   // the media dictionary's private creator
            Assert.Contains("(0004,1500) CS [DICOM\\IM_0001]", Dcmtk.Run("dcmdump", Path.Combine(removable, "DICOMDIR")));
        }

        [Fact]
        public void TheTransformToDicomWritesTheImageWithTheLevelsAboveIt()
        {
            string output, written = Path.Combine(work, "dicom");
            Assert.Equal(0, HostRun.Run(out output, "piim", "transform", "PiimUSB", Image, written));
            string dump = Dcmtk.Run("dcmdump", Path.Combine(written, "1.2.826.0.1.3680043.2.1125.1.1.1.dcm"));
            Assert.Contains("(0008,0016) UI =SecondaryCaptureImageStorage", dump);
            Assert.Contains("(0028,0010) US 4", dump);
            Assert.Contains("(7fe0,0010) OB 00\\10\\20\\30\\40\\50\\60\\70\\80\\90\\a0\\b0\\c0\\d0\\e0\\f0", dump);
            // The attribute converter's DICOM form: the patient, study and series levels in the image.
            Assert.Contains("(0010,0020) LO [PID001]", dump);
            Assert.Contains("(0020,000e) UI [1.2.826.0.1.3680043.2.1125.1.3]", dump);
            Assert.Contains("(0008,0090) PN (no value available)", dump);   // the study's empty referring physician
        }

        [Fact]
        public void TheAcrNemaObjectsOfTheModDiskImageArePiimObjects()
        {
            string output;
            Assert.Equal(0, HostRun.Run(out output, "piim-media", "list", "PiimMOD"));
            Assert.Contains("volume TESTMOD1", output);
            Assert.Contains("Patient PATIENT+<PKey>9", output);
            Assert.Contains("      GeneralSeries SERIES+<OKey>1+<PKey>0\n        Image IMAGE+<OKey>1+<PKey>0\n", output.Replace("\r", ""));
            Assert.Equal(0, HostRun.Run(out output, "piim-media", "read", "PiimMOD", "IMAGE+<OKey>1+<PKey>0"));
            Assert.Contains("type SCImage IMAGE+<OKey>1+<PKey>0", output);
            Assert.Contains("0x00080018 1.2.3.4.1.2", output);
            Assert.Contains("0x00280101 12", output);
        }

        [Fact]
        public void InsertAndEjectOfAMediumAreReported()
        {
            // USB: the drive's folder goes and comes back while the job listens.
            string output = null;
            Task<int> watch = Task.Run(() => HostRun.Run(out output, "piim-media", "watch", "PiimUSB", "3"));
            Thread.Sleep(1000);
            Directory.Move("U:", "U.out");
            Thread.Sleep(700);
            Directory.Move("U.out", "U:");
            Assert.Equal(0, watch.Result);
            Assert.Contains("ejected 2\ninserted 1", output.Replace("\r", ""));
            // Removable: the media service ejects the medium (the folder moves aside) and reports it.
            Assert.Equal(0, HostRun.Run(out output, "piim-media", "eject", "PiimRemovable"));
            Assert.Contains("ejected 2", output);
            Assert.True(Directory.Exists(removable + ".ejected"));
            Directory.Delete(removable + ".ejected", true);
        }

        [Fact]
        public void APiimRoidNamesItsLevelAndTheNativeObjectAndAnImageIsALeaf()
        {
            string output;
            // The native ROID alone is no PIIM ROID.
            Exception refused = Assert.ThrowsAny<Exception>(() => HostRun.Run(out output, "piim-media", "read", "PiimUSB", Image.Substring("IMAGE+".Length)));
            Assert.Contains("is not a valid roid", refused.Message);
            // A patient is read with the levels below it, down to the image, which has none.
            Assert.Equal(0, HostRun.Run(out output, "piim-media", "read", "PiimUSB", "PATIENT+<PATIENT>PID001"));
            Assert.Contains("type Patient PATIENT+<PATIENT>PID001", output);
            string[] lines = output.Replace("\r", "").TrimEnd('\n').Split('\n');
            int image = Array.FindIndex(lines, l => l.Contains("type SCImage " + Image));
            Assert.True(image > 0);
            for (int i = image + 1; i < lines.Length; i++)
                Assert.DoesNotContain("type ", lines[i]);
        }

        /// <summary>The frames of a multi-frame image on a medium are listed below it, each with its number in its ROID.</summary>
        [Fact]
        public void TheFramesOfAMultiFrameImageAreListedWithTheirNumbers()
        {
            string medium = Path.Combine(work, "multiframe");
            FormatsTests.MakeXRayImage(medium, "IM1", "PID11", 3);
            FormatsTests.MakeXRayImage(medium, "IM2", "PID12", 1);
            Dcmtk.Run("sh", "-c \"cd " + medium + " && dcmmkdir --general-purpose +r DICOM/IM1 DICOM/IM2\"");
            Environment.SetEnvironmentVariable("REMOVABLE_HOME", medium);
            string output;
            Assert.True(HostRun.Run(out output, "piim", "query", "PiimRemovable") == 0, output);
            foreach (string frame in new[] { "1+<PATIENT>PID11", "2+<PATIENT>PID11", "3+<PATIENT>PID11", "1+<PATIENT>PID12" })
                Assert.Contains("Frame FRAME+" + frame + "<STUDY>", output);
        }

        [Fact]
        public void AMissingMediumIsReported()
        {
            string output;
            Directory.Delete("U:", true);
            Exception usb = Assert.ThrowsAny<Exception>(() => HostRun.Run(out output, "piim-media", "list", "PiimUSB"));
            Assert.Contains("No readable media on 'U:\\'", usb.Message);
            Directory.Delete(removable, true);
            Exception removed = Assert.ThrowsAny<Exception>(() => HostRun.Run(out output, "piim-media", "list", "PiimRemovable"));
            Assert.Contains("No readable media on '" + removable + "'", removed.Message);
        }
    }

    [CollectionDefinition("PiimMedia", DisableParallelization = true)]
    public class PiimMediaCollection
    {
    }
}
