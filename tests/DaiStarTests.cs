/*
 * Runs the start program's repo and perform jobs against the DaiStar and DaiStar2 repositories of
 * its config, using DICOM files built by dump2dcm. Each test stores objects, then checks the
 * identifiers printed by list, the attributes printed by access and the status lines of the Delete
 * and Transfer performers. DAISTAR_ROOT points into the per-test folder that Dispose deletes, so
 * nothing stored outlives a test.
 */
using System;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>The DAIStar storage repository jobs of the start program (repository DaiStar of its config).</summary>
    public class DaiStarTests : IDisposable
    {
        private readonly string folder = HostRun.NewFolder();

        public DaiStarTests()
        {
            // Set for the whole process before any run, under the folder that Dispose removes.
            Environment.SetEnvironmentVariable("DAISTAR_ROOT", Path.Combine(folder, "device"));
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void StoreBrowseAccessAndDeleteAnImage()
        {
            string file = Dcmtk.Make(folder, "image",
                "(0008,0016) UI [1.2.840.10008.5.1.4.1.1.7]\n(0008,0018) UI [1.2.3.4.5]\n(0008,0060) CS [OT]\n" +
                "(0010,0010) PN [Doe^John]\n(0010,0020) LO [PID1]\n(0020,000d) UI [1.2.3.1]\n(0020,000e) UI [1.2.3.1.1]\n", "");
            string output;
            Assert.Equal(0, HostRun.Run(out output, "repo", "store", "DaiStar", file));
            const string image = "<PATIENT>PID1<STUDY>1.2.3.1<SERIES>1.2.3.1.1<IMAGE>1.2.3.4.5";
            Assert.Equal("stored " + image, output.Trim());
            string state = Dcmtk.Make(folder, "state",
                "(0008,0016) UI [1.2.840.10008.5.1.4.1.1.11.1]\n(0008,0018) UI [1.2.3.4.6]\n(0010,0020) LO [PID1]\n(0020,000d) UI [1.2.3.1]\n(0020,000e) UI [1.2.3.1.1]\n", "");
            Assert.Equal(0, HostRun.Run(out output, "repo", "store", "DaiStar", state));   // no image: its directory record type
            // Same patient, study and series as the image, so both objects are listed under one
            // series.
            Assert.Equal("stored <PATIENT>PID1<STUDY>1.2.3.1<SERIES>1.2.3.1.1<PRESENTATION>1.2.3.4.6", output.Trim());
            Assert.Equal(0, HostRun.Run(out output, "repo", "list", "DaiStar"));
            Assert.Contains("SERIES <PATIENT>PID1<STUDY>1.2.3.1<SERIES>1.2.3.1.1", output);
            Assert.Contains("IMAGE " + image, output);
            // Access by the plain identifier prints the stored attributes, such as the patient
            // name.
            Assert.Equal(0, HostRun.Run(out output, "repo", "access", "DaiStar", image));
            Assert.Contains("0x00100010 Doe^John", output);
            Assert.Equal(0, HostRun.Run(out output, "repo", "access", "DaiStar", "DEV1:" + image));   // through its composite
            Assert.DoesNotContain("0x7FE00010", output);   // no pixel data in it
            Assert.Equal(0, HostRun.Run(out output, "repo", "delete", "DaiStar", image));
            Assert.Equal(0, HostRun.Run(out output, "repo", "list", "DaiStar"));
            // Only the image is gone; the presentation object of the same series is still listed.
            Assert.DoesNotContain("IMAGE " + image, output);
            Assert.Contains("<PRESENTATION>1.2.3.4.6", output);
        }

        [Fact]
        public void DeletePerformerRemovesTheSelectedObjectAndFailsWhenItIsGone()
        {
            string file = Dcmtk.Make(folder, "image",
                "(0008,0016) UI [1.2.840.10008.5.1.4.1.1.7]\n(0008,0018) UI [1.2.3.4.9]\n(0010,0020) LO [PID2]\n" +
                "(0020,000d) UI [1.2.3.2]\n(0020,000e) UI [1.2.3.2.1]\n", "");
            string output;
            Assert.Equal(0, HostRun.Run(out output, "repo", "store", "DaiStar", file));
            string inParams = Path.Combine(folder, "in.txt");
            // The in-params file names the repository DaiStar and, as a roid, the identifier of
            // the image just stored.
            File.WriteAllText(inParams, "0x30012005 = DaiStar\n0x30012004 roid = <PATIENT>PID2<STUDY>1.2.3.2<SERIES>1.2.3.2.1<IMAGE>1.2.3.4.9\n");
            Assert.Equal(0, HostRun.Run(out output, "perform", "Delete", inParams));
            Assert.Contains("status Success", output);
            Assert.Equal(0, HostRun.Run(out output, "repo", "list", "DaiStar"));
            Assert.DoesNotContain("1.2.3.4.9", output);
            // The object is already gone, so the same request now returns 1 and reports Failure.
            Assert.Equal(1, HostRun.Run(out output, "perform", "Delete", inParams));
            Assert.Contains("status Failure", output);
            Assert.Contains("out 0x3001144D = 13", output);
        }

        [Fact]
        public void TransferPerformerCopiesTheSelectedImageToAnotherRepository()
        {
            // This image carries 2 x 2 pixel data of 4 bytes at 8 bits, so the copy can be checked
            // for it.
            string file = Dcmtk.Make(folder, "image",
                "(0008,0016) UI [1.2.840.10008.5.1.4.1.1.7]\n(0008,0018) UI [1.2.3.4.8]\n(0010,0020) LO [PID3]\n" +
                "(0020,000d) UI [1.2.3.3]\n(0020,000e) UI [1.2.3.3.1]\n(0028,0010) US 2\n(0028,0011) US 2\n(0028,0100) US 8\n" +
                "(0028,0101) US 8\n(0028,0102) US 7\n(0028,0002) US 1\n(0028,0004) CS [MONOCHROME2]\n(7fe0,0010) OB 01\\02\\03\\04\n", "");
            string output;
            Assert.Equal(0, HostRun.Run(out output, "repo", "store", "DaiStar", file));
            string inParams = Path.Combine(folder, "transfer.txt");
            // Source DaiStar and target DaiStar2, with the roid carrying the DEV1 prefix.
            File.WriteAllText(inParams, "type = DORLELIOTransferInParams\n0x30012005 = DaiStar\n0x30012001 = DaiStar2\n" +
                "0x30012004 roid = DEV1:<PATIENT>PID3<STUDY>1.2.3.3<SERIES>1.2.3.3.1<IMAGE>1.2.3.4.8\n");
            Assert.Equal(0, HostRun.Run(out output, "perform", "Transfer", inParams));
            // One object is selected, so progress ends at 1/1.
            Assert.Contains("progress 1/1", output);
            Assert.Contains("status Success", output);
            Assert.Equal(0, HostRun.Run(out output, "repo", "list", "DaiStar2"));
            Assert.Contains("IMAGE <PATIENT>PID3<STUDY>1.2.3.3<SERIES>1.2.3.3.1<IMAGE>1.2.3.4.8", output);
            // In the target repository the same identifier is read with the DEV2 prefix.
            Assert.Equal(0, HostRun.Run(out output, "repo", "access", "DaiStar2", "DEV2:<PATIENT>PID3<STUDY>1.2.3.3<SERIES>1.2.3.3.1<IMAGE>1.2.3.4.8"));
            Assert.Contains("0x00100020 PID3", output);
            // The pixel data came across with the copy.
            Assert.Contains("0x7FE00010", output);
        }
    }
}
