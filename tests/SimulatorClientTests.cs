/*
 * Runs the update library's HTTP client against a simulator service process on the loopback
 * address. It checks status, package upload and install, Windows update options, authentication,
 * network settings, device queries and actions. xUnit builds a new test class, and so a new
 * client, for each test. One SimulatorServiceFixture and its process are shared by the whole
 * class, so state the service keeps, such as uploaded modules, carries from test to test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Lleap.Simulator.Update.Library;
using Lleap.Simulator.Update.Library.Enums;
using Xunit;

namespace UnifiedTools.Tests
{
    public class SimulatorClientTests : IClassFixture<SimulatorServiceFixture>
    {
        /// <summary>
        /// Uses the fixture's simulator name and the default sec string, which the service accepts.
        /// </summary>
        private readonly SimulatorClient _client = new SimulatorClient();

        [Fact]
        public async Task TheStatusNamesTheSimulatorAndItsInstalledModules()
        {
            _client.UploadPackage(ModuleStatusModel.Module_LLEAP, "8.1.0.5");
            await _client.PostInstallStartModuleAsync(ModuleStatusModel.Module_LLEAP);

            ServiceStatusDto status = await _client.GetStatus();
            Assert.Equal(SimulatorServiceFixture.Name, status.simulator_name);
            Assert.Equal("8.1.0.5", status.GetLLEAPModuleVersion());
            Assert.Equal(new Version(8, 1, 0, 5), _client.LleapVersion);
            Assert.Equal(ModuleStatusModel.Module_LLEAP, (await _client.GetStatusLastInstall()).executed.Single().idmodule);
            Assert.True(await _client.GetInternetConnectivity());
            // Server time only has to fall within a minute either side of the local clock.
            Assert.InRange(await _client.GetServerTime(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            Assert.Equal("2.7", await _client.GetBaseboardVersion());
        }

        [Fact]
        public async Task UploadedPackagesAreInstalledUnlessDeleted()
        {
            _client.UploadPackage("Docs", "1.0");
            // Docs is deleted before the install, so only Video is expected among the executed
            // steps; a client with another simulator name is refused.
            await _client.DeleteUploadDelete("Docs");
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => new SimulatorClient("Other").DeleteUploadDelete("Docs"));
            _client.UploadPackage("Video", "2.0");
            await _client.PostInstallStartAsync();

            Assert.Equal("2.0", (await _client.GetStatus()).modules.Single(module => module.idmodule == "Video").version);
            InstallationScheduleModel last = await _client.GetStatusLastInstall();
            Assert.Contains(last.executed, step => step.idmodule == "Video");
            Assert.DoesNotContain(last.executed, step => step.idmodule == "Docs");

            // These calls are only required to complete without throwing.
            await _client.PostInstallWindowsUpdatesAsync(true);
            await _client.PostInstallWindowsActivationAsync();
            await _client.PostPrepareAsync(30);
            await _client.PostEnableServiceModeUpdatesAsync(true);
            await _client.PostCheckWinUpdates();
            await _client.PostRescanModules();
        }

        [Fact]
        public async Task TheWindowsUpdateOptionIsKept()
        {
            Assert.Equal(AUOptions.NotifyDownloadAndInstall, (await _client.SetAutomaticWindowsUpdateAsync(AUOptions.NotifyDownloadAndInstall)).AUOptions);
            Assert.Equal(AUOptions.NotifyDownloadAndInstall, (await _client.GetAutomaticWindowsUpdateStatusAsync()).AUOptions);
        }

        [Fact]
        public async Task EveryRequestCarriesAValidCodeAndCredentials()
        {
            // A fresh client shows that a request carrying a code for the current time succeeds.
            await new SimulatorClient().PostRescanModules();

            Assert.True(TotpServiceStatic.ValidateTOTP(TotpServiceStatic.GenerateTOTP()));
            // A code generated for an hour ahead fails validation.
            Assert.False(TotpServiceStatic.ValidateTOTP(TotpServiceStatic.GenerateTOTP(DateTime.UtcNow.AddHours(1))));
            try
            {
                // Shifting the time correction by an hour makes the client's codes invalid for the
                // service, so requests are refused. The finally block resets it to now so later
                // tests still work.
                TotpServiceStatic.SetTimeCorrection(DateTime.UtcNow.AddHours(1));
                await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _client.GetBaseboardVersion());
            }
            finally
            {
                TotpServiceStatic.SetTimeCorrection(DateTime.UtcNow);
            }

            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => new SimulatorClient("Other").GetStatus());
            // An unaccepted sec string is rejected by the constructor, before any request is made.
            Assert.Throws<InvalidOperationException>(() => new SimulatorClient(sec: "ss,xx"));
        }

        [Fact]
        public async Task NetworkSettingsAreKept()
        {
            // The last of the three trailing addresses is the one read back as Dns2.
            Assert.True(await _client.SetDHCPOrStatic(false, "127.0.0.5", "255.0.0.0", "127.0.0.1", "127.0.0.2", "127.0.0.3"));
            DhcpOrStaticDto dhcp = await _client.GetDHCPOrStatic();
            Assert.False(dhcp.Dhcp);
            Assert.Equal("127.0.0.5", dhcp.IpAddress);
            Assert.Equal("127.0.0.3", dhcp.Dns2);

            Assert.True(await _client.SetNetworkConfiguration("<profile>Lab</profile>"));
            Assert.Equal("<profile>Lab</profile>", await _client.GetNetworkConfiguration());
            Assert.True(await _client.SetNetworkEAPUserData("Lab", "<eap/>"));

            await _client.TriggerNetworkScan();
            // A profile the service does not know is expected to fail. After connecting to Lab,
            // the scan list reports it with Connected set to the string True.
            Assert.False(await _client.ConnectToWifiProfileAsync("Nowhere"));
            _client.ConnectToWifiProfile("Lab");
            Assert.Equal("True", (await _client.GetAvailableWifiNetworks()).Single(network => network["SSID"] == "Lab")["Connected"]);
        }

        [Fact]
        public async Task TheSimulatorDescribesItself()
        {
            Assert.Equal("Base3G", await _client.GetPlatform());
            Assert.Equal("Ready", await _client.GetWin10SOMStatus());
            Assert.Equal("10.2", await _client.GetSOMImageVersion());
            Assert.Equal("8.1", await _client.GetSimSWInstallationVersion());
            Assert.Equal("SN-42", await _client.GetSimulatorSerial());
            Assert.True(await _client.CheckPhysicalVerification());
            // Disk space values are nullable and only need to lie between 0 and 100.
            Assert.InRange((await _client.GetAvailableDiskSpaceSystemDrivePercentage()).Value, 0, 100);
            Assert.InRange((await _client.GetAvailableDiskSpaceConfigDrivePercentage()).Value, 0, 100);
            Assert.InRange((await _client.GetAvailableDiskSpaceDataDrivePercentage()).Value, 0, 100);
        }

        [Fact]
        public async Task TheSimulatorActsOnRequests()
        {
            Assert.True(await _client.SetRemoteAccess("secret"));
            Assert.False(await _client.PlaySound("/no/such/sound.wav"));
            // Standard output and standard error come back separately, each with its trailing
            // newline.
            RunScriptResponseDto script = await _client.RunScript("echo hello; echo oops >&2", 1);
            Assert.Equal("hello\n", script.Result);
            Assert.Equal("oops\n", script.Error);
            // Output of a script that sleeps three seconds is still expected back.
            Assert.Equal("late\n", (await _client.RunScript("sleep 3; echo late", 5)).Result);
            Assert.True(await _client.Log("a log line"));

            var settings = new Dictionary<string, string> { { "Language", "nb" } };
            Assert.True(await _client.SetSimulatorCustomSettings(settings));
            Assert.Equal(settings, await _client.GetSimulatorCustomSettings());
            await _client.CommitAndReboot();
        }
    }
}
