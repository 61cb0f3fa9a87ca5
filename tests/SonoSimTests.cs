/*
 * Tests the installation info for a product that is driven through a command-line tool whose
 * location is stored in the registry. The test writes a shell script to act as that tool. The
 * script appends each call's arguments to asked.txt beside itself and prints a fixed answer for
 * each known flag. This lets the test check the info's version, paths, update URLs and upgrade
 * call.
 */
using System.IO;
using UnifiedTools;
using UnifiedTools_CS;
using Xunit;

namespace UnifiedTools.Tests
{
    public class SonoSimTests
    {
        private const string ToolKey = @"HKEY_CURRENT_USER\Software\SonoSim\SonoSimController";

        private const string Tool = @"echo ""$@"" >> ""$(dirname ""$0"")/asked.txt""
case ""$1"" in
    --current-version) echo ""  4.5.6  "" ;;
    --latest-version) echo 4.6.0 ;;
    --download-url) echo http://127.0.0.1/sonosim.exe ;;
    --release-notes-url) echo http://127.0.0.1/notes ;;
    --upgrade-download-size) echo 1234 ;;
    --case-legend-url) echo http://127.0.0.1/legend ;;
    --self-update|--upgrade) ;;
    *) exit 1 ;;
esac";

        [Fact]
        public void TheProductIsRunThroughItsTool()
        {
            using (var scope = new RegistryScope())
            {
                string folder = scope.Folder();
                string tool = ToolScript.Write(folder, "sonosim.sh", Tool);
                scope.Set(ToolKey, "location", tool);

                var info = new SonoSimInstallationProductInfo();
                Assert.True(info.Installed);
                // The tool prints "  4.5.6  " with spaces, so the version is expected to be
                // trimmed.
                Assert.Equal("4.5.6", info.Version);
                Assert.Equal(folder, info.InstallPath);
                Assert.Equal("\"" + tool + "\" --x", info.GetToolString("--x"));

                Assert.Equal("cmd://\"" + tool + "\" --latest-version", info.GetUpdateVersionURL(false, AutoUpdateURLHelper.AutoUpdateLocationEnum.Release));
                Assert.Equal("cmd://\"" + tool + "\" --download-url", info.GetUpdateDownloadURL(false, AutoUpdateURLHelper.AutoUpdateLocationEnum.Release));
                Assert.True(info.InitializeAutoUpdate());
                Assert.Equal("http://127.0.0.1/notes", info.GetUpdateInformationURL(AutoUpdateURLHelper.AutoUpdateLocationEnum.Release));
                Assert.True(info.IsDownloadSeparate());
                Assert.Equal(1234, info.GetUpdateSize());
                Assert.Equal("http://127.0.0.1/legend", info.GetCaseLegendsURL());

                Assert.True(info.InstallDownloadedFile("/tmp/sonosim-upgrade.exe", out bool success, out string error));
                Assert.True(success);
                // The upgrade is checked through the arguments the script logged.
                Assert.Contains("--upgrade --upgrade-path=/tmp/sonosim-upgrade.exe", File.ReadAllText(Path.Combine(folder, "asked.txt")));

                InstallationManager.Instance.Initialize();
                Assert.Equal("4.5.6", InstallationManager.Instance.GetInstallation(InstallationManager.InstallationEnum.SonoSim).Version);
            }
        }

        [Fact]
        public void WithoutARegisteredToolItIsNotInstalled()
        {
            // No RegistryScope sets the tool key here, so this relies on it being absent from the
            // registry.
            Assert.False(new SonoSimInstallationProductInfo().Installed);
        }
    }
}
