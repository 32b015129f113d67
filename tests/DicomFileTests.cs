/*
 * Builds small DICOM files with the dcmtk tools, runs the host program's dicom print, write and
 * decompress jobs on them, and checks the results with dcmtk or by comparing bytes. Most tests
 * start from the Image dump, and a few derive variants from it. Every file lives in a per-instance
 * folder that Dispose removes. Pixel checks compare the last bytes of two files, since pixel data
 * is the last element in each image. Host fails the test at once on a nonzero exit code, so each
 * later assertion only runs after a successful job.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Tests
{
    /// <summary>The DICOM file jobs of the start program (dicom print, write, decompress) on files made with dcmtk.</summary>
    public class DicomFileTests : IDisposable
    {
        /// <summary>
        /// A 4x4 monochrome image with 16 bits per pixel and 16 OW values, so the pixel data is 32
        /// bytes and is the last element, which is why the tests compare Tail(file, 32). The
        /// referenced-image sequence and its item have undefined length and end in delimitation
        /// items.
        /// </summary>
        private const string Image =
            "(0008,0016) UI [1.2.840.10008.5.1.4.1.1.7]\n(0008,0018) UI [1.2.3.4.5]\n" +
            "(0008,1140) SQ (Sequence with undefined length #=1)\n(fffe,e000) na (Item with undefined length #=2)\n" +
            "(0008,1150) UI [1.2.840.10008.5.1.4.1.1.7]\n(0008,1155) UI [1.2.3.4.6]\n" +
            "(fffe,e00d) na (ItemDelimitationItem)\n(fffe,e0dd) na (SequenceDelimitationItem)\n" +
            "(0010,0020) LO [PID1]\n(0028,0002) US 1\n(0028,0004) CS [MONOCHROME2]\n(0028,0010) US 4\n(0028,0011) US 4\n" +
            "(0028,0100) US 16\n(0028,0101) US 16\n(0028,0102) US 15\n(0028,0103) US 0\n" +
            "(7fe0,0010) OW 1\\2\\3\\4\\5\\6\\7\\8\\9\\10\\11\\12\\13\\14\\15\\1600\n";

        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder and the
        /// fixed names like image.dcm never collide between tests.
        /// </summary>
        private readonly string folder = HostRun.NewFolder();

        public void Dispose()
        {
            // The delete is recursive, so it removes the dumps, the dcmtk outputs and the host's
            // outputs together.
            Directory.Delete(folder, true);
        }

        private static string Host(params string[] args)
        {
            string output;
            Assert.Equal(0, HostRun.Run(out output, args));
            return output;
        }

        [Fact]
        public void PrintShowsTheValuesInsideASequenceOfUndefinedLength()
        {
            // With no options dump2dcm writes a full file with preamble and meta header, unlike
            // the -F runs below.
            string file = Dcmtk.Make(folder, "image", Image, "");
            string output = Host("dicom", "print", file);
            Assert.Contains("Value      : [PID1]", output);
            Assert.Contains("BEGIN SEQUENCE Object 1 of 1", output);
            Assert.Contains("Value      : [1.2.3.4.6]", output);
        }

        [Theory]
        [InlineData("-F +ti")]   // a bare data set in implicit little endian: no preamble, no meta header
        [InlineData("-F +te")]   // a bare data set in explicit little endian
        [InlineData("+tb")]      // a file in explicit big endian
        public void TransferSyntaxIsDetectedWithOrWithoutPreambleAndMetaHeader(string options)
        {
            string file = Dcmtk.Make(folder, "image", Image, options);
            string output = Host("dicom", "print", file);
            Assert.Contains("Value      : [PID1]", output);
            // The rows and columns value of 4 only prints as [4 = 0x4] if the byte order was
            // detected; read with the wrong order, 0x0004 would come out as 0x0400, which is 1024.
            Assert.Contains("Value      : [4 = 0x4]", output);
            Assert.Contains("Value      : [1.2.3.4.6]", output);
        }

        [Fact]
        public void WrittenInAnotherTransferSyntaxDcmdumpReadsTheNewValues()
        {
            string file = Dcmtk.Make(folder, "image", Image, "");
            string target = Path.Combine(folder, "be.dcm");
            // 1.2.840.10008.1.2.2 is explicit VR big endian. The override adds a patient name
            // (0010,0010), which Image lacks.
            Host("dicom", "write", file, target, "1.2.840.10008.1.2.2", "0x00100010=Roe^Jane");
            string dump = Dcmtk.Run("dcmdump", target);
            Assert.Contains("Big Endian Explicit", dump);
            Assert.Contains("(0010,0010) PN [Roe^Jane]", dump);
            Assert.Contains("(0008,1155) UI [1.2.3.4.6]", dump);
            // The shell converts the big-endian output back to little endian into target.le and
            // echoes that path, and Trim drops the newline. The last 32 bytes must then equal the
            // original pixel words, which shows the 16-bit values were byte-swapped correctly both
            // ways.
            Assert.Equal(Dcmtk.Tail(file, 32), Dcmtk.Tail(Dcmtk.Run("sh", "-c \"dcmconv +te " + target + " " + target + ".le && echo " + target + ".le\"").Trim(), 32));
        }

        [Theory]
        [InlineData("dcmcrle")]
        [InlineData("dcmcjpeg")]   // JPEG lossless, first order prediction
        public void CompressedPixelDataIsReadDecompressed(string compressor)
        {
            string file = Dcmtk.Make(folder, "image", Image, "");
            string compressed = Path.Combine(folder, "compressed.dcm");
            Dcmtk.Run(compressor, file + " " + compressed);
            string target = Path.Combine(folder, "plain.dcm");
            Host("dicom", "decompress", compressed, target);
            Assert.Equal(Dcmtk.Tail(file, 32), Dcmtk.Tail(target, 32));
            // The decompressed output must hold native OW pixel data, not an encapsulated fragment
            // sequence.
            Assert.Contains("(7fe0,0010) OW", Dcmtk.Run("dcmdump", target));
        }

        [Theory]
        [InlineData("1.2.840.10008.1.2.1", null)]
        [InlineData("1.2.840.10008.1.2.5", "dcmdrle")]   // from one compressed transfer syntax to another
        public void CompressedFileWrittenInAnotherTransferSyntaxKeepsItsPixels(string transferSyntax, string decoder)
        {
            string file = Dcmtk.Make(folder, "image", Image, "");
            string compressed = Path.Combine(folder, "jpeg.dcm");
            Dcmtk.Run("dcmcjpeg", file + " " + compressed);
            string target = Path.Combine(folder, "written.dcm");
            // The first row rewrites the JPEG file as explicit little endian, which needs a
            // decode. The second row re-encodes it as RLE, and the test can only check that by
            // decoding it with dcmdrle.
            Host("dicom", "write", compressed, target, transferSyntax);
            string plain = Path.Combine(folder, "plain.dcm");
            if (decoder != null) Dcmtk.Run(decoder, target + " " + plain);
            // The decoded copy is compared when a decoder ran, and otherwise the written file
            // itself.
            Assert.Equal(Dcmtk.Tail(file, 32), Dcmtk.Tail(decoder != null ? plain : target, 32));
        }

        [Fact]
        public void JpegBaselineIsDecodedAsDcmtkDecodesIt()
        {
            // This is an 8-bit copy of Image with the same 4x4 size, so its pixel data is 16 OB
            // bytes and the tails below are 16 long.
            string image8 = Image.Replace("(0028,0100) US 16\n(0028,0101) US 16\n(0028,0102) US 15", "(0028,0100) US 8\n(0028,0101) US 8\n(0028,0102) US 7")
                .Replace("(7fe0,0010) OW 1\\2\\3\\4\\5\\6\\7\\8\\9\\10\\11\\12\\13\\14\\15\\1600", "(7fe0,0010) OB 10\\20\\30\\40\\50\\60\\70\\80\\90\\a0\\b0\\c0\\d0\\e0\\f0\\ff");
            string file = Dcmtk.Make(folder, "image8", image8, "");
            string compressed = Path.Combine(folder, "baseline.dcm");
            // +eb selects lossy JPEG baseline, so the host's decode is compared with dcmtk's
            // decode and not with the original bytes.
            Dcmtk.Run("dcmcjpeg", "+eb " + file + " " + compressed);
            string byDcmtk = Path.Combine(folder, "dcmtk.dcm");
            Dcmtk.Run("dcmdjpeg", compressed + " " + byDcmtk);
            string target = Path.Combine(folder, "plain.dcm");
            Host("dicom", "decompress", compressed, target);
            Assert.Equal(Dcmtk.Tail(byDcmtk, 16), Dcmtk.Tail(target, 16));
        }

        [Fact]
        public void JpegLsLosslessPixelDataIsReadDecompressed()
        {
            string file = Dcmtk.Make(folder, "image", Image, "");
            string compressed = Path.Combine(folder, "jpegls.dcm");
            Dcmtk.Run("dcmcjpls", file + " " + compressed);
            string target = Path.Combine(folder, "plain.dcm");
            Host("dicom", "decompress", compressed, target);
            Assert.Equal(Dcmtk.Tail(file, 32), Dcmtk.Tail(target, 32));
        }

        [Fact]
        public void WrittenAsJpegLsNearLosslessTheLossyMethodIsJpegLs()
        {
            string file = Dcmtk.Make(folder, "image", Image, "");
            string target = Path.Combine(folder, "near.dcm");
            // This UID is JPEG-LS near-lossless, a lossy transfer syntax.
            Host("dicom", "write", file, target, "1.2.840.10008.1.2.4.81");
            // Lossy Image Compression Method must name the JPEG-LS standard, ISO 14495-1.
            Assert.Contains("(0028,2114) CS [ISO_14495_1]", Dcmtk.Run("dcmdump", target));
        }

        [Fact]
        public void WrittenAsRleDcmtkDecodesTheSamePixels()
        {
            string file = Dcmtk.Make(folder, "image", Image, "");
            string target = Path.Combine(folder, "rle.dcm");
            Host("dicom", "write", file, target, "1.2.840.10008.1.2.5");
            Assert.Contains("RLE Lossless", Dcmtk.Run("dcmdump", target));
            string decoded = Path.Combine(folder, "decoded.dcm");
            Dcmtk.Run("dcmdrle", target + " " + decoded);
            Assert.Equal(Dcmtk.Tail(file, 32), Dcmtk.Tail(decoded, 32));
        }

        [Fact]
        public void UnknownPrivateCreatorBlocksMoveTogetherToFreeBlocksFromA0()
        {
            // The bare implicit data set stores no VRs. The two creators reserve blocks 10 and 11
            // of group 0029, which hold elements 1001 and 1101.
            string file = Dcmtk.Make(folder, "private",
                "(0010,0020) LO [PID1]\n(0029,0010) LO [ACME 1.0]\n(0029,0011) LO [OTHER]\n" +
                "(0029,1001) LO [acme value]\n(0029,1101) LO [other value]\n", "-F +ti");
            string target = Path.Combine(folder, "written.dcm");
            Host("dicom", "write", file, target, "1.2.840.10008.1.2.1");
            string dump = Dcmtk.Run("dcmdump", target);
            // The creators move to a0 and a1, and their elements follow, since the high byte of
            // the element is the block: 1001 becomes a001 and 1101 becomes a101. Their values are
            // written as UN holding the original bytes.
            Assert.Contains("(0029,00a0) LO [ACME 1.0]", dump);
            Assert.Contains("(0029,00a1) LO [OTHER]", dump);
            Assert.Contains("(0029,a001) UN 61\\63\\6d\\65", dump);
            Assert.Contains("(0029,a101) UN 6f\\74\\68\\65\\72", dump);
        }

        [Theory]
        [InlineData("ISO_IR 100", "42 75 63 5e 4a e9 72 f4 6d 65", "Buc^Jérôme")]
        [InlineData("ISO_IR 192", "57 61 6e 67 5e 58 69 61 6f 44 6f 6e 67 3d e7 8e 8b 5e e5 b0 8f e6 9d b1 3d", "Wang^XiaoDong=王^小東=")]
        [InlineData("GB18030", "57 61 6e 67 5e 58 69 61 6f 44 6f 6e 67 3d cd f5 5e d0 a1 b6 ab 3d", "Wang^XiaoDong=王^小东=")]
        [InlineData("\\ISO 2022 IR 87", "59 61 6d 61 64 61 5e 54 61 72 6f 75 3d 1b 24 42 3b 33 45 44 1b 28 42 5e 1b 24 42 42 40 4f 3a 1b 28 42 3d 1b 24 42 24 64 24 5e 24 40 1b 28 42 5e 1b 24 42 24 3f 24 6d 24 26 1b 28 42", "Yamada^Tarou=山田^太郎=やまだ^たろう")]
        public void PersonNamesAreDecodedInTheSpecificCharacterSet(string characterSet, string hex, string expected)
        {
            // NameDump passes the name bytes through unchanged, so the file holds them in the
            // named character set and not as UTF-8.
            string file = Dcmtk.Make(folder, "name", NameDump(characterSet, hex), "-F +ti");
            Assert.Contains("Value      : [" + expected + "]", Host("dicom", "print", file));
        }

        [Fact]
        public void EncodingInIso2022Ir87SwitchesEscapesPerComponentGroup()
        {
            // The one-byte name is only a placeholder that the override below replaces.
            string file = Dcmtk.Make(folder, "name", NameDump("\\ISO 2022 IR 87", "41"), "-F +ti");
            string target = Path.Combine(folder, "written.dcm");
            // 1.2.840.10008.1.2 is implicit VR little endian, so the value bytes appear in the
            // file as they are.
            Host("dicom", "write", file, target, "1.2.840.10008.1.2", "0x00100010=Yamada^Tarou=山田^太郎=やまだ^たろう");
            // ESC $ B switches to JIS X 0208 and ESC ( B switches back to ASCII before each ^ and
            // = delimiter.
            byte[] expected = Bytes("59 61 6d 61 64 61 5e 54 61 72 6f 75 3d 1b 24 42 3b 33 45 44 1b 28 42 5e 1b 24 42 42 40 4f 3a 1b 28 42 3d 1b 24 42 24 64 24 5e 24 40 1b 28 42 5e 1b 24 42 24 3f 24 6d 24 26 1b 28 42");
            byte[] written = File.ReadAllBytes(target);
            // The expected bytes may sit at any offset, so every window of their length is
            // compared. A file shorter than expected gives Range a negative count, and Range then
            // throws.
            Assert.True(Enumerable.Range(0, written.Length - expected.Length + 1).Any(i => written.Skip(i).Take(expected.Length).SequenceEqual(expected)));
        }

        [Fact]
        public void ALargeOBValueMappedFromTheFileHasNoSpareByte()
        {
            // The 40000 bytes are i * 7 truncated to a byte.
            File.WriteAllBytes(Path.Combine(folder, "doc.bin"), Enumerable.Range(0, 40000).Select(i => (byte)(i * 7)).ToArray());
            // An "=" followed by a path makes dump2dcm load the value from that file.
            // 1.2.840.10008.5.1.4.1.1.104.1 is Encapsulated PDF Storage.
            string file = Dcmtk.Make(folder, "doc", "(0008,0016) UI [1.2.840.10008.5.1.4.1.1.104.1]\n(0042,0011) OB =" + Path.Combine(folder, "doc.bin") + "\n", "");
            // 40000 is even, so no padding byte is needed and the printed length must be exactly
            // 40000.
            Assert.Contains("(0042,0011) OB ByteArray [40000] Length: 40000", Host("dicom", "print", file));
        }

        private static byte[] NameDump(string characterSet, string hex)
        {
            var dump = new MemoryStream();
            // A leading backslash in characterSet makes the first value empty, so the default
            // repertoire comes before ISO 2022 IR 87.
            byte[] head = Encoding.ASCII.GetBytes("(0008,0005) CS [" + characterSet + "]\n(0010,0010) PN [");
            dump.Write(head, 0, head.Length);
            byte[] value = Bytes(hex);
            dump.Write(value, 0, value.Length);
            dump.Write(Encoding.ASCII.GetBytes("]\n"), 0, 2);
            return dump.ToArray();
        }

        private static byte[] Bytes(string hex)
        {
            // Tokens are split on single spaces and each one is parsed in base 16, so "3d" gives
            // 0x3d.
            return hex.Split(' ').Select(h => Convert.ToByte(h, 16)).ToArray();
        }
    }
}
