/*
 * Runs the start program's export, anonymize and extract jobs on one 4 x 4 CT image made by
 * dump2dcm. It checks the files the sinks write into the folder named by EXPORT_DIR. Export runs a
 * sink, requires exactly one file there and moves it out, so the output folder is empty for the
 * next run. File names, leading bytes, the AVI header and the dcmdump output of the anonymized
 * copy are compared with expected values.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Tests
{
    /// <summary>Export through the multi-format sinks of the start's config, and anonymization.</summary>
    public class ExportTests : IDisposable
    {
        /// <summary>
        /// dump2dcm takes "=CTImageStorage" as a UID name. The 16 values make 4 x 4 pixels of 12
        /// stored bits, with window center 2048 and width 4096.
        /// </summary>
        private const string CT =
            "(0008,0016) UI =CTImageStorage\n(0008,0018) UI [1.2.3.4.5.6.7.8.1]\n(0008,0060) CS [CT]\n" +
            "(0010,0010) PN [Test^Patient]\n(0010,0020) LO [PID123]\n(0020,000d) UI [1.2.3.4.5.6.7]\n(0020,000e) UI [1.2.3.4.5.6.7.8]\n" +
            "(0020,0013) IS [1]\n(0028,0002) US 1\n(0028,0004) CS [MONOCHROME2]\n(0028,0010) US 4\n(0028,0011) US 4\n" +
            "(0028,0100) US 16\n(0028,0101) US 12\n(0028,0102) US 11\n(0028,0103) US 0\n(0028,1050) DS [2048]\n(0028,1051) DS [4096]\n" +
            "(7fe0,0010) OW 0\\256\\512\\768\\1024\\1280\\1536\\1792\\2048\\2304\\2560\\2816\\3072\\3328\\3584\\4095\n";

        private readonly string folder = HostRun.NewFolder();
        private readonly string output;

        public ExportTests()
        {
            output = Path.Combine(folder, "out");
            Directory.CreateDirectory(output);
            // Set per test instance, so each test's sinks write into its own output folder.
            Environment.SetEnvironmentVariable("EXPORT_DIR", output);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private string Export(string sink, params string[] files)
        {
            string text;
            Assert.Equal(0, HostRun.Run(out text, new[] { "export", sink }.Concat(files).ToArray()));
            string[] written = Directory.GetFiles(output);
            // Exactly one file: a sink that writes none or several fails here.
            Assert.Single(written);
            string file = written[0];
            // Moving the file out empties the output folder again, so a later call in the same
            // test sees only its own file.
            File.Move(file, Path.Combine(folder, Path.GetFileName(file)));
            return Path.Combine(folder, Path.GetFileName(file));
        }

        [Theory]
        [InlineData("ExportTIFF", ".tif", "49 49 2a 00")]
        [InlineData("ExportPNG", ".png", "89 50 4e 47")]
        [InlineData("ExportJPEG", ".jpg", "ff d8 ff")]
        [InlineData("ExportGIF", ".gif", "47 49 46 38")]
        [InlineData("ExportBMP", ".bmp", "42 4d")]
        [InlineData("ExportXML", ".xml", "3c 3f 78 6d 6c")]
        [InlineData("ExportUNICODE", ".uni", "ff fe")]
        public void EachFormatHasItsStreamerAndExtension(string sink, string extension, string magic)
        {
            string file = Export(sink, Dcmtk.Make(folder, "ct", CT, ""));
            // The name is the patient ID, an underscore and the SOP instance UID without its dots:
            // 1.2.3.4.5.6.7.8.1 gives 123456781.
            Assert.Equal("PID123_123456781" + extension, Path.GetFileName(file));
            // Each hex pair becomes one byte, compared with the same number of leading bytes of
            // the file.
            byte[] expected = magic.Split(' ').Select(h => Convert.ToByte(h, 16)).ToArray();
            Assert.Equal(expected, File.ReadAllBytes(file).Take(expected.Length).ToArray());
        }

        [Fact]
        public void TheIBHSinkTakesTheImageAndWritesNoFile()
        {
            string text;
            Assert.Equal(0, HostRun.Run(out text, "export", "ExportIBH", Dcmtk.Make(folder, "ct", CT, "")));
            // The IBH sink prints no "written" line and leaves EXPORT_DIR empty.
            Assert.DoesNotContain("written", text);
            Assert.Empty(Directory.GetFiles(output));
        }

        [Fact]
        public void TextExportListsTheAttributesAndANameInUseGetsACounter()
        {
            string ct = Dcmtk.Make(folder, "ct", CT, "");
            string text;
            Assert.Equal(0, HostRun.Run(out text, "export", "ExportTEXT", ct));
            Assert.Equal(0, HostRun.Run(out text, "export", "ExportTEXT", ct));
            string[] names = Directory.GetFiles(output).Select(Path.GetFileName).OrderBy(n => n).ToArray();
            // Two runs on the same image: the second name gets "_00002" before the extension.
            Assert.Equal(new[] { "PID123_123456781.txt", "PID123_123456781_00002.txt" }, names);
            Assert.Contains("PID123", File.ReadAllText(Path.Combine(output, names[0])));
        }

        [Fact]
        public void ASeriesBecomesOneAviMovie()
        {
            string first = Dcmtk.Make(folder, "ct1", CT, "");
            // Same series with a new SOP instance UID, so two images go into the one movie.
            string second = Dcmtk.Make(folder, "ct2", CT.Replace("1.2.3.4.5.6.7.8.1]", "1.2.3.4.5.6.7.8.2]"), "");
            string movie = Export("ExportAVI", first, second);
            byte[] head = File.ReadAllBytes(movie).Take(12).ToArray();
            // A RIFF file has "RIFF" at bytes 0 to 3 and its form type, here "AVI ", at bytes 8 to
            // 11.
            Assert.Equal("RIFF", Encoding.ASCII.GetString(head, 0, 4));
            Assert.Equal("AVI ", Encoding.ASCII.GetString(head, 8, 4));
        }

        [Fact]
        public void AnonymizationReplacesIdentifiersAndUids()
        {
            string ct = Dcmtk.Make(folder, "ct", CT, "");
            string target = Path.Combine(folder, "anon.dcm");
            string text;
            Assert.Equal(0, HostRun.Run(out text, "anonymize", ct, target));
            string dump = Dcmtk.Run("dcmdump", target);
            Assert.DoesNotContain("PID123", dump);
            Assert.DoesNotContain("Test^Patient", dump);
            Assert.DoesNotContain("1.2.3.4.5.6.7.8.1]", dump);
            // The new study UID lies under the 2.25 root, the UUID-derived UID form.
            Assert.Contains("(0020,000d) UI [2.25.", dump);
            // Image attributes such as the rows stay as they were.
            Assert.Contains("(0028,0010) US 4", dump);
        }

        [Fact]
        public void AnImageWithAnEmptyStudyUidIsAnonymizedToo()
        {
            // Only the study UID is emptied; the run must still succeed and drop the patient ID.
            string ct = Dcmtk.Make(folder, "ct", CT.Replace("(0020,000d) UI [1.2.3.4.5.6.7]", "(0020,000d) UI []"), "");
            string target = Path.Combine(folder, "anon.dcm");
            string text;
            Assert.Equal(0, HostRun.Run(out text, "anonymize", ct, target));
            Assert.DoesNotContain("PID123", Dcmtk.Run("dcmdump", target));
        }

        [Fact]
        public void TagExtractionGivesJustTheRequestedTags()
        {
            string ct = Dcmtk.Make(folder, "ct", CT, "");
            string text;
            Assert.Equal(0, HostRun.Run(out text, "extract", ct, "0x00100020", "0x00080018"));
            Assert.Contains("0x00100020 PID123", text);
            Assert.Contains("0x00080018 1.2.3.4.5.6.7.8.1", text);
            // The patient name was not requested, so it is not printed.
            Assert.DoesNotContain("0x00100010", text);
        }
    }
}
