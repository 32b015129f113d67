using System;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>The DICOM media repository of the start's config on a folder with a DICOMDIR made by dcmtk's dcmmkdir.</summary>
    [Collection("DICOM media home")]   // shares DICOM_MEDIA_HOME with CdHelperTests: not run at the same time
    public class MediaTests : IDisposable
    {
        private readonly string medium = HostRun.NewFolder();

        public MediaTests()
        {
            Directory.CreateDirectory(Path.Combine(medium, "IMAGES"));
            string dump = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "Data", "media-image.dump");
            Dcmtk.Run("dump2dcm", dump + " " + Path.Combine(medium, "IMAGES", "IM000001"));
            Dcmtk.Run("sh", "-c \"cd " + medium + " && dcmmkdir --general-purpose +r IMAGES/IM000001\"");
            Environment.SetEnvironmentVariable("DICOM_MEDIA_HOME", medium);
        }

        public void Dispose()
        {
            Directory.Delete(medium, true);
        }

        [Fact]
        public void TheDicomdirRecordsAreBrowsedAndTheImageIsRead()
        {
            string output;
            Assert.Equal(0, HostRun.Run(out output, "repo", "list", "Media"));
            Assert.Contains("PATIENT <PATIENT>PID001", output);
            Assert.Contains("<SERIES>1.2.826.0.1.3680043.2.1125.1.3<IMAGE>1.2.826.0.1.3680043.2.1125.1.1.1 ref IMAGES/IM000001", output);
            Assert.Equal(0, HostRun.Run(out output, "repo", "access", "Media", Path.Combine(medium, "IMAGES", "IM000001")));
            Assert.Contains("type IMAGE", output);
            Assert.Contains("0x00100010 Doe^John", output);
            Assert.Contains("0x00280010 4", output);
        }
    }
}
