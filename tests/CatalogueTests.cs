using System.IO;
using Lleap.Common.Abstractions;
using UnifiedTools;
using Xunit;

namespace UnifiedTools.Tests
{
    public class CatalogueTests
    {
        [Fact]
        public void InstructorApplicationIsReadFromItsUninstallKeys()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            try
            {
                RegistryAccessor.SetValue(InstallationManager.UINSTALL_REG_BASE_KEY + "Zalrevel Instructor Application", "DisplayVersion", "8.1.2.3");
                RegistryAccessor.SetValue(InstallationManager.UINSTALL_REG_BASE_KEY + "Zalrevel Instructor Application", "UninstallString", Path.Combine(folder, "uninstall.exe"));
                RegistryAccessor.SetValue(InstallationManager.UINSTALL_REG_BASE_KEY + "Instructor Application Distribution", "VersionNr", "8.1");
                InstallationManager.Instance.Initialize();

                InstallationProductInfo info = InstallationManager.Instance.GetInstallation(InstallationManager.InstallationEnum.InstructorApplication);
                Assert.True(info.Installed);
                Assert.Equal("8.1.2.3", info.Version);
                Assert.Equal(folder, info.InstallPath);
                Assert.Equal("8.1", info.DistributionVersion);
            }
            finally
            {
                RegistryAccessor.LocalMachine.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Zalrevel Instructor Application", false);
                RegistryAccessor.LocalMachine.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Instructor Application Distribution", false);
                Directory.Delete(folder, true);
            }
        }
    }
}
