/*
 * Checks three things in the update library: a firmware manifest is saved to a file and read back,
 * a package manifest is parsed from hand-written JSON, and a Windows updates summary is built from
 * a list of updates.
 */
using System.IO;
using Lleap.Simulator.Update.Library;
using UnifiedTools;
using Xunit;

namespace UnifiedTools.Tests
{
    public class ManifestTests
    {
        [Fact]
        public void AFirmwareManifestIsSavedAndReadBack()
        {
            // GetTempFileName creates an empty file; the finally block deletes it even when an
            // assertion fails.
            string path = Path.GetTempFileName();
            try
            {
                new FirmwareManifest { identifier = "bb", name = "Baseboard", version = "2.7", updater = FirmwareManifest.UPDATER_BASEBOARD, filename = "bb.hex", md5Hash = "abc" }.Save(path);

                // Only some fields are compared; name and md5Hash are written but not checked.
                FirmwareManifest manifest = FirmwareManifest.CreateFromFile(path);
                Assert.Equal("bb", manifest.identifier);
                Assert.Equal("2.7", manifest.version);
                Assert.Equal(FirmwareManifest.UPDATER_BASEBOARD, manifest.updater);
                Assert.Equal("bb.hex", manifest.filename);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void AnInstallationPackageManifestCarriesItsPatch()
        {
            string path = Path.GetTempFileName();
            try
            {
                // Top-level keys are snake_case while the patchinfo keys are PascalCase. Product
                // is given as the enum's name, and the test expects it back as the enum value.
                File.WriteAllText(path, @"{ ""idpackage"": ""LLEAP"", ""version"": ""8.1.0.5"", ""size_bytes"": 42,
                    ""patchinfo"": { ""PatchName"": ""Video"", ""PatchID"": 1, ""HandledProducts"": [ { ""Product"": ""InstructorApplication"", ""Version"": ""8.1"" } ] },
                    ""firmware"": [ { ""identifier"": ""bb"", ""version"": ""2.7"" } ] }");

                InstallationPackageManifest manifest = InstallationPackageManifest.CreateFromFile(path);
                Assert.Equal("LLEAP", manifest.idpackage);
                Assert.Equal(42, manifest.size_bytes);
                Assert.Equal("Video", manifest.patchinfo.PatchName);
                Assert.Equal(InstallationManager.InstallationEnum.InstructorApplication, manifest.patchinfo.HandledProducts[0].Product);
                Assert.Equal("2.7", manifest.firmware[0].version);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void AnUpdatesSummaryCountsAndSizesTheUpdates()
        {
            var updates = new WindowsUpdates { error = "none" };
            updates.available.Add(new WindowsUpdateItem { size = 10 });
            updates.available.Add(new WindowsUpdateItem { size = 32 });

            // The summary is expected to count the available items and add up their sizes: 2
            // updates, 10 + 32 = 42, with the error text passed through.
            var summary = new AvailableWindowsUpdatesSummary(updates);
            Assert.Equal(2, summary.updates_available);
            Assert.Equal(42, summary.download_size);
            Assert.Equal("none", summary.error);
        }
    }
}
