/*
 * xUnit tests of how InstallationManager reports installed products. Most tests write registry
 * values or folders inside a RegistryScope and then read entries back through
 * InstallationManager.Instance. They check the version, install path, distribution version and
 * sub-installers, and a product found through an uninstall key's display values or through a
 * folder under ProgramFiles(x86). They also check lookup by a lowercase name, the running
 * installation, and branch and beta values.
 */
using System;
using System.IO;
using Lleap.Common.Abstractions;
using UnifiedTools;
using Xunit;

namespace UnifiedTools.Tests
{
    public class CatalogueTests
    {
        /// <summary>
        /// Returns the singleton's current entry for a product. Tests call it after the registry is
        /// written, so the entry reflects those values.
        /// </summary>
        private static InstallationProductInfo Get(InstallationManager.InstallationEnum product)
        {
            return InstallationManager.Instance.GetInstallation(product);
        }

        [Fact]
        public void InstructorApplicationIsReadFromItsUninstallKeys()
        {
            using (var scope = new RegistryScope())
            {
                string folder = scope.Folder();
                // The distribution version is written on its own uninstall key before the install
                // helper runs, and is expected back in info.DistributionVersion.
                scope.Set(InstallationManager.UINSTALL_REG_BASE_KEY + "Instructor Application Distribution", "VersionNr", "8.1");

                InstallationProductInfo info = scope.InstallInstructor("8.1.2.3", folder);

                Assert.True(info.Installed);
                Assert.Equal("8.1.2.3", info.Version);
                Assert.Equal(folder, info.InstallPath);
                Assert.Equal("8.1", info.DistributionVersion);
                // The entry is also expected to list the patient-monitor installer among its
                // sub-installers.
                Assert.Contains(InstallationManager.InstallationEnum.PatientMonitor, info.SubInstallers);
            }
        }

        [Fact]
        public void SimViewerIsFoundByTheDisplayNameOfAnUninstallKey()
        {
            using (var scope = new RegistryScope())
            {
                // The test sets a display name and a display version on this key, and an install
                // path under the other base key, then expects the version read back to be the one
                // set here.
                string uninstallKey = InstallationManager.UINSTALL_REG_BASE_KEY + "{5E55107E-0000-4000-8000-000000000001}";
                scope.Set(uninstallKey, "DisplayName", "Session Viewer");
                scope.Set(uninstallKey, "DisplayVersion", "3.4.5");
                scope.Set(InstallationManager.TELBETRA_REG_BASE_KEY + "SimViewer", "InstallPath", scope.Folder());
                // Initialize is called only after all three values are written, so the catalogue
                // is built from them.
                InstallationManager.Instance.Initialize();

                Assert.True(Get(InstallationManager.InstallationEnum.SimViewer).Installed);
                Assert.Equal("3.4.5", Get(InstallationManager.InstallationEnum.SimViewer).Version);
            }
        }

        [Fact]
        public void ResusciAnneIsFoundUnderProgramFiles()
        {
            // The machine's real value is saved, so the finally block can put it back for later
            // tests even if Initialize throws.
            string programFiles = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            using (var scope = new RegistryScope())
            {
                string root = scope.Folder();
                Directory.CreateDirectory(Path.Combine(root, "Zalrevel Medical", "Resusci Anne Wireless SkillReporter"));
                scope.Set(InstallationManager.UINSTALL_REG_BASE_KEY + "{E6BAC99B-AC96-434E-994A-97FF90FF6C8D}", "DisplayVersion", "2.1");
                try
                {
                    // Only Initialize runs while the variable points at the scope folder, where
                    // the matching subfolder was just created.
                    Environment.SetEnvironmentVariable("ProgramFiles(x86)", root);
                    InstallationManager.Instance.Initialize();
                }
                finally
                {
                    Environment.SetEnvironmentVariable("ProgramFiles(x86)", programFiles);
                }

                Assert.True(Get(InstallationManager.InstallationEnum.ResusciAnne).Installed);
                Assert.Equal("2.1", Get(InstallationManager.InstallationEnum.ResusciAnne).Version);
            }
        }

        [Fact]
        public void AProductWithoutKeysIsNotInstalledAndNamesAreCaseInsensitive()
        {
            // This test uses no scope, so its first expectation depends on the machine's registry
            // holding nothing for the product checked next.
            InstallationManager.Instance.Initialize();

            Assert.False(Get(InstallationManager.InstallationEnum.VitalSim).Installed);
            // Assert.Same requires the string overload to return the very same object as the enum
            // overload, despite the lowercase name.
            Assert.Same(Get(InstallationManager.InstallationEnum.SimDesigner), InstallationManager.Instance.GetInstallation("simdesigner"));
        }

        [Fact]
        public void TheRunningInstallationHoldsThisAssembly()
        {
            using (var scope = new RegistryScope())
            {
                // The folder is the directory of the assembly that defines InstallationManager,
                // taken from its CodeBase URI as a local path.
                string folder = Path.GetDirectoryName(new Uri(typeof(InstallationManager).Assembly.CodeBase).LocalPath);
                InstallationProductInfo info = scope.InstallInstructor("8.1.2.3", folder);

                // An installation in that folder is expected to be reported as the running one, as
                // the same object.
                Assert.Same(info, InstallationManager.Instance.GetRunningInstallation());
            }
        }

        /// <summary>
        /// In these cases a branch that contains "beta" in either letter case is also expected as
        /// the beta value, while a plain "release" branch gives null.
        /// </summary>
        [Theory]
        [InlineData("release-beta", "release-beta")]
        [InlineData("Beta-8.1", "Beta-8.1")]
        [InlineData("release", null)]
        public void BranchAndBetaAreReadFromTheProductNameKey(string branch, string beta)
        {
            using (var scope = new RegistryScope())
            {
                scope.InstallInstructor();
                // The branch is written under the uninstall base key's product-name subkey after
                // the install helper has run.
                scope.Set(InstallationManager.UINSTALL_REG_BASE_KEY + "LLEAP", "Branch", branch);

                Assert.Equal(branch, InstallationManager.Instance.GetBranchOrNull(InstallationManager.InstallationEnum.InstructorApplication));
                Assert.Equal(beta, InstallationManager.Instance.GetBetaOrNull(InstallationManager.InstallationEnum.InstructorApplication));
                // A product that was not set up is expected to give null for its branch.
                Assert.Null(InstallationManager.Instance.GetBranchOrNull(InstallationManager.InstallationEnum.LicenseManager));
            }
        }
    }
}
