using System;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>Export to a disc image (perform ExportToVR) from a PIIM removable medium, with the disc-store service of the start (disc-store).</summary>
    [Collection("DICOM media home")]   // shares DICOM_MEDIA_HOME and the disc-store service with MediaTests
    public class ExportMediaTests : IDisposable
    {
        private readonly string folder = HostRun.NewFolder();
        private readonly string medium, image;

        public ExportMediaTests()
        {
            medium = Path.Combine(folder, "medium");
            image = Path.Combine(folder, "image");
            Environment.SetEnvironmentVariable("REMOVABLE_HOME", medium);
            Environment.SetEnvironmentVariable("DICOM_MEDIA_HOME", image);
            Environment.SetEnvironmentVariable("EXPORT_VR_HOME", Path.Combine(folder, "vr"));
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ExportToVRComposesTheDiscImageWithItsDicomdir()
        {
            Directory.CreateDirectory(Path.Combine(medium, "DICOM"));
            Dcmtk.Make(medium, "DICOM/IM1",
                "(0008,0016) UI [1.2.840.10008.5.1.4.1.1.7]\n(0008,0018) UI [1.2.9.7.1.1]\n(0008,0020) DA [20240101]\n" +
                "(0008,0030) TM [120000]\n(0008,0050) SH [ACC7]\n(0008,0060) CS [OT]\n(0008,0064) CS [WSD]\n(0010,0010) PN [Test^Seven]\n" +
                "(0010,0020) LO [PID7]\n(0020,000d) UI [1.2.9.7]\n(0020,000e) UI [1.2.9.7.1]\n(0020,0010) SH [1]\n(0020,0011) IS [1]\n" +
                "(0020,0013) IS [1]\n(0028,0010) US 2\n(0028,0011) US 2\n(0028,0100) US 8\n(0028,0101) US 8\n(0028,0102) US 7\n" +
                "(0028,0002) US 1\n(0028,0004) CS [MONOCHROME2]\n(0028,0103) US 0\n(7fe0,0010) OB 01\\02\\03\\04\n", "+te");
            File.Move(Path.Combine(medium, "DICOM", "IM1.dcm"), Path.Combine(medium, "DICOM", "IM1"));
            Dcmtk.Run("sh", "-c \"cd " + medium + " && dcmmkdir --general-purpose +r DICOM/IM1\"");
            string output;
            Assert.Equal(0, HostRun.Run(out output, "disc-store", "ExportVR", "0"));

            string inParams = Path.Combine(folder, "export.txt");
            File.WriteAllText(inParams, "type = ExportToVRInParams\n0x30012005 = PiimRemovable\n0x30012001 = ExportVR\n0x30012004 roid = PATIENT+<PATIENT>PID7\n");
            Assert.True(HostRun.Run(out output, "perform", "ExportToVR", inParams, "60") == 0, output);
            Assert.Contains("status Success", output);
            Assert.True(File.Exists(Path.Combine(image, "DICOMDIR")));
            Assert.Contains("1.2.9.7.1.1", Dcmtk.Run("dcmdump", Path.Combine(image, "DICOM", "IM_0001")));
        }
    }
}
