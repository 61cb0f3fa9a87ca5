// Part of the plain stand-in of the simulator's service (see Program.cs): its endpoints and state.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using Lleap.Simulator.Update.Library;
using Lleap.Simulator.Update.Library.Enums;

using Newtonsoft.Json;

namespace SimulatorService
{
    public class Service : IDisposable
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        private readonly HttpListener _listener = new HttpListener();
        private readonly SimulatorSettings _settings;
        private readonly object _lock = new object();

        private readonly Dictionary<string, InstallationPackageManifest> _manifests = new Dictionary<string, InstallationPackageManifest>();
        private readonly Dictionary<string, byte[]> _payloads = new Dictionary<string, byte[]>();
        private readonly List<ModuleStatusModel> _modules = new List<ModuleStatusModel>();
        private InstallationScheduleModel _lastInstall = new InstallationScheduleModel();
        private DhcpOrStaticDto _dhcpOrStatic = new DhcpOrStaticDto { Dhcp = true };
        private string _networkProfile;
        private string _connectedProfile;
        private Dictionary<string, string> _customSettings = new Dictionary<string, string>();
        private AUOptions? _auOptions;

        public Service(int port, SimulatorSettings settings)
        {
            _settings = settings;
            Prefix = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Prefix);
            _listener.Start();
        }

        public string Prefix { get; }

        public void Run()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context = _listener.GetContext();
                Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            (int status, object body) reply;
            try
            {
                string refusal = Refusal(context.Request);
                reply = refusal != null ? (401, refusal) : Answer(context.Request);
            }
            catch (Exception ex)
            {
                reply = (500, ex.Message);
            }

            bool reason = reply.status != 200 && reply.body is string;
            byte[] bytes = Encoding.UTF8.GetBytes(reason ? (string)reply.body : JsonConvert.SerializeObject(reply.body));
            context.Response.StatusCode = reply.status;
            context.Response.ContentType = reason ? "text/plain" : "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>The reason to refuse a request whose TOTP code or Basic credentials don't fit, or null.</summary>
        private string Refusal(HttpListenerRequest request)
        {
            string code = request.Headers["X-TOTP-Code"];
            if (code == null || !TotpServiceStatic.ValidateTOTP(code))
            {
                return "missing or rejected TOTP code";
            }

            string authorization = request.Headers["Authorization"];
            if (authorization != null && authorization != "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("lsuc:" + _settings.Name)))
            {
                return "invalid credentials";
            }
            return null;
        }

        private (int, object) Answer(HttpListenerRequest request)
        {
            string[] path = request.Url.AbsolutePath.Substring("/api/".Length).Split('/');
            string route = request.HttpMethod + " " + path[0] + "/" + (path.Length > 1 ? path[1] : "");

            if (route == "POST serverobject/runscript")
            {
                return (200, RunScript(Read<RunScriptDto>(request)));
            }

            lock (_lock)
            {
                if (path[0] == "upload" && path.Length == 3)
                {
                    return Upload(request, path[1], path[2]);
                }

                switch (route)
                {
                    case "GET status/":
                        return (200, new ServiceStatusDto
                        {
                            status = ServiceStatusEnum.idle.ToString(),
                            simulator_name = _settings.Name,
                            simulator_serial = _settings.Serial,
                            software_environment_version = _settings.SoftwareVersion,
                            modules = _modules.ToList(),
                            servicing_status = new ServicingStatus()
                        });
                    case "GET status/lastinstall":
                        return (200, _lastInstall);
                    case "GET status/internet":
                        return (200, _settings.Internet);
                    case "GET status/getservertime":
                        return (200, DateTime.Now);
                    case "GET baseboard/getversion":
                        return (200, _settings.BaseboardVersion);
                    case "POST install/start":
                        return (200, Install(path.Length > 2 ? path[2] : ""));
                    case "GET windows-update/status":
                        return (200, new WindowsUpdateStatusDto { AUOptions = _auOptions });
                    case "PUT windows-update/update":
                        _auOptions = (AUOptions)Enum.Parse(typeof(AUOptions), path[2]);
                        return (200, new WindowsUpdateStatusDto { AUOptions = _auOptions });
                    case "POST status/checkwinupdates":
                    case "POST status/rescan":
                    case "POST install/windowsupdate":
                    case "POST install/prepare":
                    case "POST install/enableservicemodeupdates":
                    case "POST serverobject/triggernetworkscan":
                    case "POST serverobject/commitandreboot":
                        return (200, true);

                    case "GET serverobject/getplatform":
                        return (200, _settings.Platform);
                    case "GET serverobject/getwin10somstatus":
                        return (200, _settings.SomStatus);
                    case "GET serverobject/getsomimageversion":
                        return (200, _settings.ImageVersion);
                    case "GET serverobject/getsimswinstallationversion":
                        return (200, _settings.SoftwareVersion);
                    case "GET serverobject/getsimulatorserial":
                        return (200, _settings.Serial);
                    case "GET serverobject/checkphysicalverification":
                        return (200, _settings.PhysicalVerification);
                    case "GET serverobject/getavailablediskspacesystemdrivepercentage":
                    case "GET serverobject/getavailablediskspaceconfigdrivepercentage":
                    case "GET serverobject/getavailablediskspacedatadrivepercentage":
                        var drive = new DriveInfo(Path.GetPathRoot(AppDomain.CurrentDomain.BaseDirectory));
                        return (200, (int)(drive.AvailableFreeSpace * 100 / drive.TotalSize));

                    case "GET serverobject/getdhcporstatic":
                        return (200, _dhcpOrStatic);
                    case "POST serverobject/setdhcporstatic":
                        _dhcpOrStatic = Read<DhcpOrStaticDto>(request);
                        return (200, true);
                    case "GET serverobject/getnetworkconfiguration":
                        return (200, new NetworkConfigurationDto { Profile = _networkProfile });
                    case "POST serverobject/setnetworkconfiguration":
                        _networkProfile = Read<NetworkConfigurationDto>(request).Profile;
                        return (200, true);
                    case "POST serverobject/setnetworkeapuserdata":
                        Read<SetNetworkEAPUserDataDto>(request);
                        return (200, true);
                    case "GET serverobject/getavailablewifinetworks":
                        return (200, new AvailableWifiNetworksDto
                        {
                            Networks = _settings.WifiNetworks.Select(network => new Dictionary<string, string>(network) { ["Connected"] = network.ContainsValue(_connectedProfile).ToString() }).ToList()
                        });
                    case "POST serverobject/connecttowifiprofile":
                        string profile = Read<ConnectToWifiProfileDto>(request).Profile;
                        bool known = _settings.WifiNetworks.Any(network => network.ContainsValue(profile));
                        _connectedProfile = known ? profile : _connectedProfile;
                        return (200, known);

                    case "POST service-user/setremoteaccess":
                        Read<SetRemoteAccessDto>(request);
                        return (200, true);
                    case "POST serverobject/playsound":
                        return (200, File.Exists(Read<PlaySoundDto>(request).Path));
                    case "POST serverobject/log":
                        Console.WriteLine("log: " + Read<LogDto>(request).LogText);
                        return (200, true);
                    case "GET serverobject/getsimulatorcustomsettings":
                        return (200, new SimulatorCustomSettingsDto { Map = _customSettings });
                    case "POST serverobject/setsimulatorcustomsettings":
                        _customSettings = Read<SimulatorCustomSettingsDto>(request).Map ?? new Dictionary<string, string>();
                        return (200, true);
                }
            }
            return (404, "unknown endpoint: " + route);
        }

        private (int, object) Upload(HttpListenerRequest request, string idpackage, string action)
        {
            if (request.HttpMethod == "DELETE" && action == "delete")
            {
                _manifests.Remove(idpackage);
                _payloads.Remove(idpackage);
                return (200, true);
            }
            if (request.HttpMethod != "PUT" || (action != "manifest" && action != "payload"))
            {
                return (404, "unknown endpoint");
            }

            byte[] file = FilePart(request);
            if (file == null)
            {
                return (400, UploadResultDto.FromFileUploadStatus(FileUploadFailure.NoFilesAttached));
            }

            if (action == "payload")
            {
                _payloads[idpackage] = file;
                return (200, UploadResultDto.FromMessage("payload received"));
            }
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, file);
                _manifests[idpackage] = InstallationPackageManifest.CreateFromFile(path);
            }
            finally
            {
                File.Delete(path);
            }
            return (200, UploadResultDto.FromMessage("manifest received"));
        }

        /// <summary>Installs the uploaded packages named (comma-separated), or all of them for an empty list.</summary>
        private bool Install(string idmodules)
        {
            _lastInstall = new InstallationScheduleModel { start = DateTime.Now };
            foreach (string idmodule in idmodules == "" ? _manifests.Keys.ToList() : idmodules.Split(',').ToList())
            {
                var step = new SimulatorInstallationStep { idmodule = idmodule };
                if (_manifests.TryGetValue(idmodule, out InstallationPackageManifest manifest))
                {
                    _modules.RemoveAll(module => module.idmodule == idmodule);
                    _modules.Add(new ModuleStatusModel { idmodule = idmodule, version = manifest.version, action_executed = true, package_manifest = manifest });
                }
                else
                {
                    step.error = ModuleStatusModel.Error_NoManifest;
                }
                _lastInstall.scheduled.Add(step);
                _lastInstall.executed.Add(step);
            }
            _lastInstall.end = DateTime.Now;
            return true;
        }

        private static RunScriptResponseDto RunScript(RunScriptDto dto)
        {
            var psi = new ProcessStartInfo("/bin/sh") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.Arguments = "-c \"" + dto.Script.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            using (Process process = Process.Start(psi))
            {
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                Task<string> error = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(dto.Timeout * 1000))
                {
                    process.Kill();
                    return new RunScriptResponseDto { Error = "timed out after " + dto.Timeout + " s" };
                }
                return new RunScriptResponseDto { Result = output.Result, Error = error.Result };
            }
        }

        private static T Read<T>(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return JsonConvert.DeserializeObject<T>(reader.ReadToEnd());
            }
        }

        /// <summary>The bytes of the file part of a multipart/form-data request, or null.</summary>
        private static byte[] FilePart(HttpListenerRequest request)
        {
            Match boundary = Regex.Match(request.ContentType ?? "", "boundary=\"?([^\";]+)");
            if (!boundary.Success)
            {
                return null;
            }

            string body;
            using (var buffer = new MemoryStream())
            {
                request.InputStream.CopyTo(buffer);
                body = Latin1.GetString(buffer.ToArray());
            }
            foreach (string part in body.Split(new[] { "--" + boundary.Groups[1].Value }, StringSplitOptions.None))
            {
                int headerEnd = part.IndexOf("\r\n\r\n");
                if (headerEnd >= 0 && part.Substring(0, headerEnd).Contains("filename="))
                {
                    string content = part.Substring(headerEnd + 4);
                    return Latin1.GetBytes(content.EndsWith("\r\n") ? content.Substring(0, content.Length - 2) : content);
                }
            }
            return null;
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
