/*
 * Drives the start program's convert-normalized job on DICOM files built by dump2dcm from the dump
 * texts held in constants. It checks the printed tree of normalized levels, attribute lines and
 * bulk-data lines. The --extract runs and the direct DICOMExtractor and DICOMReadWriteStream calls
 * check that every byte read is copied unchanged and that bulk data is reported by its byte
 * position. Each test gets its own folder from HostRun.NewFolder, which Dispose removes, and the
 * constructor loads the default config before any run.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.IO;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Tests
{
    /// <summary>
    /// The DICOM converter job of the start program (convert-normalized, also through the DICOM extractor), and the rules of
    /// the read-write stream the DICOM extractor reads with (every byte read is copied on; bulk data is placed by its position in the copy).
    /// </summary>
    public class ConverterTests : IDisposable
    {
        /// <summary>
        /// Patient ID, study UID and series UID shared by both dumps, so either image type prints
        /// the same Patient, Study and Series values.
        /// </summary>
        private const string Patient =
            "(0010,0010) PN [Doe^John]\n(0010,0020) LO [PID1]\n(0020,000d) UI [1.2.3.4.5.1]\n(0020,000e) UI [1.2.3.4.5.2]\n";

        /// <summary>
        /// A 2 x 2 CT image with 16 bits allocated: four OW values give 8 bytes of pixel data, the
        /// last element of the file. A referenced-image sequence with undefined length and
        /// delimitation items comes before the patient block.
        /// </summary>
        private const string CT =
            "(0008,0016) UI [1.2.840.10008.5.1.4.1.1.2]\n(0008,0018) UI [1.2.3.4.5.6.1]\n(0008,0020) DA [20240102]\n(0008,0060) CS [CT]\n" +
            "(0008,1140) SQ (Sequence with undefined length #=1)\n(fffe,e000) na (Item with undefined length #=1)\n" +
            "(0008,1155) UI [1.2.3.4.6]\n(fffe,e00d) na (ItemDelimitationItem)\n(fffe,e0dd) na (SequenceDelimitationItem)\n" +
            Patient + "(0028,0002) US 1\n(0028,0004) CS [MONOCHROME2]\n(0028,0010) US 2\n(0028,0011) US 2\n" +
            "(0028,0100) US 16\n(0028,0101) US 16\n(0028,0102) US 15\n(0028,0103) US 0\n(7fe0,0010) OW 1\\2\\3\\4\n";

        /// <summary>
        /// Three frames of 2 x 2 pixels at 8 bits: 3 x 4 = 12 OB bytes, matching NumberOfFrames 3.
        /// </summary>
        private const string XA =
            "(0008,0016) UI [1.2.840.10008.5.1.4.1.1.12.1]\n(0008,0018) UI [1.2.3.4.5.6.2]\n(0008,0060) CS [XA]\n" + Patient +
            "(0028,0002) US 1\n(0028,0004) CS [MONOCHROME2]\n(0028,0008) IS [3]\n(0028,0010) US 2\n(0028,0011) US 2\n" +
            "(0028,0100) US 8\n(0028,0101) US 8\n(0028,0102) US 7\n(0028,0103) US 0\n(7fe0,0010) OB 1\\2\\3\\4\\5\\6\\7\\8\\9\\10\\11\\12\n";

        /// <summary>
        /// Group in the upper 16 bits and element in the lower, so (7FE0,0010) becomes 0x7FE00010,
        /// the form the printed attribute lines use.
        /// </summary>
        private const uint PixelDataTag = 0x7FE00010u;
        /// <summary>
        /// The RLE Lossless transfer syntax UID, matching the files that dcmcrle writes.
        /// </summary>
        private const string RLE = "1.2.840.10008.1.2.5";

        private readonly string folder = HostRun.NewFolder();

        public ConverterTests()
        {
            // The start's own wiring: its config's broker registrations.
            ConnectivityHost.HostConfig.Load(ConnectivityHost.Program.DefaultConfigPath);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private static string[] ConvertNormalized(params string[] fileAndMode)
        {
            string output;
            // Fails the test unless the run returns 0; the printed text comes back through the out
            // parameter.
            Assert.Equal(0, HostRun.Run(out output, new[] { "convert-normalized" }.Concat(fileAndMode).ToArray()));
            // Splits on '\n' and strips each trailing '\r', so the line comparisons also hold for
            // CRLF output.
            return output.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
        }

        [Fact]
        public void ConvertNormalizedPrintsEachLevelUnderItsParentWithItsOwnAttributes()
        {
            string[] lines = ConvertNormalized(Dcmtk.Make(folder, "ct", CT, ""));
            // Attribute lines start with their "0x" tag, so the other non-blank lines are the
            // level names in print order.
            string[] levels = lines.Where(l => l.Trim().Length > 0 && !l.Trim().StartsWith("0x")).Select(l => l.Trim()).ToArray();
            Assert.Equal(new[] { "Root", "Patient", "Study", "Examination", "Series", "CTImage" }, levels);
            int patient = Array.FindIndex(lines, l => l.Trim() == "Patient"), study = Array.FindIndex(lines, l => l.Trim() == "Study");
            // Only the lines from Patient up to Study are searched, so PID1 must be printed under
            // Patient and not under a deeper level.
            Assert.Contains(lines.Skip(patient).Take(study - patient), l => l.Trim() == "0x00100020 PID1");
            Assert.Contains(lines, l => l.Trim() == "0x0020000E 1.2.3.4.5.2");
            // Four 16-bit values give 2 x 2 x 2 = 8 bytes.
            Assert.Contains(lines, l => l.Trim() == "0x7FE00010 (bulk data, 8 bytes)");
            // Each level deeper than its parent.
            Assert.True(lines.First(l => l.Trim() == "CTImage").IndexOf('C') > lines.First(l => l.Trim() == "Series").IndexOf('S'));
        }

        [Theory]
        [InlineData("1.2.840.10008.5.1.4.1.1.12.1", "XRayMFImage")]
        [InlineData("1.2.840.10008.5.1.4.1.1.7.2", "MFImage")]   // multi-frame grayscale byte secondary capture
        public void AMultiFrameImageGetsOneFrameNodePerFrameBelowIt(string sopClass, string type)
        {
            // Only the SOP class UID changes; the frame count and pixel data of XA stay as they
            // are.
            string[] lines = ConvertNormalized(Dcmtk.Make(folder, "mf", XA.Replace("1.2.840.10008.5.1.4.1.1.12.1", sopClass), ""));
            int image = Array.FindIndex(lines, l => l.Trim() == type);
            Assert.True(image > 0);
            // NumberOfFrames is 3, so three Frame lines must follow the image line.
            Assert.Equal(3, lines.Skip(image).Count(l => l.Trim() == "Frame"));
            // The column of the first character shows the indentation: Frame must sit further in
            // than its image node.
            Assert.True(lines.First(l => l.Trim() == "Frame").IndexOf('F') > lines[image].IndexOf(type[0]));
        }

        /// <summary>The data set of a DICOM file made by dump2dcm (preamble and meta header skipped) and where it starts.</summary>
        private static byte[] DataSet(string file, out int start)
        {
            byte[] all = File.ReadAllBytes(file);
            // The 128-byte preamble plus "DICM" takes 132 bytes. The (0002,0000) element takes 12
            // bytes (tag 4, VR 2, length 2, value 4), and its UL value at offset 140 gives the
            // length of the rest of the meta header. A value of 180 puts the data set at 324.
            start = 132 + 12 + BitConverter.ToInt32(all, 132 + 8);   // (0002,0000) UL gives the rest of the meta header
            return all.Skip(start).ToArray();
        }

        private static ByteInputStreamByteArray Input(byte[] bytes)
        {
            var input = new ByteInputStreamByteArray();
            input.Init(bytes);
            return input;
        }

        /// <summary>
        /// start is the data set's position in the file, so the bulk data offsets the extractor
        /// gives index the whole file, not the data set alone.
        /// </summary>
        private static IDataObject BuildComposite(byte[] dataSet, string transferSyntax, int start, ByteOutputStreamByteArray copy)
        {
            var extractor = new DICOMExtractor();
            extractor.Init(null);
            IDataObject composite = new DICOMDataObject();
            extractor.BuildComposite(composite, Input(dataSet), copy, transferSyntax, start);
            return composite;
        }

        [Fact]
        public void TheExtractorCopiesEveryByteOfTheDataSetAndPrintsTheNormalizedLevelsWithThePixelDataInTheCopy()
        {
            string file = Dcmtk.Make(folder, "ct", CT, ""), copy = Path.Combine(folder, "copy.dcm");
            string[] lines = ConvertNormalized(file, "--extract", copy);
            // The copy must match the source file byte for byte, meta header included.
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(copy));
            string[] levels = lines.Where(l => l.Trim().Length > 0 && !l.Trim().StartsWith("0x")).Select(l => l.Trim()).ToArray();
            Assert.Equal(new[] { "Root", "Patient", "Study", "Examination", "Series", "CTImage" }, levels);
            Assert.Contains(lines, l => l.Trim() == "0x00100020 PID1");
            // Pixel data is the last element, so its 8 bytes begin 8 bytes before the end of the
            // copy.
            Assert.Contains(lines, l => l.Trim() == "0x7FE00010 (bulk data, 8 bytes at " + (new FileInfo(copy).Length - 8) + ")");

            // A data set that ends in an element other than the pixel data: the end of the file is copied as nothing.
            string noPixels = Dcmtk.Make(folder, "nopixels", CT.Substring(0, CT.IndexOf("(7fe0", StringComparison.Ordinal)), "");
            // The "2" suffix keeps this copy apart from the first one.
            ConvertNormalized(noPixels, "--extract", copy + "2");
            Assert.Equal(File.ReadAllBytes(noPixels), File.ReadAllBytes(copy + "2"));
        }

        [Fact]
        public void CompressedFragmentsArePlacedAtTheirOffsetsInTheFile()
        {
            string file = Dcmtk.Make(folder, "ct", CT, "");
            string rle = Path.Combine(folder, "rle.dcm");
            // dcmcrle rewrites the file with RLE-compressed pixel data held in encapsulated
            // fragments.
            Dcmtk.Run("dcmcrle", file + " " + rle);
            int start;
            byte[] dataSet = DataSet(rle, out start);
            var copy = new ByteOutputStreamByteArray();
            IDataObject composite = BuildComposite(dataSet, RLE, start, copy);
            // Given only the data set, the copy holds exactly the data set's bytes.
            Assert.Equal(dataSet, copy.ByteArray);
            // Because start was passed in, the fragment's OffSet counts from the file start, which
            // is why it indexes the full file read next.
            var fragment = (IFileMappedBulkData)composite.GetAttributeValue(PixelDataTag);
            byte[] all = File.ReadAllBytes(rle);
            // An RLE frame starts with its header: the number of segments (two for 16 bits), the first at offset 64.
            Assert.Equal(2u, BitConverter.ToUInt32(all, (int)fragment.OffSet));
            Assert.Equal(64u, BitConverter.ToUInt32(all, (int)fragment.OffSet + 4));
            // The fragment's item header lies just before it, with the fragment's length.
            Assert.Equal(fragment.Length, BitConverter.ToUInt32(all, (int)fragment.OffSet - 4));
        }

        [Fact]
        public void ASingleFrameInSeveralFragmentsKeepsAllItsFragments()
        {
            // 32 x 32 pixels that hardly compress, in JPEG fragments of at most 1 KB after the offset table.
            var random = new Random(1);
            // Seed 1 makes the 1024 values, one per pixel of 32 x 32, the same on every run.
            string pixels = string.Join("\\", Enumerable.Range(0, 1024).Select(i => random.Next(65536).ToString()));
            // Rows and columns change from 2 to 32; the option given to dump2dcm goes with the
            // pixel line, which runs to several thousand characters.
            string file = Dcmtk.Make(folder, "ct", CT.Replace("US 2\n(0028,0011) US 2", "US 32\n(0028,0011) US 32").Replace("1\\2\\3\\4", pixels), "+l 100000");
            string jpeg = Path.Combine(folder, "jpeg.dcm");
            Dcmtk.Run("dcmcjpeg", "+fs 1 " + file + " " + jpeg);
            // Each encapsulated item line from dcmdump carries its length after the last '#' and
            // before the comma.
            int[] items = Dcmtk.Run("dcmdump", jpeg).Split('\n').Where(l => l.Contains("(fffe,e000) pi"))
                .Select(l => int.Parse(l.Substring(l.LastIndexOf('#') + 1).Split(',')[0].Trim())).ToArray();
            // More than two items means the offset table plus at least two fragments for the
            // single frame.
            Assert.True(items.Length > 2);
            string[] lines = ConvertNormalized(jpeg, "--extract", Path.Combine(folder, "copy.dcm"));
            // The reported length leaves out the first item, the offset table: items of 0, 1024,
            // 1024 and 300 bytes give 2348.
            Assert.Contains(lines, l => l.Trim() == "0x7FE00010 (bulk data, " + items.Skip(1).Sum() + " bytes)");
        }

        [Fact]
        public void CompressedPixelDataFailsOnceBytesWereReadAgainAfterAPause()
        {
            string file = Dcmtk.Make(folder, "ct", CT, "");
            string rle = Path.Combine(folder, "rle.dcm");
            Dcmtk.Run("dcmcrle", file + " " + rle);
            int start;
            byte[] dataSet = DataSet(rle, out start);
            // Builds the stream directly, not through the extractor, so the pause can be set
            // between the two reads.
            var reader = new DICOMReadWriteStream(Input(dataSet), RLE, new ByteOutputStreamByteArray(), start, DAIDictionaryUtil.DICOMDictionary);
            var composite = new DICOMDataObject();
            // The cast picks the string overload of Init.
            composite.Init((string)null);
            // Pausing after an absent tag reads the next tag and steps back: those bytes are read, and copied, again.
            reader.PauseAfterAttribute = 0x00100030;
            // The first read stops at the pause point; because 0x00100030 is absent, the tag read
            // past it is stepped back over.
            reader.ReadDataObject(composite);
            reader.NoPauseAfter();
            // With the pause cleared, the second read meets those 4 tag bytes a second time, and
            // with compressed pixel data ahead this throws a FailException that names the count.
            FailException failure = Assert.Throws<FailException>(() => reader.ReadDataObject(composite));
            Assert.Contains("4 bytes were read again", failure.Message);
        }
    }
}
