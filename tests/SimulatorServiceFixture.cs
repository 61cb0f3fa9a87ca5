/*
 * Starts the simulator service executable under mono as a child process for the client tests, and
 * gives them a client subclass. The fixture writes the simulator's settings to a temp JSON file
 * and passes the port and that file's path on the command line. It then blocks until the process
 * prints its first line. Dispose kills the process and removes the file.
 */
using System;
using System.Diagnostics;
using System.IO;
using Lleap.Simulator.Update.Library;
using Lleap.Simulator.Update.Library.APIClients;
using Newtonsoft.Json;
using SimulatorService;

namespace UnifiedTools.Tests
{
    /// <summary>Runs the simulator-service stand-in of stubs/ in a process of its own on 127.0.0.1.</summary>
    public sealed class SimulatorServiceFixture : IDisposable
    {
        public const int Port = 79;
        public const string Name = "SimMan Lab";

        private readonly string _settings = Path.GetTempFileName();
        private readonly Process _process;

        public SimulatorServiceFixture()
        {
            var settings = new SimulatorSettings
            {
                Name = Name, Serial = "SN-42", Platform = "Base3G", SomStatus = "Ready", ImageVersion = "10.2",
                SoftwareVersion = "8.1", BaseboardVersion = "2.7", PhysicalVerification = true, Internet = true
            };
            // Lab is the only Wi-Fi network in the settings, and the network tests connect to it.
            settings.WifiNetworks.Add(new System.Collections.Generic.Dictionary<string, string> { { "SSID", "Lab" } });
            File.WriteAllText(_settings, JsonConvert.SerializeObject(settings));

            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SimulatorService.exe");
            _process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + Port + " \"" + _settings + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the service writes a line, so tests start only after it has printed
            // output.
            _process.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            File.Delete(_settings);
        }
    }

    /// <summary>A caller's subclass of the library's client, as the protected upload asks for.</summary>
    internal class SimulatorClient : ServerObjectHttpClient
    {
        /// <summary>
        /// Defaults to the fixture's name and a sec string the service accepts; tests pass other
        /// values to see requests refused.
        /// </summary>
        public SimulatorClient(string name = SimulatorServiceFixture.Name, string sec = "ss,ba")
            : base("127.0.0.1", name, SimulatorServiceFixture.Port, sec)
        {
        }

        public Version LleapVersion => serverLleapVersion;

        /// <summary>
        /// Exposes the protected upload with a callback that ignores its argument.
        /// </summary>
        public Result Upload(bool isManifest, string idModule, string path) => UploadSingleFile(isManifest, idModule, path, _ => { });

        /// <summary>Uploads a package's manifest and payload, written to a temp folder.</summary>
        public void UploadPackage(string idpackage, string version)
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            try
            {
                File.WriteAllText(Path.Combine(folder, "manifest.json"), JsonConvert.SerializeObject(new InstallationPackageManifest { idpackage = idpackage, version = version }));
                File.WriteAllText(Path.Combine(folder, "setup.exe"), "payload of " + idpackage);
                // The manifest goes first; if it fails, || skips the payload and the method
                // throws.
                if (!Upload(true, idpackage, Path.Combine(folder, "manifest.json")).IsSuccessful || !Upload(false, idpackage, Path.Combine(folder, "setup.exe")).IsSuccessful)
                    throw new InvalidOperationException("upload of " + idpackage + " failed");
            }
            finally
            {
                // The temp folder is deleted whether or not the upload succeeded.
                Directory.Delete(folder, true);
            }
        }
    }
}
