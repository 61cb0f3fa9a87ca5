/*
 * xUnit tests of auto-update setup and URL building. One test installs a product inside a
 * RegistryScope and expects InitializeAutoUpdate to fail until an Updater.txt file sits in the
 * install folder. It then checks the launch command, icon, version, download and information URLs
 * taken from that file. The other tests check how AutoUpdateURLHelper.GetURL rewrites a URL for
 * each location and subfolder, and that Encrypt and Decrypt round-trip.
 */
using System.IO;
using UnifiedTools;
using UnifiedTools_CS;
using Xunit;

namespace UnifiedTools.Tests
{
    public class AutoUpdateTests
    {
        /// <summary>
        /// Shorthand for the location that most of the assertions below use.
        /// </summary>
        private const AutoUpdateURLHelper.AutoUpdateLocationEnum Release = AutoUpdateURLHelper.AutoUpdateLocationEnum.Release;

        [Fact]
        public void AnUpdaterFileSetsUpTheAutoUpdate()
        {
            using (var scope = new RegistryScope())
            {
                string folder = scope.Folder();
                InstallationProductInfo info = scope.InstallInstructor("8.1.2.3", folder);
                // The folder has no Updater.txt yet, so initialization is expected to report
                // false.
                Assert.False(info.InitializeAutoUpdate());

                File.WriteAllLines(Path.Combine(folder, "Updater.txt"), new[] {
                    "versionUrl=http://updates.local/software/release/LLEAP/version.txt",
                    "downloadUrl=http://updates.local/software/release/LLEAP/patch.exe",
                    "bigVersionUrl=http://updates.local/software/release/LLEAP/full_version.txt?channel=stable",
                    "bigDownloadUrl=http://updates.local/software/release/LLEAP/full.exe",
                    "title=LLEAP",
                    @"regMain=Software\Zalrevel Medical\Zalrevel Instructor Application",
                    "launch=InstructorApplication.exe /minimized",
                    "icon=lleap.ico",
                    "infoURL=http://updates.local/software/release/LLEAP/notes.html" });

                Assert.True(info.InitializeAutoUpdate());
                Assert.Equal("InstructorApplication.exe /minimized", info.MainExecutable);
                Assert.Equal("lleap.ico", info.Icon);
                // The http scheme is expected to become https, with an rnd query parameter
                // appended. Only the prefix is checked, so whatever follows rnd= is not tested.
                Assert.StartsWith("https://updates.local/software/release/LLEAP/version.txt?rnd=", info.GetUpdateVersionURL(false, Release));
                Assert.StartsWith("https://updates.local/software/release/LLEAP/patch.exe?rnd=", info.GetUpdateDownloadURL(false, Release));
                // This file URL already carries a query, so rnd is expected to be joined with &
                // instead of ?.
                Assert.StartsWith("https://updates.local/software/release/LLEAP/full_version.txt?channel=stable&rnd=", info.GetUpdateVersionURL(true, Release));
                Assert.StartsWith("https://updates.local/software/release/LLEAP/full.exe?rnd=", info.GetUpdateDownloadURL(true, Release));
                // The information URL gets the https scheme but no rnd parameter, so the whole
                // value is compared.
                Assert.Equal("https://updates.local/software/release/LLEAP/notes.html", info.GetUpdateInformationURL(Release));

                // Passing true is expected to change the launch argument from /minimized to
                // /configure.
                Assert.True(info.InitializeAutoUpdate(true));
                Assert.Equal("InstructorApplication.exe /configure", info.MainExecutable);
            }
        }

        [Fact]
        public void UrlsArePlacedByLocation()
        {
            const string url = "http://updates.local/software/release/LLEAP/setup.exe";

            Assert.Equal("https://updates.local/software/release/LLEAP/setup.exe", AutoUpdateURLHelper.GetURL(url, Release, null));
            // Beta replaces the release path segment, and a non-null third argument is inserted as
            // a folder just before the file name.
            Assert.Equal("https://updates.local/software/beta/LLEAP/setup.exe", AutoUpdateURLHelper.GetURL(url, AutoUpdateURLHelper.AutoUpdateLocationEnum.Beta, null));
            Assert.Equal("https://updates.local/software/beta/LLEAP/ws/setup.exe", AutoUpdateURLHelper.GetURL(url, AutoUpdateURLHelper.AutoUpdateLocationEnum.Beta, "ws"));
            // An empty URL comes back as an empty string, not null.
            Assert.Equal("", AutoUpdateURLHelper.GetURL("", Release, null));
            // With the Dev location and this encrypted text as the third argument, GetURL is
            // expected to return null.
            Assert.Null(AutoUpdateURLHelper.GetURL(url, AutoUpdateURLHelper.AutoUpdateLocationEnum.Dev, AutoUpdateURLHelper.Encrypt("Nightly:1")));
        }

        [Fact]
        public void EncryptedTextDecryptsBack()
        {
            Assert.Equal("some text", AutoUpdateURLHelper.Decrypt(AutoUpdateURLHelper.Encrypt("some text")));
        }
    }
}
