using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The ACR-NEMA MOD repository of the start's config, on a disk image made by tests/Data/make_mod_image.py.</summary>
    public class ModTests : IDisposable
    {
        private readonly string home = HostRun.NewFolder();
        private readonly string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "Data", "make_mod_image.py");

        public ModTests()
        {
            Dcmtk.Run("python3", script + " " + Path.Combine(home, "PHYSICALDRIVE1.img"));
            Environment.SetEnvironmentVariable("MOD_HOME", home);
        }

        public void Dispose()
        {
            Directory.Delete(home, true);
        }

        [Fact]
        public void PatientKeysObjectKeysAndAnObjectAreReadFromTheDiskImage()
        {
            string output;
            Assert.Equal(0, HostRun.Run(out output, "repo", "list", "MOD"));
            // The patient key directory spans two sectors: ten patients, the last ones read across the boundary.
            Assert.Contains("PKey <PKey>9", output);
            Assert.Contains("OKey <OKey>1+<PKey>0 ref ", output);
            // The key fields are text: the image keys read as numbers.
            Assert.Equal(0, HostRun.Run(out output, "repo", "access", "MOD", "<OKey>1+<PKey>0"));
            Assert.Contains("0x00280010 4\n0x00280011 4\n0x00280100 16\n", output.Replace("\r", ""));
            Assert.Equal(0, HostRun.Run(out output, "repo", "access", "MOD", "<PKey>0"));
            Assert.Contains("Doe^John", output);
            Assert.Equal(0, HostRun.Run(out output, "repo", "access", "MOD", "30:1:<OKey>0+<PKey>0"));
            Assert.Contains("type CompositeDataObject", output);
            Assert.Contains("0x00080001 128", output);
            Assert.Contains("0x7FE00010 ", output);
        }

        [Fact]
        public void AKeyFieldTheDictionaryDoesNotKnowKeepsJustItsOwnBytes()
        {
            Dcmtk.Run("python3", script + " " + Path.Combine(home, "PHYSICALDRIVE1.img") + " --private");
            string output;
            Assert.Equal(0, HostRun.Run(out output, "repo", "access", "MOD", "<OKey>1+<PKey>0"));
            // The private field's 16 spaces as bytes, no more.
            Assert.Contains("0x00091001 " + string.Join("\\", Enumerable.Repeat("32", 16)) + "\n", output.Replace("\r", ""));
        }

        [Fact]
        public void AShadowAttributeOfTheDefaultBulkTagsIsReadAsBulkData()
        {
            Dcmtk.Run("python3", script + " " + Path.Combine(home, "PHYSICALDRIVE1.img") + " --shadow");
            string output;
            Assert.Equal(0, HostRun.Run(out output, "repo", "access", "MOD", "30:1:<OKey>0+<PKey>0"));
            // (8001,0001) is one of the access level's default bulk tags, as the pixel data is.
            Assert.Contains("0x80010001 Zentevik.EvvaVex.Private.Base.DataAccess.Bulk.BulkData", output);
        }
    }
}
