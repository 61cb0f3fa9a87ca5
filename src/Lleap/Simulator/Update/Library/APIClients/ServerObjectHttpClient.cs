/*
 * Talks to the simulator's server object over HTTP. Each async method builds a URI from a base
 * template and an endpoint name with the inherited GetUri. Where needed, it serializes a DTO to
 * JSON with Newtonsoft.Json. It then sends through the inherited SendRequestAsync, or through
 * SendAndForgetRequestAsync when no data is expected, with a timeout value from
 * GetCancellationToken. A successful result yields its data, or true, or nothing. A failed one
 * makes the method throw the result's first exception. ConnectToWifiProfile blocks on its async
 * counterpart. HttpResponse<T> is a standalone success, data and exceptions holder.
 */
using Lleap.Common.Abstractions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Lleap.Simulator.Update.Library.APIClients
{
    public class ServerObjectHttpClient : Base3GAPIClient, IServerObjectClient
    {
        /// <summary>
        /// Both templates keep {host} literally and are handed to GetUri with the endpoint name
        /// appended. Only SetRemoteAccess uses the service-user base; every other endpoint here
        /// uses the server-object base.
        /// </summary>
        protected const string API_ServerObject_Base = "http://{host}/api/serverobject/";
        protected const string API_ServiceUser_Base = "http://{host}/api/service-user/";

        /// <summary>
        /// Wi_fi_DefaultTimeout (5) goes to DHCP reads and writes, network configuration and EAP
        /// writes, and the scan trigger. Wifi_LongTimeout (20) goes to listing networks, connecting
        /// to a profile and reading the network configuration. Other calls pass a literal 2 or 5.
        /// </summary>
        internal const int Wifi_DefaultTimeout = 5;
        internal const int Wifi_LongTimeout = 20;

        /// <summary>
        /// All arguments, including the optional log callbacks that default to null, go unchanged
        /// to Base3GAPIClient.
        /// </summary>
        public ServerObjectHttpClient(string host, string hostName, int port, string sec, Action<string> infoLogCallBack = null, Action<string> errorLogCallBack = null)
            : base(host, hostName, port, sec, infoLogCallBack, errorLogCallBack)
        {
        }

        public async Task<string> GetPlatform()
        {
            var uri = GetUri($"{API_ServerObject_Base}getplatform");

            var response = await SendRequestAsync<string>(HttpMethod.Get, uri, GetCancellationToken(2));

            if (response.IsSuccessful)
            {
                return response.Data;
            }
            // Only the first collected exception is rethrown; any others in the result are
            // dropped. If a failed result carries an empty list, FirstOrDefault yields null and
            // throw null raises a NullReferenceException.
            throw response.Exceptions.FirstOrDefault();
        }

        /// <summary>
        /// Unlike the interface members, this returns the whole DhcpOrStaticDto rather than one
        /// field of it.
        /// </summary>
        public async Task<DhcpOrStaticDto> GetDHCPOrStatic()
        {
            var uri = GetUri($"{API_ServerObject_Base}getdhcporstatic");

            var response = await SendRequestAsync<DhcpOrStaticDto>(HttpMethod.Get, uri, GetCancellationToken(Wifi_DefaultTimeout));

            if (response.IsSuccessful)
            {
                return response.Data;
            }
            throw response.Exceptions.FirstOrDefault();
        }

        public async Task<bool> SetDHCPOrStatic(bool dhcp, string ip, string subnet, string gateway, string dns1, string dns2)
        {
            var uri = GetUri($"{API_ServerObject_Base}setdhcporstatic");
            string json = JsonConvert.SerializeObject(new DhcpOrStaticDto
            {
                Dhcp = dhcp,
                IpAddress = ip,
                SubnetMask = subnet,
                Gateway = gateway,
                Dns1 = dns1,
                Dns2 = dns2
            });

            // A bare StringContent is sent here, which .NET labels text/plain with UTF-8, instead
            // of the GetStringContent helper that most other POSTs use.
            var response = await SendRequestAsync<bool>(HttpMethod.Post, uri, new StringContent(json), GetCancellationToken(Wifi_DefaultTimeout));

            if (response.IsSuccessful)
            {
                return response.Data;
            }
            throw response.Exceptions.FirstOrDefault();
        }

        public async Task<bool> SetNetworkConfiguration(string profile)
        {
            Uri uri = GetUri($"{API_ServerObject_Base}setnetworkconfiguration");

            HttpContent content = GetStringContent(JsonConvert.SerializeObject(new NetworkConfigurationDto { Profile = profile }));

            // SendAndForgetRequestAsync returns a plain Result with no data. So this method
            // returns true on success and throws otherwise; it never returns false.
            Result response = await SendAndForgetRequestAsync(HttpMethod.Post, uri, content, GetCancellationToken(Wifi_DefaultTimeout));

            if (response.IsSuccessful)
            {
                return true;
            }

            throw response.Exceptions.FirstOrDefault();
        }

         public async Task<bool> SetNetworkEAPUserData(string profile, string xml)
        {
            Uri uri = GetUri($"{API_ServerObject_Base}setnetworkeapuserdata");

            HttpContent content = GetStringContent(JsonConvert.SerializeObject(new SetNetworkEAPUserDataDto { Profile = profile, Xml = xml }));

            // The server's bool is passed through, so false can come back from a successful call.
            ObjectResult<bool> response = await SendRequestAsync<bool>(HttpMethod.Post, uri, content, GetCancellationToken(Wifi_DefaultTimeout));

            if (response.IsSuccessful)
            {
                return response.Data;
            }

            throw response.Exceptions.FirstOrDefault();
        }
        public async Task<List<Dictionary<string, string>>> GetAvailableWifiNetworks()
        {
            Uri uri = GetUri($"{API_ServerObject_Base}getavailablewifinetworks");

            ObjectResult<AvailableWifiNetworksDto> response = await SendRequestAsync<AvailableWifiNetworksDto>(HttpMethod.Get, uri, GetCancellationToken(Wifi_LongTimeout));

            if (response.IsSuccessful)
            {
                // Data is non-null here, because a successful ObjectResult can only come from
                // ObjectResult<T>.Success, which rejects null. Networks itself may still be null.
                return response.Data.Networks;
            }

            throw response.Exceptions.FirstOrDefault();
        }

        public async Task TriggerNetworkScan()
        {
            Uri uri = GetUri($"{API_ServerObject_Base}triggernetworkscan");

            // The POST is sent with null content, so it has no body.
            Result response = await SendAndForgetRequestAsync(HttpMethod.Post, uri, null, GetCancellationToken(Wifi_DefaultTimeout));

            if(!response.IsSuccessful)
            {
                throw response.Exceptions.FirstOrDefault();
            }
        }

        public void ConnectToWifiProfile(string profile)
        {
            // Wait blocks the calling thread until the request finishes. Failures arrive wrapped
            // in an AggregateException, and the server's bool is discarded.
            ConnectToWifiProfileAsync(profile).Wait();
        }

        public async Task<bool> ConnectToWifiProfileAsync(string profile)
        {
            Uri uri = GetUri($"{API_ServerObject_Base}connecttowifiprofile");

            HttpContent content = GetStringContent(JsonConvert.SerializeObject(new ConnectToWifiProfileDto { Profile = profile }));

            ObjectResult<bool> response = await SendRequestAsync<bool>(HttpMethod.Post, uri, content, GetCancellationToken(Wifi_LongTimeout));

            if (response.IsSuccessful)
            {
                return response.Data;
            }

            throw response.Exceptions.FirstOrDefault();
        }

        public async Task<string> GetNetworkConfiguration()
        {
            Uri uri = GetUri($"{API_ServerObject_Base}getnetworkconfiguration");

            ObjectResult<NetworkConfigurationDto> response = await SendRequestAsync<NetworkConfigurationDto>(HttpMethod.Get, uri, GetCancellationToken(Wifi_LongTimeout));

            if (response.IsSuccessful)
            {
                // Only the Profile string is taken from the returned NetworkConfigurationDto.
                return response.Data.Profile;
            }

            throw response.Exceptions.FirstOrDefault();
        }

        public async Task<string> GetWin10SOMStatus()
        {
            var uri = GetUri($"{API_ServerObject_Base}getwin10somstatus");

            var response = await SendRequestAsync<string>(HttpMethod.Get, uri, GetCancellationToken(2));

            if (response.IsSuccessful)
            {
                return response.Data;
            }
            throw response.Exceptions.FirstOrDefault();
        }

        public async Task<string> GetSOMImageVersion()
        {
            var uri = GetUri($"{API_ServerObject_Base}getsomimageversion");

            var response = await SendRequestAsync<string>(HttpMethod.Get, uri, GetCancellationToken(2));

            if (response.IsSuccessful)
            {
                return response.Data;
            }
            throw response.Exceptions.FirstOrDefault();
        }

        public async Task<string> GetSimSWInstallationVersion()
        {
            var uri = GetUri($"{API_ServerObject_Base}getsimswinstallationversion");

            var response = await SendRequestAsync<string>(HttpMethod.Get, uri, GetCancellationToken(2));

            if (response.IsSuccessful)
            {
                return response.Data;
            }
            throw response.Exceptions.FirstOrDefault();
        }

        public async Task<bool> CheckPhysicalVerification()
        {
            var uri = GetUri($"{API_ServerObject_Base}checkphysicalverification");

            var response = await SendRequestAsync<bool>(HttpMethod.Get, uri, GetCancellationToken(2));

            if (response.IsSuccessful)
            {
                return response.Data;
            }
            throw response.Exceptions.FirstOrDefault();
        }

        public async Task<bool> SetRemoteAccess(string pass)
        {
            // The password travels as the Password property of a JSON object under the
            // service-user base.
            var uri = GetUri($"{API_ServiceUser_Base}setremoteaccess");
            string json = JsonConvert.SerializeObject(new SetRemoteAccessDto { Password = pass });

            var response = await SendRequestAsync<bool>(HttpMethod.Post, uri, GetStringContent(json), GetCancellationToken(2));

            if (response.IsSuccessful)
            {
                return response.Data;
            }
            throw response.Exceptions.FirstOrDefault();
        }

        public async Task<bool> PlaySound(string path)
        {
            var uri = GetUri($"{API_ServerObject_Base}playsound");
            string json = JsonConvert.SerializeObject(new PlaySoundDto { Path = path });

            var response = await SendRequestAsync<bool>(HttpMethod.Post, uri, GetStringContent(json), GetCancellationToken(2));

            if (response.IsSuccessful)
            {
                return response.Data;
            }
            throw response.Exceptions.FirstOrDefault();
        }

        public async Task<RunScriptResponseDto> RunScript(string script, int timeout)
        {
            var uri = GetUri($"{API_ServerObject_Base}runscript");
            string json = JsonConvert.SerializeObject(new RunScriptDto { Script = script, Timeout = timeout });

            // The request timeout is the script timeout plus 2. For example, timeout 30 gives
            // GetCancellationToken(32), so the request outlives the script's own limit.
            var response = await SendRequestAsync<RunScriptResponseDto>(HttpMethod.Post, uri, GetStringContent(json), GetCancellationToken(timeout + 2));

            if (response.IsSuccessful)
            {
                return response.Data;
            }
            throw response.Exceptions.FirstOrDefault();
        }

        public async Task<string> GetSimulatorSerial()
        {
            var uri = GetUri($"{API_ServerObject_Base}getsimulatorserial");

            var response = await SendRequestAsync<string>(HttpMethod.Get, uri, GetCancellationToken(2));

            if (response.IsSuccessful)
            {
                return response.Data;
            }
            throw response.Exceptions.FirstOrDefault();
        }

        public async Task<bool> Log(string message)
        {
            var uri = GetUri($"{API_ServerObject_Base}log");

            string json = JsonConvert.SerializeObject(new LogDto { LogText = message });

            // Like SetDHCPOrStatic, this sends a bare StringContent. It returns true or throws.
            Result response = await SendAndForgetRequestAsync(HttpMethod.Post, uri, new StringContent(json), GetCancellationToken(2));

            if (response.IsSuccessful)
            {
                return true;
            }
            throw response.Exceptions.FirstOrDefault();
        }

        public async Task<Dictionary<string, string>> GetSimulatorCustomSettings()
        {
            var uri = GetUri($"{API_ServerObject_Base}getsimulatorcustomsettings");

            var response = await SendRequestAsync<SimulatorCustomSettingsDto>(HttpMethod.Get, uri, GetCancellationToken(5));

            if (response.IsSuccessful)
            {
                // Map can be null even when the call succeeds, and the caller receives that null
                // as is.
                return response.Data != null ? response.Data.Map : null;
            }
            throw response.Exceptions.FirstOrDefault();
        }

        public async Task<bool> IsDiskFilterOn()
        {
            return false;
        }

        public async Task<bool> SetSimulatorCustomSettings(Dictionary<string, string> map)
        {
            var uri = GetUri($"{API_ServerObject_Base}setsimulatorcustomsettings");
            // The map is wrapped so the body is an object with a single Map property rather than a
            // bare dictionary.
            string json = JsonConvert.SerializeObject(new SimulatorCustomSettingsDto { Map = map });

            var response = await SendRequestAsync<bool>(HttpMethod.Post, uri, GetStringContent(json), GetCancellationToken(2));

            if (response.IsSuccessful)
            {
                return response.Data;
            }
            throw response.Exceptions.FirstOrDefault();
        }

        public async Task CommitAndReboot()
        {
            Uri uri = GetUri($"{API_ServerObject_Base}commitandreboot");

            // The method completes once the request is reported successful and gives no result
            // back.
            Result response = await SendAndForgetRequestAsync(HttpMethod.Post, uri, null, GetCancellationToken(2));

            if (!response.IsSuccessful)
            {
                throw response.Exceptions.FirstOrDefault();
            }
        }

        public async Task<int?> GetAvailableDiskSpaceSystemDrivePercentage()
        {
            var uri = GetUri($"{API_ServerObject_Base}getavailablediskspacesystemdrivepercentage");

            // The server's int converts implicitly to int?, so a successful call always yields a
            // value and null never comes from this path.
            var response = await SendRequestAsync<int>(HttpMethod.Get, uri, GetCancellationToken(2));

            if (response.IsSuccessful)
            {
                return response.Data;
            }
            throw response.Exceptions.FirstOrDefault();
        }

        public async Task<int?> GetAvailableDiskSpaceConfigDrivePercentage()
        {
            var uri = GetUri($"{API_ServerObject_Base}getavailablediskspaceconfigdrivepercentage");

            var response = await SendRequestAsync<int>(HttpMethod.Get, uri, GetCancellationToken(2));

            if (response.IsSuccessful)
            {
                return response.Data;
            }
            throw response.Exceptions.FirstOrDefault();
        }

        public async Task<int?> GetAvailableDiskSpaceDataDrivePercentage()
        {
            var uri = GetUri($"{API_ServerObject_Base}getavailablediskspacedatadrivepercentage");

            var response = await SendRequestAsync<int>(HttpMethod.Get, uri, GetCancellationToken(2));

            if (response.IsSuccessful)
            {
                return response.Data;
            }
            throw response.Exceptions.FirstOrDefault();
        }

        public void AbortOperations()
        {
        }

        public void KillServerApp()
        {
        }

        public void SetRebootCommitFlag()
        {
        }

        public bool IsEWFActive()
        {
            return false;
        }

        public void EWFCommit()
        {
        }

        public void PlayDings(int count)
        {
        }

        public void RebootBaseBoard()
        {
        }

        public void RebootSOM()
        {
        }

        public void Disconnect()
        {
        }
    }

    /// <summary>
    /// Exceptions starts as an empty list, so it is non-null unless a caller assigns null. This
    /// type does not derive from Result.
    /// </summary>
    public class HttpResponse<T>
    {
        public bool IsSuccessful { get; set; }
        public T Data { get; set; }
        public List<Exception> Exceptions { get; set; } = new List<Exception>();
    }
}
