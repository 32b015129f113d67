using System;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>piim delete on the PIIM USB repository (drive folder U:, see PiimMediaTests): the delete controller removes the object.</summary>
    [Collection("PiimMedia")]
    public class PiimDeleteTests : IDisposable
    {
        private const string Image = "IMAGE+<PATIENT>PID001<STUDY>1.2.826.0.1.3680043.2.1125.1.2<SERIES>1.2.826.0.1.3680043.2.1125.1.3<IMAGE>1.2.826.0.1.3680043.2.1125.1.1.1";

        public PiimDeleteTests()
        {
            // "U:" is a relative path here, so it names a folder in the working directory.
            Directory.CreateDirectory(Path.Combine("U:", "IMAGES"));
            string dump = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "Data", "media-image.dump");
            Dcmtk.Run("dump2dcm", dump + " " + Path.Combine("U:", "IMAGES", "IM000001"));
            // The link makes "U:\" resolve to the same folder, so paths written with a drive
            // backslash still reach it.
            Dcmtk.Run("sh", "-c \"cd U: && dcmmkdir --general-purpose +r IMAGES/IM000001 && cd .. && ln -sfn U: 'U:\\'\"");
        }

        public void Dispose()
        {
            // Both the folder and the link go. The PiimMedia collection keeps the tests that share
            // U: from running together.
            Dcmtk.Run("sh", "-c \"rm -rf U: 'U:\\'\"");
        }

        [Fact]
        public void ADeletedImageIsGoneFromTheMediumAndAnUnknownRoidFails()
        {
            string output;
            Assert.Equal(0, HostRun.Run(out output, "piim", "delete", "PiimUSB", Image));
            Assert.Contains("deleted " + Image, output);
            Assert.False(File.Exists(Path.Combine("U:", "IMAGES", "IM000001")));
            Assert.DoesNotContain("IMAGES\\IM000001", Dcmtk.Run("dcmdump", Path.Combine("U:", "DICOMDIR")));
            Assert.Equal(0, HostRun.Run(out output, "piim-media", "list", "PiimUSB"));
            Assert.DoesNotContain(Image, output);
            // A second delete of the same ROID has nothing left to remove.
            Exception unknown = Assert.ThrowsAny<Exception>(() => HostRun.Run(out output, "piim", "delete", "PiimUSB", Image));
            Assert.Contains("No such object", unknown.Message);
        }
    }
}
