/*
 * Tests how patch descriptions are read from XML and when a patch counts as valid. Validity is
 * checked against installed product versions and registry blocks, and against whether the patch's
 * download URL answers; where its icon is saved is also checked. Registry cases run inside a
 * RegistryScope, which installs the instructor product and reloads the installation manager. HTTP
 * cases use a LocalHttpServer on a free loopback port.
 */
using System.Collections.Generic;
using System.IO;
using UnifiedTools;
using UnifiedTools_CS;
using Xunit;

namespace UnifiedTools.Tests
{
    public class PatchCatalogueTests
    {
        private const InstallationManager.InstallationEnum Instructor = InstallationManager.InstallationEnum.InstructorApplication;

        /// <summary>
        /// Builds a one-entry product list; leaving version null gives an entry with no version, as
        /// the handled-product cases use.
        /// </summary>
        private static List<SpecificProductVersion> Products(InstallationManager.InstallationEnum product, string version = null)
        {
            return new List<SpecificProductVersion> { new SpecificProductVersion { Product = product, Version = version } };
        }

        [Fact]
        public void PatchesAreLoadedFromXml()
        {
            // The second patch has no URL and no product lists, so the loader is expected to
            // accept an entry with only a name and an ID.
            string xml = @"<?xml version=""1.0"" encoding=""utf-8""?>
<PatchProductContainer>
  <Patches>
    <PatchProductInfo>
      <PatchName>Video</PatchName>
      <DownloadURL>http://updates.local/video.exe</DownloadURL>
      <PatchID>1</PatchID>
      <RequiredProducts>
        <SpecificProductVersion><Product>InstructorApplication</Product><Version>8.1</Version></SpecificProductVersion>
      </RequiredProducts>
      <HandledProducts>
        <SpecificProductVersion><Product>PatientMonitor</Product></SpecificProductVersion>
      </HandledProducts>
    </PatchProductInfo>
    <PatchProductInfo>
      <PatchName>Setup</PatchName>
      <PatchID>-1</PatchID>
    </PatchProductInfo>
  </Patches>
</PatchProductContainer>";

            PatchProductContainer container = InstallationManager.Instance.LoadPatchesFromString(xml);

            Assert.Equal(2, container.Patches.Count);
            PatchProductInfo video = container.Patches[0];
            Assert.Equal("Video", video.PatchName);
            Assert.Equal("http://updates.local/video.exe", video.DownloadURL);
            // PatchID 1 is expected to equal the VCA value of the enum, and -1 further down the
            // NewProduct value.
            Assert.Equal((int)PatchProductInfo.PatchEnum.VCA, video.PatchID);
            Assert.Equal(Instructor, video.RequiredProducts[0].Product);
            Assert.Equal("8.1", video.RequiredProducts[0].Version);
            Assert.Equal(InstallationManager.InstallationEnum.PatientMonitor, video.HandledProducts[0].Product);
            Assert.Equal((int)PatchProductInfo.PatchEnum.NewProduct, container.Patches[1].PatchID);
        }

        [Fact]
        public void APatchIsValidOnlyForItsInstalledUnblockedProducts()
        {
            using (var scope = new RegistryScope())
            {
                scope.InstallInstructor("8.1.2.3");

                // A patch with ID -1 and no product lists is expected to fail when the first flag
                // is true and pass when it is false.
                Assert.False(new PatchProductInfo { PatchID = -1 }.IsValid(true, false));
                Assert.True(new PatchProductInfo { PatchID = -1 }.IsValid(false, false));

                Assert.True(new PatchProductInfo("p", null, Products(Instructor, "8.1"), null).IsValid(true, false));
                Assert.False(new PatchProductInfo("p", null, Products(Instructor, "9.0"), null).IsValid(true, false));
                Assert.False(new PatchProductInfo("p", null, Products(InstallationManager.InstallationEnum.VitalSim), null).IsValid(true, false));
                Assert.False(new PatchProductInfo("p", null, null, Products(InstallationManager.InstallationEnum.VitalSim)).IsValid(true, false));

                // Valid until SetPatchBlocked marks MU blocked; it is called for the same product
                // under VCA, with MU in its list and the flag true. After that the same patch
                // fails.
                var patch = new PatchProductInfo("p", null, null, Products(Instructor), PatchProductInfo.PatchEnum.MU);
                Assert.True(patch.IsValid(true, false));
                InstallationManager.Instance.SetPatchBlocked(Instructor, PatchProductInfo.PatchEnum.VCA, new List<PatchProductInfo.PatchEnum> { PatchProductInfo.PatchEnum.MU }, true);
                Assert.False(patch.IsValid(true, false));
            }
        }

        [Fact]
        public void APatchIsValidOnlyWhenItsDownloadAnswers()
        {
            var files = new Dictionary<string, string> { { "/a.exe", "payload" }, { "/b.exe", "payload" }, { "/c.exe", "payload" } };
            using (var server = new LocalHttpServer(files))
            {
                foreach (string path in files.Keys)
                    Assert.True(new PatchProductInfo("p", server.BaseUrl + path.Substring(1), null, null).IsValid());
                Assert.False(new PatchProductInfo("p", server.BaseUrl + "missing.exe", null, null).IsValid());
            }
        }

        [Fact]
        public void TheIconIsDownloadedIntoTheSetupFolderOnly()
        {
            string folder = Path.Combine(Path.GetTempPath(), "Zalrevel Simulation Setup Assistant");
            string name = Path.GetRandomFileName();
            // The server only answers the download path plus ".png", so the icon is expected to be
            // fetched from there and saved under the name given as the last constructor argument.
            using (var server = new LocalHttpServer(new Dictionary<string, string> { { "/patch.exe.png", "icon" } }))
            {
                try
                {
                    new PatchProductInfo("p", server.BaseUrl + "patch.exe", null, null, PatchProductInfo.PatchEnum.VCA, name + ".png").TryDownloadIcon();
                    Assert.Equal("icon", File.ReadAllText(Path.Combine(folder, name + ".png")));

                    // Names that climb out with ../ or ..\ must not land in the temp root, and
                    // only the first icon may appear in the setup folder.
                    new PatchProductInfo("p", server.BaseUrl + "patch.exe", null, null, PatchProductInfo.PatchEnum.VCA, "../" + name + "-a.png").TryDownloadIcon();
                    new PatchProductInfo("p", server.BaseUrl + "patch.exe", null, null, PatchProductInfo.PatchEnum.VCA, @"..\" + name + "-b.png").TryDownloadIcon();
                    Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), name + "-a.png")));
                    Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), name + "-b.png")));
                    Assert.Single(Directory.GetFiles(folder), file => file.Contains(name));
                }
                finally
                {
                    // Deletes every file starting with the random name anywhere under the temp
                    // path, covering the setup folder and any file that escaped it.
                    foreach (string file in Directory.GetFiles(Path.GetTempPath(), name + "*", SearchOption.AllDirectories))
                        File.Delete(file);
                }
            }
        }
    }
}
