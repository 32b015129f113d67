/*
 * Drives the host's "perform Transfer" and "perform TransferInteractive" commands with in-params
 * files, moving images between a removable medium, the DaiStar repository and network nodes.
 * Results are checked through "repo" commands, dcmdump output or the performer's own out lines.
 * The constructor points DAISTAR_ROOT, REMOVABLE_HOME and DICOM_MEDIA_HOME into a fresh folder, so
 * each test starts with an empty device and medium; Dispose deletes it. Media are built with the
 * DCMTK tools dump2dcm and dcmmkdir from a dump file in the test Data folder, and Store makes and
 * stores the images for DaiStar.
 */
using System;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>The transfer performers (perform Transfer / TransferInteractive): import from a medium into DAIStar, transfer by query.</summary>
    public class TransferTests : IDisposable
    {
        private readonly string folder = HostRun.NewFolder();

        public TransferTests()
        {
            // These folders need not exist yet; MakeMedium creates the medium folder.
            Environment.SetEnvironmentVariable("DAISTAR_ROOT", Path.Combine(folder, "device"));
            Environment.SetEnvironmentVariable("REMOVABLE_HOME", Path.Combine(folder, "medium"));
            // The home of the DICOM file access level (the medium's files are read below it): a folder that is there.
            Environment.SetEnvironmentVariable("DICOM_MEDIA_HOME", folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private string InParams(string text)
        {
            // Every call overwrites the same in.txt.
            string path = Path.Combine(folder, "in.txt");
            // The appended lines give a path of hex tags, an optional value type such as roid or
            // int32, and a value.
            File.WriteAllText(path, "type = DORLELIOTransferInParams\n" + text);
            return path;
        }

        /// <summary>Stores an image of the patient's series in DaiStar.</summary>
        private void Store(string patient, string series, string instance, string more = "")
        {
            string file = Dcmtk.Make(folder, instance, "(0008,0005) CS [ISO_IR 100]\n" + more +
                "(0008,0016) UI [1.2.840.10008.5.1.4.1.1.7]\n(0008,0018) UI [" + instance + "]\n(0010,0020) LO [" + patient + "]\n" +
                "(0020,000d) UI [" + series + ".0]\n(0020,000e) UI [" + series + "]\n(0028,0010) US 2\n(0028,0011) US 2\n(0028,0100) US 8\n" +
                "(0028,0101) US 8\n(0028,0102) US 7\n(0028,0002) US 1\n(0028,0004) CS [MONOCHROME2]\n(7fe0,0010) OB 01\\02\\03\\04\n", "");
            string output;
            // Fails the test unless the store gives 0.
            Assert.Equal(0, HostRun.Run(out output, "repo", "store", "DaiStar", file));
        }

        /// <summary>The query pair: images below the series ROIDs whose patient ID is the given one.</summary>
        private const string Query = "0x30011406/0x30011407/0x30011408 = Image\n0x30011406/0x30011407/0x3001140A/0x3001140E = EQUALS\n" +
            "0x30011406/0x30011407/0x3001140A/0x3001140D int32 = 0x00100020\n";

        /// <summary>Writes the removable medium: one image of PID001 and its DICOMDIR.</summary>
        private void MakeMedium()
        {
            string medium = Path.Combine(folder, "medium");
            Directory.CreateDirectory(Path.Combine(medium, "IMAGES"));
            // The Data folder lies three levels above the folder of the test binaries.
            string dump = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "Data", "media-image.dump");
            // The image file must exist before the DICOMDIR is built from it.
            Dcmtk.Run("dump2dcm", dump + " " + Path.Combine(medium, "IMAGES", "IM000001"));
            // Runs through sh so dcmmkdir works inside the medium folder and records the relative
            // path IMAGES/IM000001.
            Dcmtk.Run("sh", "-c \"cd " + medium + " && dcmmkdir --general-purpose +r IMAGES/IM000001\"");
        }

        [Theory]
        [InlineData("Transfer")]
        [InlineData("TransferInteractive")]
        public void ImportFromARemovableMediumIntoDaiStar(string alias)
        {
            MakeMedium();
            string output;
            // The output is passed as the failure message, so a non-zero result shows the
            // performer's text.
            Assert.True(HostRun.Run(out output, "perform", alias,
                InParams("0x30012005 = PiimRemovable\n0x30012001 = PiimDaiStar\n0x30012004 roid = PATIENT+<PATIENT>PID001\n"), "60") == 0, output);
            // The ROID under which the import is expected to place the image.
            const string image = "<PATIENT>PID001<STUDY>1.2.826.0.1.3680043.2.1125.1.2<SERIES>1.2.826.0.1.3680043.2.1125.1.3<IMAGE>1.2.826.0.1.3680043.2.1125.1.1.1";
            Assert.Equal(0, HostRun.Run(out output, "repo", "access", "DaiStar", image));
            // The composite of the image, put together from the normalized levels: patient, study and pixel module.
            Assert.Contains("0x00100020 PID001", output);
            Assert.Contains("0x0020000D 1.2.826.0.1.3680043.2.1125.1.2", output);
            // (0028,0010) Rows must read 4.
            Assert.Contains("0x00280010 4", output);
        }

        [Fact]
        public void AnImportedImageGoesOnToANetworkNodeWithItsImportMark()
        {
            MakeMedium();
            string output, received = Path.Combine(folder, "received");
            // The image is first imported into DaiStar; the second transfer then takes it from
            // DaiStar to PiimStore.
            Assert.True(HostRun.Run(out output, "perform", "Transfer",
                InParams("0x30012005 = PiimRemovable\n0x30012001 = PiimDaiStar\n0x30012004 roid = PATIENT+<PATIENT>PID001\n"), "60") == 0, output);
            Directory.CreateDirectory(received);
            using (var peer = new Peer("storescp", port => "-od " + received + " " + port, folder))
            {
                // Set inside the using block so it names this peer's port.
                Environment.SetEnvironmentVariable("PIIM_STORE_PORT", peer.Port.ToString());
                Assert.True(HostRun.Run(out output, "perform", "Transfer", InParams("0x30012005 = DaiStar\n0x30012001 = PiimStore\n0x30012004 roid = " +
                    "<PATIENT>PID001<STUDY>1.2.826.0.1.3680043.2.1125.1.2<SERIES>1.2.826.0.1.3680043.2.1125.1.3<IMAGE>1.2.826.0.1.3680043.2.1125.1.1.1\n"), "60") == 0, output);
            }
            // Dumps the first file in the received folder.
            string dump = Dcmtk.Run("dcmdump", Directory.GetFiles(received)[0]);
            // The private creator at (1001,0010) and its element (1001,101b) RETRIEVED must reach
            // the node.
            Assert.Contains("(1001,0010) LO [PLATFORM PRIVATE 1001 10]", dump);
            Assert.Contains("(1001,101b) CS [RETRIEVED]", dump);
        }

        [Fact]
        public void AnImageWhoseSourceMarkIsEmptyIsImported()
        {
            // The platform's source mark (2001,1063) present without a value.
            string medium = Path.Combine(folder, "medium"), dump = Path.Combine(folder, "marked.dump");
            // The private elements are inserted before (7fe0,0010) so the (2001,...) tags stay in
            // ascending order ahead of the pixel data.
            Directory.CreateDirectory(Path.Combine(medium, "IMAGES"));
            File.WriteAllText(dump, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "Data", "media-image.dump"))
                .Replace("(7fe0,0010)", "(2001,0010) LO [PLATFORM PRIVATE 2001 10]\n(2001,1063) CS []\n(7fe0,0010)"));
            Dcmtk.Run("dump2dcm", dump + " " + Path.Combine(medium, "IMAGES", "IM000001"));
            Dcmtk.Run("sh", "-c \"cd " + medium + " && dcmmkdir --general-purpose +r IMAGES/IM000001\"");
            string output;
            Assert.True(HostRun.Run(out output, "perform", "Transfer",
                InParams("0x30012005 = PiimRemovable\n0x30012001 = PiimDaiStar\n0x30012004 roid = PATIENT+<PATIENT>PID001\n"), "60") == 0, output);
            // The import must succeed despite the empty value.
            Assert.Contains("status Success", output);
        }

        [Fact]
        public void AnImportThatFailsWhilePullingNamesTheFailedPatient()
        {
            MakeMedium();
            // A second patient on the medium whose image file is not readable: its pull fails.
            string medium = Path.Combine(folder, "medium"), dump = Path.Combine(folder, "second.dump"), image = Path.Combine(medium, "IMAGES", "IM000002");
            // Replacing the UID part 1125.1. with 1125.2., the patient ID and the name makes a
            // second patient with its own UIDs.
            File.WriteAllText(dump, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "Data", "media-image.dump"))
                .Replace("1125.1.", "1125.2.").Replace("PID001", "PID002").Replace("Doe^John", "Doe^Jane"));
            Dcmtk.Run("dump2dcm", dump + " " + image);
            // +A appends the new file to the DICOMDIR made by MakeMedium.
            Dcmtk.Run("sh", "-c \"cd " + medium + " && dcmmkdir --general-purpose +A IMAGES/IM000002\"");
            // Cut to 200 bytes after the DICOMDIR records it, so the directory lists the patient
            // but reading the file fails.
            using (FileStream file = File.OpenWrite(image)) file.SetLength(200);
            string output;
            // Both patient ROIDs go in one roid line, split by a backslash.
            Assert.Equal(1, HostRun.Run(out output, "perform", "Transfer", InParams("0x30012005 = PiimRemovable\n0x30012001 = PiimDaiStar\n" +
                "0x30012004 roid = PATIENT+<PATIENT>PID001\\PATIENT+<PATIENT>PID002\n"), "60"));
            Assert.Contains("status Failure", output);
            // The out lines give the failed patient's name (0010,0010) and ID (0010,0020).
            Assert.Contains("out 0x00100010 = Doe^Jane", output);
            Assert.Contains("out 0x00100020 = PID002", output);
        }

        [Fact]
        public void APrivateAttributeGoesOnToANetworkNodeWithItsStoredVR()
        {
            // Adds a private creator with a multi-valued DS element and a US element.
            Store("PID7", "1.2.7.1", "1.2.7.1.1", "(0009,0010) LO [ACME 1]\n(0009,1001) DS [1.5\\2.25]\n(0009,1002) US 7\n");
            string output, received = Path.Combine(folder, "received");
            Directory.CreateDirectory(received);
            using (var peer = new Peer("storescp", port => "-od " + received + " " + port, folder))
            {
                Environment.SetEnvironmentVariable("PIIM_STORE_PORT", peer.Port.ToString());
                Assert.True(HostRun.Run(out output, "perform", "Transfer", InParams("0x30012005 = DaiStar\n0x30012001 = PiimStore\n" +
                    "0x30012004 roid = <PATIENT>PID7<STUDY>1.2.7.1.0<SERIES>1.2.7.1<IMAGE>1.2.7.1.1\n"), "60") == 0, output);
            }
            Assert.Contains(" DS [1.5\\2.25]", Dcmtk.Run("dcmdump", Directory.GetFiles(received)[0]));   // its block may move
        }

        [Theory]
        [InlineData("Transfer")]
        [InlineData("TransferInteractive")]
        public void TransferByQueryTakesTheImagesOfThePatientBelowTheSeries(string alias)
        {
            // Two images of PID5 in one series and one image of PID6 in another.
            Store("PID5", "1.2.5.1", "1.2.5.1.1");
            Store("PID5", "1.2.5.1", "1.2.5.1.2");
            Store("PID6", "1.2.6.1", "1.2.6.1.1");
            string output;
            // Both series are roots of the query, and only images whose patient ID equals PID5 are
            // to be taken.
            Assert.True(HostRun.Run(out output, "perform", alias, InParams("0x30012005 = DaiStar\n0x30012001 = DaiStar2\n" +
                "0x30011406/0x30012004 roid = <PATIENT>PID5<STUDY>1.2.5.1.0<SERIES>1.2.5.1\\<PATIENT>PID6<STUDY>1.2.6.1.0<SERIES>1.2.6.1\n" +
                Query + "0x30011406/0x30011407/0x3001140A/0x3001140F = PID5\n"), "60") == 0, output);
            Assert.Equal(0, HostRun.Run(out output, "repo", "list", "DaiStar2"));
            Assert.Contains("<IMAGE>1.2.5.1.1", output);
            Assert.Contains("<IMAGE>1.2.5.1.2", output);
            Assert.DoesNotContain("PID6", output);
        }

        [Fact]
        public void AnExistsQueryOnANumericAttributeNeedsNoValue()
        {
            Store("PID5", "1.2.5.1", "1.2.5.1.1");
            string output;
            // EXISTS on (0028,0010) comes with no 0x3001140F value line, unlike the Query pairs.
            Assert.True(HostRun.Run(out output, "perform", "Transfer", InParams("0x30012005 = DaiStar\n0x30012001 = DaiStar2\n" +
                "0x30011406/0x30012004 roid = <PATIENT>PID5<STUDY>1.2.5.1.0<SERIES>1.2.5.1\n0x30011406/0x30011407/0x30011408 = Image\n" +
                "0x30011406/0x30011407/0x3001140A/0x3001140E = EXISTS\n0x30011406/0x30011407/0x3001140A/0x3001140D int32 = 0x00280010\n"), "60") == 0, output);
            Assert.Equal(0, HostRun.Run(out output, "repo", "list", "DaiStar2"));
            Assert.Contains("<IMAGE>1.2.5.1.1", output);
        }

        [Theory]
        // The selected object is not in the source: the exception's code (1).
        [InlineData("Transfer", "0x30012004 roid = <PATIENT>PID5<STUDY>1.2.5.1.0<SERIES>1.2.5.1<IMAGE>1.2.5.9\n", "1", null)]
        [InlineData("TransferInteractive", "0x30012004 roid = <PATIENT>PID5<STUDY>1.2.5.1.0<SERIES>1.2.5.1<IMAGE>1.2.5.9\n", "1", null)]
        // The query finds nothing: bad in-params (8); the interactive transfer has no ROID to start with (4100).
        [InlineData("Transfer", "0x30011406/0x30012004 roid = <PATIENT>PID5<STUDY>1.2.5.1.0<SERIES>1.2.5.1\n" + Query + "0x30011406/0x30011407/0x3001140A/0x3001140F = PID9\n", "8", null)]
        [InlineData("TransferInteractive", "0x30011406/0x30012004 roid = <PATIENT>PID5<STUDY>1.2.5.1.0<SERIES>1.2.5.1\n" + Query + "0x30011406/0x30011407/0x3001140A/0x3001140F = PID9\n", "8", "4100")]
        // Neither ROIDs nor a query (4097); both ROIDs and a query.
        [InlineData("Transfer", "", "8", "4097")]
        [InlineData("Transfer", "0x30012004 roid = <PATIENT>PID5<STUDY>1.2.5.1.0<SERIES>1.2.5.1<IMAGE>1.2.5.1.1\n0x30011406/0x30012004 roid = <PATIENT>PID5<STUDY>1.2.5.1.0<SERIES>1.2.5.1\n" + Query + "0x30011406/0x30011407/0x3001140A/0x3001140F = PID5\n", "8", null)]
        public void AFailedTransferGivesItsStatusAndSubStatus(string alias, string selection, string code, string subStatus)
        {
            // The selections below name another image, or a query that matches nothing, next to
            // this one stored image.
            Store("PID5", "1.2.5.1", "1.2.5.1.1");
            string output;
            // Every case must give 1; the code and sub-status are read from the out lines.
            Assert.Equal(1, HostRun.Run(out output, "perform", alias, InParams("0x30012005 = DaiStar\n0x30012001 = DaiStar2\n" + selection), "60"));
            Assert.Contains("status Failure", output);
            Assert.Contains("out 0x3001144D = " + code, output);
            // A null sub-status means no 0x30012015 line may appear.
            if (subStatus == null) Assert.DoesNotContain("out 0x30012015", output);
            else Assert.Contains("out 0x30012015 = " + subStatus, output);
        }
    }
}
