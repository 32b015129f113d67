/*
 * Runs the host's sopconvert and cdhelpers commands as processes through HostRun and checks their
 * exit codes, console output and written files. DICOM inputs are built with dcmtk from text dumps
 * in the Data folder. In ConversionTests, Make turns a dump into a file, Convert runs a converter
 * and gives the files written in name order, and dcmdump reads the results back; some tests chain
 * two conversions, feeding the first one's single output to the second. CdHelperTests builds, in
 * its constructor, a medium folder with one image and its DICOMDIR, an extras folder and a viewer
 * folder, and points two environment variables at them. Each test instance works in its own folder
 * from HostRun.NewFolder, which Dispose deletes.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The SOP-class converters run by alias from the start (sopconvert), on DICOM files made by dcmtk.</summary>
    public class ConversionTests : IDisposable
    {
        /// <summary>
        /// In-params take the tag=value form. The refusal cases show what each one enables: with
        /// another value in this tag the raw-data converter refuses, and Volume2CTConverter given
        /// only XA3DEnabled refuses because CT is not enabled.
        /// </summary>
        private const string RawEnabled = "0x30011E08=1.2.840.10008.5.1.4.1.1.66";
        private const string CTEnabled = "0x40016400=1.2.840.10008.5.1.4.1.1.2";
        private const string XA3DEnabled = "0x40016400=1.2.840.10008.5.1.4.1.1.13.1.1";
        /// <summary>
        /// The theory's cases append the query after the equals sign.
        /// </summary>
        private const string FilterCriterion = "0x30011078/0x300114E0/0x300114E1=";

        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder, and
        /// Dispose removes it along with everything written into it.
        /// </summary>
        private readonly string folder = HostRun.NewFolder();

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private string Make(string name, string dumpFile, string modality)
        {
            // The dumps lie in the Data folder three levels above the test binaries' folder. Each
            // dump holds the placeholder MODALITY, which is replaced so that one dump can serve as
            // CT, MR or XA input.
            string dump = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "Data", dumpFile));
            return Dcmtk.Make(folder, name, dump.Replace("MODALITY", modality), "");
        }

        /// <summary>Runs sopconvert into a new folder; gives the files written, in name order.</summary>
        private string[] Convert(string alias, string input, out string output, params string[] inParams)
        {
            // Each run gets a new folder named after the alias plus a fresh Guid. This keeps the
            // outputs of chained conversions within one test apart, so the files listed are only
            // those of this run.
            string target = Path.Combine(folder, alias + "-" + Guid.NewGuid().ToString("N"));
            // A nonzero exit code fails the test here. The refusal cases call HostRun.Run directly
            // because they expect 1.
            Assert.Equal(0, HostRun.Run(out output, new[] { "sopconvert", alias, input, target }.Concat(inParams).ToArray()));
            // A converter that writes nothing may leave no folder, which gives an empty array.
            // Sorting by path makes index 0 the lowest instance, e.g. the slice whose name ends in
            // .1.1.1.
            return Directory.Exists(target) ? Directory.GetFiles(target).OrderBy(f => f).ToArray() : new string[0];
        }

        [Fact]
        public void AVolumeBecomesOneCTImagePerSlice()
        {
            string output;
            string[] slices = Convert("Volume2CTConverter", Make("volume", "volume.dump", "CT"), out output, CTEnabled);
            // One file per slice, named by instance UID: the series UID 1.2.3.4.9.1.1 followed by
            // the slice number 1 to 3.
            Assert.Equal(new[] { "1.2.3.4.9.1.1.1.dcm", "1.2.3.4.9.1.1.2.dcm", "1.2.3.4.9.1.1.3.dcm" }, slices.Select(Path.GetFileName).ToArray());
            string second = Dcmtk.Run("dcmdump", "+L " + slices[1]);
            Assert.Contains("(0008,0016) UI =CTImageStorage", second);
            Assert.Contains("(0020,000e) UI [1.2.3.4.9.1.1]", second);
            Assert.Contains("(0020,0013) IS [2]", second);
            // The second slice lies one spacing of 2.5 along z from the origin 0\0\0, matching the
            // slice thickness checked next.
            Assert.Contains("(0020,0032) DS [0\\0\\2.5]", second);
            Assert.Contains("(0018,0050) DS [2.5]", second);
            Assert.Contains("(0028,0030) DS [0.5\\0.5]", second);
            Assert.Contains("(0010,0020) LO [PID77]", second);
            // The +L option makes dcmdump print the long pixel value in full, so the 16 values of
            // the second slice can be compared.
            Assert.Contains("(7fe0,0010) OW 0100\\0101\\0102\\0103\\0104\\0105\\0106\\0107\\0108\\0109\\010a\\010b\\010c\\010d\\010e\\010f", second);
        }

        [Fact]
        public void EachVolumeDefinitionKeepsItsOwnOriginAndPixelSpacing()
        {
            // A second volume definition of 3 slices, at another origin and with another pixel spacing.
            string dump = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "Data", "volume.dump"));
            // The first item, found by its dump text, and the sequence delimiter after it bound
            // the text that is copied below.
            int start = dump.IndexOf("  (fffe,e000) na (Item with explicit length #=14)", StringComparison.Ordinal);
            int end = dump.IndexOf("(fffe,e0dd)", start, StringComparison.Ordinal);
            // The copy is inserted just before the delimiter, so it becomes the second item, with
            // origin 10\20\30 and pixel spacing 0.7\0.7 in place of the first item's values.
            dump = dump.Insert(end, dump.Substring(start, end - start).Replace("[0\\0\\0]", "[10\\20\\30]").Replace("[0.5\\0.5]", "[0.7\\0.7]"));
            // Range(0x300, 0x300) gives 0x300 to 0x5FF. Keeping only values whose second hex digit
            // is 0 leaves 0x300-0x30F, 0x400-0x40F and 0x500-0x50F, 48 values, which are appended
            // to the dump's last line for the 3 added slices.
            dump = dump.TrimEnd('\n') + string.Concat(Enumerable.Range(0x300, 0x300).Where(v => (v & 0xF0) == 0).Select(v => "\\" + v.ToString("x"))) + "\n";
            string output;
            string[] slices = Convert("Volume2CTConverter", Dcmtk.Make(folder, "volumes", dump.Replace("MODALITY", "CT"), ""), out output, CTEnabled);
            Assert.Equal(6, slices.Length);
            // Sorted by name, indices 2 and 3 are the last slice of the first volume and the first
            // slice of the second.
            string last = Dcmtk.Run("dcmdump", "+L " + slices[2]), first = Dcmtk.Run("dcmdump", "+L " + slices[3]);
            // The third slice of the first volume sits two spacings of 2.5 along z, at 5, and
            // keeps its volume's pixel spacing of 0.5.
            Assert.Contains("(0020,0032) DS [0\\0\\5]", last);
            Assert.Contains("(0028,0030) DS [0.5\\0.5]", last);
            Assert.Contains("(0020,0032) DS [10\\20\\30]", first);
            Assert.Contains("(0028,0030) DS [0.7\\0.7]", first);
        }

        [Fact]
        public void EachVolumeOfAnEnhancedXA3DStartsAtItsOwnOrigin()
        {
            // A second volume definition of 3 slices, at another origin.
            string dump = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "Data", "volume.dump"));
            int start = dump.IndexOf("  (fffe,e000) na (Item with explicit length #=14)", StringComparison.Ordinal);
            int end = dump.IndexOf("(fffe,e0dd)", start, StringComparison.Ordinal);
            dump = dump.Insert(end, dump.Substring(start, end - start).Replace("[0\\0\\0]", "[10\\20\\30]"));
            dump = dump.TrimEnd('\n') + string.Concat(Enumerable.Range(0x300, 0x300).Where(v => (v & 0xF0) == 0).Select(v => "\\" + v.ToString("x"))) + "\n";
            string output;
            string[] xa = Convert("Volume2XA3DConverter", Dcmtk.Make(folder, "volumes", dump.Replace("MODALITY", "XA"), ""), out output, XA3DEnabled);
            // There is one (0020,0032) line per frame, so 6 lines means 3 frames from each volume.
            string[] positions = Dcmtk.Run("dcmdump", "+L " + xa.Single()).Split('\n').Where(l => l.Contains("(0020,0032)")).ToArray();
            Assert.Equal(6, positions.Length);
            Assert.Contains("[0\\0\\5]", positions[2]);
            // The fourth frame is the first slice of the second volume, the one after it a spacing further along z.
            Assert.Contains("[10\\20\\30]", positions[3]);
            // 30 plus one spacing of 2.5 gives 32.5.
            Assert.Contains("[10\\20\\32.5]", positions[4]);
        }

        [Fact]
        public void RawDataAndBackRestoresTheOriginalClassAndInstance()
        {
            string output;
            string[] raw = Convert("RawDataConverter", Make("mrs", "spectroscopy.dump", "MR"), out output, RawEnabled);
            string rawDump = Dcmtk.Run("dcmdump", raw.Single());
            Assert.Contains("(0008,0016) UI =RawDataStorage", rawDump);
            // The raw object's instance UID is the original's 1.2.3.4.5.6.7.8.1 with .3 appended,
            // and the original's class is kept in (0008,001b).
            Assert.Contains("(0008,0018) UI [1.2.3.4.5.6.7.8.1.3]", rawDump);
            Assert.Contains("(0008,001b) UI =MRSpectroscopyStorage", rawDump);
            Assert.Contains("(0008,0023) DA [20240102]", rawDump);   // content date from the series date
            Assert.Contains("(0008,9123) UI [2.25.217632108430928360848950996530904684643]", rawDump);   // the system's implementation class UID
            // Only the text before the first (2001,1082) is searched, so an echo time element
            // later in the dump does not count.
            Assert.DoesNotContain("(0018,0081)", rawDump.Split(new[] { "(2001,1082)" }, StringSplitOptions.None)[0]);   // echo time left out

            // The single raw file is converted back, and this direction needs no in-param.
            string[] original = Convert("RawToOriginalSOPConverter", raw.Single(), out output);
            string back = Dcmtk.Run("dcmdump", original.Single());
            Assert.Contains("(0008,0016) UI =MRSpectroscopyStorage", back);
            Assert.Contains("(0008,0018) UI [1.2.3.4.5.6.7.8.1]", back);
            Assert.DoesNotContain("(0008,001b)", back);
            Assert.Contains("(5600,0020) OB 01\\02\\03\\04", back);
        }

        [Fact]
        public void VolumeToEnhancedXA3DAndBackKeepsTheVolumeInstance()
        {
            string output;
            string[] xa = Convert("Volume2XA3DConverter", Make("volume", "volume.dump", "XA"), out output, XA3DEnabled);
            string xaDump = Dcmtk.Run("dcmdump", xa.Single());
            Assert.Contains("(0008,0016) UI =XRay3DAngiographicImageStorage", xaDump);
            Assert.Contains("(0008,0018) UI [1.2.3.4.9.1.1]", xaDump);
            Assert.Contains("(0008,001b) UI [1.3.46.670589.2.11.1.1]", xaDump);
            Assert.Contains("(0028,0008) IS [3]", xaDump);
            Assert.Contains("(0020,0032) DS [0\\0\\5]", xaDump);   // third frame: two spacings along z
            // The shared functional groups' pixel measures: slice thickness (the volume's spacing) and pixel spacing.
            Assert.Contains("(0028,9110) SQ", xaDump);
            Assert.Contains("(0018,0050) DS [2.5]", xaDump);
            Assert.Contains("(0028,0030) DS [0.5\\0.5]", xaDump);

            // The restored object's class is the UID that the XA object carried in (0008,001b).
            // Its instance UID 1.2.3.4.9.1 is the XA object's 1.2.3.4.9.1.1 without the last
            // component.
            string[] volume = Convert("XA3D2VolumeConverter", xa.Single(), out output);
            string volumeDump = Dcmtk.Run("dcmdump", volume.Single());
            Assert.Contains("(0008,0016) UI [1.3.46.670589.2.11.1.1]", volumeDump);
            Assert.Contains("(0008,0018) UI [1.2.3.4.9.1]", volumeDump);
            Assert.DoesNotContain("(0008,001b)", volumeDump);
            Assert.Contains("(2001,70a6) US 3", volumeDump);   // slices of reconstruction 1
            Assert.Contains("(2001,70a3) FD 1\\0\\0\\0\\1\\0\\0\\0\\1 ", volumeDump);   // the same axes: one spacing a slice
        }

        /// <summary>
        /// The CT slice matches the query on CTImage, and it matches the like 'PID*' clause through
        /// its 0x00100020 value PID77. It fails both MR-only queries. SkipSopConverter skips
        /// without any filter given.
        /// </summary>
        [Theory]
        [InlineData("ExportFilterConverter", FilterCriterion + "select * from CTImage", true)]
        [InlineData("ExportFilterConverter", FilterCriterion + "select * from Image where 0x00080060 = 'MR' or 0x00100020 like 'PID*'", true)]
        [InlineData("ExportFilterConverter", FilterCriterion + "select * from MRImage", false)]
        [InlineData("ExportFilterConverter", FilterCriterion + "select * from Image where 0x00080060 = 'MR'", false)]
        [InlineData("SkipSopConverter", null, true)]
        public void ObjectsMatchingAFilterAreSkippedAndRecorded(string alias, string inParam, bool skipped)
        {
            string output;
            string ct = Make("volume", "volume.dump", "CT");
            // The filter works on a CT image, so the volume is converted first. Index 0 is the
            // first slice, instance 1.2.3.4.9.1.1.1, which is the UID the skip line names.
            ct = Convert("Volume2CTConverter", ct, out output, CTEnabled)[0];
            // A null inParam means no extra argument at all, not an empty one.
            string[] written = Convert(alias, ct, out output, inParam == null ? new string[0] : new[] { inParam });
            // A skipped object is named in the output and writes no file, while one that passes is
            // written exactly once.
            Assert.Equal(skipped, output.Contains("skipped 1.2.3.4.9.1.1.1"));
            Assert.Equal(skipped ? 0 : 1, written.Length);
        }

        [Theory]
        [InlineData("RawDataConverter", "spectroscopy.dump", "MR", "0x30011E08=1.2.840.10008.5.1.4.1.1.2")]   // raw data not enabled
        [InlineData("Volume2CTConverter", "spectroscopy.dump", "MR", CTEnabled)]   // not a volume
        [InlineData("Volume2CTConverter", "volume.dump", "CT", XA3DEnabled)]   // CT not enabled
        [InlineData("Volume2XA3DConverter", "volume.dump", "CT", XA3DEnabled)]   // a CT volume
        [InlineData("XA3D2VolumeConverter", "volume.dump", "XA", null)]   // not an XA 3D image
        [InlineData("RawToOriginalSOPConverter", "spectroscopy.dump", "MR", null)]   // not raw data
        public void AConverterRefusesObjectsOutsideItsRules(string alias, string dump, string modality, string inParam)
        {
            string output;
            string input = Make("input", dump, modality);
            // Exit code 1 together with the "cannot convert" line marks a refusal, and the output
            // folder is never listed.
            Assert.Equal(1, HostRun.Run(out output, new[] { "sopconvert", alias, input, Path.Combine(folder, "out") }.Concat(inParam == null ? new string[0] : new[] { inParam }).ToArray()));
            Assert.Contains(alias + " cannot convert", output);
        }
    }
}

namespace Tests
{
    /// <summary>The CD export helpers run from the start (cdhelpers) on the Media repository: a medium folder with a DICOMDIR.</summary>
    [Collection("DICOM media home")]
    public class CdHelperTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets a fresh folder that holds the medium, the extra files and the
        /// viewer.
        /// </summary>
        private readonly string folder = HostRun.NewFolder();
        private readonly string medium, extras, viewer;

        public CdHelperTests()
        {
            medium = Path.Combine(folder, "medium");
            extras = Path.Combine(folder, "extras");
            viewer = Path.Combine(folder, "viewer");
            Directory.CreateDirectory(Path.Combine(medium, "IMAGES"));
            Directory.CreateDirectory(Path.Combine(extras, "docs"));
            Directory.CreateDirectory(Path.Combine(viewer, "lib"));
            string dump = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "Data", "media-image.dump");
            // dcmmkdir runs inside the medium so that IMAGES/IM000001 is a relative path, and it
            // writes the DICOMDIR beside the IMAGES folder.
            Dcmtk.Run("dump2dcm", dump + " " + Path.Combine(medium, "IMAGES", "IM000001"));
            Dcmtk.Run("sh", "-c \"cd " + medium + " && dcmmkdir --general-purpose +r IMAGES/IM000001\"");
            // Two .txt files of 5 bytes each, one of them in a sub-folder, give the 2 files and 10
            // bytes counted in the first test.
            File.WriteAllText(Path.Combine(extras, "a.txt"), "new a");
            File.WriteAllText(Path.Combine(extras, "docs", "b.txt"), "new b");
            File.WriteAllText(Path.Combine(viewer, "VIEWER.EXE"), "viewer");
            File.WriteAllText(Path.Combine(viewer, "lib", "core.dll"), "library");
            // These variables are process-wide. Tests in the "DICOM media home" collection do not
            // run in parallel, so they cannot overwrite each other's values.
            Environment.SetEnvironmentVariable("DICOM_MEDIA_HOME", medium);
            Environment.SetEnvironmentVariable("DICOM_VIEWER_DIR", viewer);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Runs cdhelpers with the fixed in-params plus the given ones, fails on a nonzero exit
        /// code, and returns the console output.
        /// </summary>
        private string Run(params string[] inParams)
        {
            string output;
            // Each run names the Media repository, the extras folder and the target folder name
            // EXTRA, under which the copies appear on the medium. The test's own in-params follow.
            Assert.Equal(0, HostRun.Run(out output, new[] { "cdhelpers", "Media", "0x30011208=" + extras, "0x3001120A=EXTRA" }.Concat(inParams).ToArray()));
            return output;
        }

        private bool OnMedium(string path)
        {
            return File.Exists(Path.Combine(medium, path));
        }

        [Fact]
        public void TheExtrasAndTheViewerAreCopiedAndTheIHEFilesWritten()
        {
            // Compared with the next test, this run adds 0x300114A4 and leaves out 0x30011468.
            string output = Run("0x30011209=*.txt", "0x300114A4=true", "0x300114B8=true");
            Assert.Contains("additional files 2 (10 bytes)", output);
            Assert.True(OnMedium("EXTRA/a.txt") && OnMedium("EXTRA/docs/b.txt"));
            Assert.True(OnMedium("VIEWER/VIEWER.EXE") && OnMedium("VIEWER/lib/core.dll"));
            Assert.True(OnMedium("IHE_PDI/STYLE.CSS"));
            string readme = File.ReadAllText(Path.Combine(medium, "README.TXT"));
            Assert.Contains("Created by: ConnectivityHost CONNHOST_1", readme);
            Assert.Contains("Creating institution: Connectivity Test Site", readme);
            Assert.Contains("PID001, Doe^John<br />", readme);
            Assert.Contains("A DICOM viewer is included: start VIEWER\\VIEWER.EXE", readme);
            // No bare <viewerpresent> marker may remain in the written README.
            Assert.DoesNotContain("<viewerpresent>", readme);
            Assert.DoesNotContain("continues on another medium", readme);
            string index = File.ReadAllText(Path.Combine(medium, "INDEX.HTM"));
            Assert.Contains("<a href=\"VIEWER\\VIEWER.EXE\">", index);
            // The page may legitimately contain 140%, and any other percent sign left behind fails
            // the check.
            Assert.DoesNotContain("%", index.Replace("140%", ""));
        }

        [Fact]
        public void AnAnonymizedMediumWithoutViewerHidesTheSiteAndTheViewer()
        {
            // Compared with the test above, 0x300114A4 is left out and 0x30011468=TRUE is added.
            Run("0x30011209=*.txt", "0x30011468=TRUE", "0x300114B8=true");
            string readme = File.ReadAllText(Path.Combine(medium, "README.TXT"));
            Assert.Contains("Creating institution: Name:Data Anonymized", readme);
            Assert.Contains("Address:Data Anonymized", readme);
            Assert.DoesNotContain("Connectivity Test Site", readme);
            Assert.DoesNotContain("viewer is included", readme);
            Assert.False(Directory.Exists(Path.Combine(medium, "VIEWER")));
            Assert.DoesNotContain("viewer is included", File.ReadAllText(Path.Combine(medium, "INDEX.HTM")));
        }

        [Theory]
        [InlineData("*.txt", "DoNotOverwrite", true)]   // a file the medium has is kept; a pattern reaches into sub-folders
        [InlineData("*.txt", "NoSuchPolicy", true)]     // an unknown policy does not overwrite either
        [InlineData("a.txt", "DoNotOverwrite", false)]  // a plain name is looked for in the source folder only
        public void ExtraFilesFollowTheWritePolicyAndThePatterns(string pattern, string policy, bool subFolder)
        {
            // A file already on the medium, whose content differs from the source's "new a", shows
            // whether the policy overwrote it.
            Directory.CreateDirectory(Path.Combine(medium, "EXTRA"));
            File.WriteAllText(Path.Combine(medium, "EXTRA", "a.txt"), "old a");
            Run("0x30011209=" + pattern, "0x30011452=" + policy);
            Assert.Equal("old a", File.ReadAllText(Path.Combine(medium, "EXTRA", "a.txt")));
            Assert.Equal(subFolder, OnMedium("EXTRA/docs/b.txt"));
            Assert.False(OnMedium("README.TXT"));   // no IHE media files unless asked for
        }
    }
}
