using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Export to several image formats (perform MultipleFormats) from a medium, and the copy of additional files to a
    /// medium (perform FileCopy): the writable removable medium Medium, in one folder for all tests, as the media
    /// utilities keep a removable medium's definition for the process.
    /// </summary>
    public class FormatsTests : IDisposable
    {
        private const string ImageRoid = "IMAGE+<PATIENT>PID8<STUDY>1.2.9.8<SERIES>1.2.9.8.1<IMAGE>1.2.9.8.1.1";
        private static readonly string medium = Path.Combine(Path.GetTempPath(), "conn-tests-formats-medium");
        private readonly string folder = HostRun.NewFolder();
        private readonly string export, target, extra;

        public FormatsTests()
        {
            target = medium;
            export = Path.Combine(folder, "export");
            extra = Path.Combine(folder, "extra");
            if (Directory.Exists(medium)) Directory.Delete(medium, true);
            Directory.CreateDirectory(medium);
            Directory.CreateDirectory(export);
            Directory.CreateDirectory(extra);
            Environment.SetEnvironmentVariable("EXPORT_DIR", export);
            Environment.SetEnvironmentVariable("MEDIUM_HOME", medium);
            // The DICOM file access level of the media connections starts at this folder (a setting of the whole process).
            Environment.SetEnvironmentVariable("DICOM_MEDIA_HOME", folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
            Directory.Delete(medium, true);
        }

        /// <summary>The medium with one secondary capture image and its DICOMDIR.</summary>
        private void MakeMedium()
        {
            Directory.CreateDirectory(Path.Combine(medium, "DICOM"));
            Dcmtk.Make(medium, "DICOM/IM1",
                "(0008,0016) UI [1.2.840.10008.5.1.4.1.1.7]\n(0008,0018) UI [1.2.9.8.1.1]\n(0008,0020) DA [20240101]\n" +
                "(0008,0030) TM [120000]\n(0008,0050) SH [ACC8]\n(0008,0060) CS [OT]\n(0008,0064) CS [WSD]\n(0010,0010) PN [Test^Eight]\n" +
                "(0010,0020) LO [PID8]\n(0020,000d) UI [1.2.9.8]\n(0020,000e) UI [1.2.9.8.1]\n(0020,0010) SH [1]\n(0020,0011) IS [1]\n" +
                "(0020,0013) IS [1]\n(0028,0010) US 2\n(0028,0011) US 2\n(0028,0100) US 8\n(0028,0101) US 8\n(0028,0102) US 7\n" +
                "(0028,0002) US 1\n(0028,0004) CS [MONOCHROME2]\n(0028,0103) US 0\n(7fe0,0010) OB 00\\40\\80\\ff\n", "+te");
            File.Move(Path.Combine(medium, "DICOM", "IM1.dcm"), Path.Combine(medium, "DICOM", "IM1"));
            Dcmtk.Make(medium, "DICOM/DOC1",
                "(0008,0016) UI [1.2.840.10008.5.1.4.1.1.104.1]\n(0008,0018) UI [1.2.9.9.1.1]\n(0008,0020) DA [20240101]\n" +
                "(0008,0023) DA [20240101]\n(0008,0030) TM [120000]\n(0008,0033) TM [120000]\n(0008,0050) SH [ACC9]\n(0008,0060) CS [DOC]\n" +
                "(0010,0010) PN [Test^Nine]\n(0010,0020) LO [PID9]\n(0020,000d) UI [1.2.9.9]\n(0020,000e) UI [1.2.9.9.1]\n(0020,0010) SH [1]\n" +
                "(0020,0011) IS [1]\n(0020,0013) IS [1]\n(0042,0010) ST [Report]\n(0042,0011) OB 25\\50\\44\\46\\2d\\31\n(0042,0012) LO [application/pdf]\n", "+te");
            File.Move(Path.Combine(medium, "DICOM", "DOC1.dcm"), Path.Combine(medium, "DICOM", "DOC1"));
            Dcmtk.Run("sh", "-c \"cd " + medium + " && dcmmkdir --general-purpose +r DICOM/IM1 DICOM/DOC1\"");
        }

        [Fact]
        public void MultipleFormatsExportsTheImageInEachFormatAsked()
        {
            MakeMedium();
            string inParams = HostRun.WriteFile(folder, "formats.txt", "0x30012005 = Medium\n0x30012001 = ExportFormats\n0x30012004 roid = " + ImageRoid + "\n" +
                "0x300114A8[PNG]/0x3001148A = PNG\n0x300114A8[JPEG]/0x3001148A = JPEG\n");
            string output;
            Assert.True(HostRun.Run(out output, "perform", "MultipleFormats", inParams, "60") == 0, output);
            Assert.Contains("status Success", output);
            string[] png = Directory.GetFiles(export, "*.png"), jpeg = Directory.GetFiles(export, "*.jpg");
            Assert.Single(png);
            Assert.Single(jpeg);
            // Named by the patient ID and SOP instance UID (the export formats' name tags): the patient level is pulled too.
            Assert.Equal("PID8_129811.png", Path.GetFileName(png[0]));
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, Head(png[0], 4));
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, Head(jpeg[0], 2));
        }

        [Fact]
        public void MultipleFormatsRules()
        {
            MakeMedium();
            MakeXRayImage(medium, "XA1", "PID11", 3);
            MakeXRayImage(medium, "XA2", "PID12", 1);
            Dcmtk.Run("sh", "-c \"cd " + medium + " && dcmmkdir +A DICOM/XA1 DICOM/XA2\"");
            string output;
            // Without per-format settings the objects are sorted by kind: the single-frame image goes to the default
            // format (0x300114A9), a multi-frame image of more than one frame (its count read from the image, not from
            // its DICOMDIR record) to AVI, one of one frame to JPEG, the encapsulated PDF to PDF; an accessed object of
            // another kind (the patient) is skipped: sub-status 17.
            string byKind = HostRun.WriteFile(folder, "kind.txt", "0x30012005 = Medium\n0x30012001 = ExportFormats\n0x30012004 roid = " +
                "PATIENT+<PATIENT>PID8\\PATIENT+<PATIENT>PID9\\PATIENT+<PATIENT>PID11\\PATIENT+<PATIENT>PID12\n0x300114A9 = PNG\n");
            Assert.True(HostRun.Run(out output, "perform", "MultipleFormats", byKind, "60") == 0, output);
            Assert.Contains("out 0x30011456 = 17", output);
            Assert.Single(Directory.GetFiles(export, "*.png"));
            Assert.Equal("PID11_1271111.avi", Path.GetFileName(Directory.GetFiles(export, "*.avi").Single()));
            // The transfer pulls the image with its frames below it, each frame with its own pixel data: a movie of all three.
            Assert.Equal(Enumerable.Range(0, 48).Select(i => (byte)(i * 5)), MoviePixels(Path.Combine(export, "PID11_1271111.avi")));
            Assert.Equal("PID12_1271211.jpg", Path.GetFileName(Directory.GetFiles(export, "*.jpg").Single()));
            Assert.Equal("%PDF-1", File.ReadAllText(Directory.GetFiles(export, "*.pdf").Single()));

            // A format without a sink fails that export and with it the job (code 8).
            string unknown = HostRun.WriteFile(folder, "unknown.txt", "0x30012005 = Medium\n0x30012001 = ExportFormats\n0x30012004 roid = " + ImageRoid + "\n0x300114A8[WEBP]/0x3001148A = WEBP\n");
            Assert.Equal(1, HostRun.Run(out output, "perform", "MultipleFormats", unknown, "60"));
            Assert.Contains("status Failure", output);
            Assert.Contains("out 0x3001144D = 8", output);
        }

        [Fact]
        public void FileCopyCopiesTheAdditionalFilesToTheMedium()
        {
            File.WriteAllText(Path.Combine(target, "LABEL.TXT"), "DISC1");
            File.WriteAllText(Path.Combine(extra, "readme.txt"), "read me");
            File.WriteAllText(Path.Combine(extra, "index.htm"), "<html/>");
            Directory.CreateDirectory(Path.Combine(extra, "deep"));
            File.WriteAllText(Path.Combine(extra, "deep", "two.txt"), "two");
            string inParams = HostRun.WriteFile(folder, "copy.txt", "0x30012001 = Medium\n0x30011208 = " + extra + "\n0x30011209 = *.txt\n0x3001120A = EXTRA\n");
            string output;
            Assert.True(HostRun.Run(out output, "perform", "FileCopy", inParams) == 0, output);
            Assert.Contains("status Success", output);
            Assert.Equal("read me", File.ReadAllText(Path.Combine(target, "EXTRA", "readme.txt")));
            Assert.Equal("two", File.ReadAllText(Path.Combine(target, "EXTRA", "deep", "two.txt")));
            Assert.False(File.Exists(Path.Combine(target, "EXTRA", "index.htm")));
        }

        [Fact]
        public void FileCopyFailsWithoutFilesOrWithoutMedium()
        {
            File.WriteAllText(Path.Combine(extra, "readme.txt"), "read me");
            string output;
            // An empty drive holds no medium: NO_MEDIA (21).
            string copy = HostRun.WriteFile(folder, "copy.txt", "0x30012001 = Medium\n0x30011208 = " + extra + "\n0x30011209 = *.txt\n");
            Assert.Equal(1, HostRun.Run(out output, "perform", "FileCopy", copy));
            Assert.Contains("out 0x3001144D = 21", output);

            // A source folder that is not there gives no files: OBJECT_NOT_TRANSFERRED (20), sub-status INTERNAL_ERROR (4103).
            File.WriteAllText(Path.Combine(target, "LABEL.TXT"), "DISC1");
            string missing = HostRun.WriteFile(folder, "missing.txt", "0x30012001 = Medium\n0x30011208 = " + Path.Combine(folder, "nothere") + "\n0x30011209 = *.txt\n");
            Assert.Equal(1, HostRun.Run(out output, "perform", "FileCopy", missing));
            Assert.Contains("out 0x3001144D = 20", output);
            Assert.Contains("out 0x30012015 = 4103", output);
            Assert.Single(Directory.GetFileSystemEntries(target));
        }

        /// <summary>The removable-media connection of Medium stores objects (piim-media store): the image of another medium.</summary>
        [Fact]
        public void TheMediumTakesTheObjectsOfAnotherMedium()
        {
            File.WriteAllText(Path.Combine(target, "LABEL.TXT"), "DISC1");
            string source = Path.Combine(folder, "removable");
            Directory.CreateDirectory(Path.Combine(source, "IMAGES"));
            string dump = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "Data", "media-image.dump");
            Dcmtk.Run("dump2dcm", dump + " " + Path.Combine(source, "IMAGES", "IM000001"));
            Dcmtk.Run("sh", "-c \"cd " + source + " && dcmmkdir --general-purpose +r IMAGES/IM000001\"");
            Environment.SetEnvironmentVariable("REMOVABLE_HOME", source);
            string output;
            Assert.True(HostRun.Run(out output, "piim-media", "store", "Medium", "PiimRemovable") == 0, output);
            Assert.Contains("exported 1", output);
            Assert.Contains("1.2.826.0.1.3680043.2.1125.1.1.1", Dcmtk.Run("dcmdump", Path.Combine(target, "DICOM", "IM_0001")));
            Assert.Contains("(0004,1500) CS [DICOM\\IM_0001]", Dcmtk.Run("dcmdump", Path.Combine(target, "DICOMDIR")));
        }

        /// <summary>piim-media store of a multi-frame image (its frames, told apart by their frame numbers) and another patient's image.</summary>
        [Fact]
        public void TheMediumTakesTheFramesOfAMultiFrameImage()
        {
            File.WriteAllText(Path.Combine(target, "LABEL.TXT"), "DISC1");
            string source = Path.Combine(folder, "removable");
            MakeXRayImage(source, "XA1", "PID21", 3);
            MakeXRayImage(source, "XA2", "PID22", 1);
            Dcmtk.Run("sh", "-c \"cd " + source + " && dcmmkdir --general-purpose DICOM/XA1 DICOM/XA2\"");
            Environment.SetEnvironmentVariable("REMOVABLE_HOME", source);
            string output;
            Assert.True(HostRun.Run(out output, "piim-media", "store", "Medium", "PiimRemovable") == 0, output);
            Assert.Contains("(0028,0008) IS [3]", Dcmtk.Run("dcmdump", Path.Combine(target, "DICOM", "IM_0001")));
            Assert.Equal(Dcmtk.Tail(Path.Combine(source, "DICOM", "XA1"), 48), Dcmtk.Tail(Path.Combine(target, "DICOM", "IM_0001"), 48));
            string dicomdir = Dcmtk.Run("dcmdump", Path.Combine(target, "DICOMDIR"));
            Assert.Contains("[PID21]", dicomdir);
            Assert.Contains("[PID22]", dicomdir);
        }

        /// <summary>
        /// Each multi-frame image (two patients, 3 and 2 frames of 4x4 8-bit grey) becomes a movie of its frames, one
        /// '00db' chunk a frame with that frame's pixel values (the window 128/256 keeps them as they are).
        /// </summary>
        [Fact]
        public void MultiFrameImagesBecomeMoviesOfTheirFrames()
        {
            Func<string, int, string> make = (patient, frames) => Dcmtk.Make(folder, patient, "(0008,0016) UI =XRayAngiographicImageStorage\n" +
                "(0008,0018) UI [1.2.9." + frames + ".1]\n(0010,0020) LO [" + patient + "]\n(0020,000d) UI [1.2.9." + frames + "]\n(0028,0002) US 1\n" +
                "(0028,0004) CS [MONOCHROME2]\n(0028,0008) IS [" + frames + "]\n(0028,0010) US 4\n(0028,0011) US 4\n(0028,0100) US 8\n(0028,0101) US 8\n" +
                "(0028,0102) US 7\n(0028,0103) US 0\n(0028,1050) DS [128]\n(0028,1051) DS [256]\n(7fe0,0010) OB " +
                string.Join("\\", Enumerable.Range(0, 16 * frames).Select(i => (i * 5 + frames).ToString("x2"))) + "\n", "");
            string output;
            Assert.True(HostRun.Run(out output, "export", "ExportAVI", make("PIDA", 3), make("PIDB", 2)) == 0, output);
            foreach (int frames in new[] { 3, 2 })
                Assert.Equal(Enumerable.Range(0, 16 * frames).Select(i => (byte)(i * 5 + frames)),
                    MoviePixels(Path.Combine(export, (frames == 3 ? "PIDA" : "PIDB") + "_129" + frames + "1.avi")));
        }

        /// <summary>The pixels of a movie of 4 x 4 grey frames, frame after frame: one '00db' chunk a frame.</summary>
        private static System.Collections.Generic.List<byte> MoviePixels(string file)
        {
            byte[] movie = File.ReadAllBytes(file);
            var pixels = new System.Collections.Generic.List<byte>();
            for (int at = Encoding.ASCII.GetString(movie).IndexOf("movi") + 4; Encoding.ASCII.GetString(movie, at, 4) == "00db"; at += 8 + BitConverter.ToInt32(movie, at + 4))
                for (int row = 3; row >= 0; row--)   // bottom-up rows of 24-bit pixels, grey: one byte of three
                    for (int x = 0; x < 4; x++) pixels.Add(movie[at + 8 + row * 12 + x * 3]);
            return pixels;
        }

        /// <summary>An X-ray angiographic image of the patient with the number of frames (4 x 4, 8 bit, the window 128/256 keeping the values) as DICOM/NAME of the folder.</summary>
        internal static void MakeXRayImage(string folder, string name, string patient, int frames)
        {
            Directory.CreateDirectory(Path.Combine(folder, "DICOM"));
            string uid = "1.2.7." + patient.Substring(3);
            string pixels = string.Join("\\", Enumerable.Range(0, 16 * frames).Select(i => (i * 5 % 256).ToString("x2")).ToArray());
            Dcmtk.Make(folder, "DICOM/" + name,
                "(0008,0016) UI [1.2.840.10008.5.1.4.1.1.12.1]\n(0008,0018) UI [" + uid + ".1.1]\n(0008,0020) DA [20240101]\n(0008,0030) TM [120000]\n" +
                "(0008,0050) SH [ACC]\n(0008,0060) CS [XA]\n(0010,0010) PN [Test^" + patient + "]\n(0010,0020) LO [" + patient + "]\n(0020,000d) UI [" + uid + "]\n" +
                "(0020,000e) UI [" + uid + ".1]\n(0020,0010) SH [1]\n(0020,0011) IS [1]\n(0020,0013) IS [1]\n(0028,0002) US 1\n(0028,0004) CS [MONOCHROME2]\n" +
                "(0028,0008) IS [" + frames + "]\n(0028,0010) US 4\n(0028,0011) US 4\n(0028,0100) US 8\n(0028,0101) US 8\n(0028,0102) US 7\n(0028,0103) US 0\n" +
                "(0028,1050) DS [128]\n(0028,1051) DS [256]\n(7fe0,0010) OB " + pixels + "\n", "+te");
            File.Move(Path.Combine(folder, "DICOM", name + ".dcm"), Path.Combine(folder, "DICOM", name));
        }

        private static byte[] Head(string file, int count)
        {
            var head = new byte[count];
            using (FileStream stream = File.OpenRead(file)) stream.Read(head, 0, count);
            return head;
        }
    }
}
