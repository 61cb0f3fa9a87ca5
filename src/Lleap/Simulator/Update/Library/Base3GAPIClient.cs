/*
 * Wraps one HttpClient to call a simulator update service's HTTP API: status queries, package
 * uploads, install triggers and Windows update settings. Endpoints are URL templates that GetUri
 * fills with host and port, switching to https for ports above 80. Before each send,
 * UpdateTotpHeader refreshes a code header. SendRequestAsync then deserializes a JSON reply into
 * an ObjectResult, while SendAndForgetRequestAsync only checks the status code. Most public
 * methods turn a failed result into a thrown exception. Security options are read once in the
 * constructor and stay fixed for the client's life, and GetStatus caches the server's LLEAP
 * version for subclasses.
 */
using Lleap.Simulator.Update.Library.Enums;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Lleap.Simulator.Update.Library
{
    /// <summary>
    /// Owns a single configured HttpClient for its whole lifetime, so dispose the instance to
    /// release it. Subclasses reach the connection details, the header collection and the request
    /// helpers through protected members.
    /// </summary>
    public class Base3GAPIClient : IDisposable
    {
        /// <summary>
        /// Host without its port once TrySplitPortFromHost has run; GetUri pairs it with _port.
        /// </summary>
        protected string _host;
        protected int _port;
        protected string _name;
        /// <summary>
        /// Raw security string in the form "protocol,connect", for example "ss,ba"; the constructor
        /// splits it once.
        /// </summary>
        protected string _sec;

        private static readonly Encoding Default_Encoding = Encoding.UTF8;
        /// <summary>
        /// Default per-request timeout, used by GetCancellationToken when no value is passed.
        /// </summary>
        private const int Default_Timeout_Seconds = 2;
        private const string Default_Content_Type = "application/json";

        private readonly HttpClient _httpClient;
        private readonly Action<string> _errorLogCallBack;
        private readonly Action<string> _infoLogCallBack;
        protected Action<int> _progressCallback;
        /// <summary>
        /// LLEAP version from the last GetStatus that parsed one; null until then, and a later
        /// failed parse leaves the previous value in place.
        /// </summary>
        protected Version serverLleapVersion;

        #region API

        /// <summary>
        /// URL templates. GetUri replaces {host}, while callers replace {idmodule}, {idpackage} or
        /// {idmodules}, or append a query, before calling it.
        /// </summary>
        protected const string API_Base = "http://{host}/api/";
        protected const string API_GetStatus = "http://{host}/api/status";

        protected const string API_GetStatusModule = "http://{host}/api/status/module/{idmodule}";
        protected const string API_GetStatusSchedule = "http://{host}/api/status/schedule";
        protected const string API_GetStatusLastInstall = "http://{host}/api/status/lastinstall";

        protected const string API_GetInternetConnectivity = "http://{host}/api/status/internet";
        protected const string API_PostCheckWinUpdates = "http://{host}/api/status/checkwinupdates";
        protected const string API_GetStatusLog = "http://{host}/api/status/log";
        protected const string API_PostRescanModules = "http://{host}/api/status/rescan";
        protected const string API_GetServerTime = "http://{host}/api/status/getservertime";

        protected const string API_PutUploadManifest = "http://{host}/api/upload/{idpackage}/manifest";
        protected const string API_PutUploadPayload = "http://{host}/api/upload/{idpackage}/payload";
        protected const string API_DeleteUploadDelete = "http://{host}/api/upload/{idpackage}/delete";

        protected const string API_PostInstallStart = "http://{host}/api/install/start/";
        protected const string API_PostInstallStartModules = "http://{host}/api/install/start/{idmodules}";
        protected const string API_PostInstallWindowsUpdate = "http://{host}/api/install/windowsupdate";
        protected const string API_PostPrepare = "http://{host}/api/install/prepare";
        protected const string API_DeleteInstallClearSchedule = "http://{host}/api/install/clearschedule";
        protected const string API_PostEnableServiceModeUpdates = "http://{host}/api/install/enableservicemodeupdates";
        protected const string API_GetBaseboardVersion = "http://{host}/api/baseboard/getversion";

        protected const string API_WindowsUpdateBase = "http://{host}/api/windows-update/";

        protected const string API_GetAutomaticWindowsUpdateStatus = "http://{host}/api/windows-update/status";
        protected const string API_SetAutomaticWindowsUpdate = "http://{host}/api/windows-update/update";

        #endregion API

        /// <summary>
        /// Upload retry settings: UploadSingleFile makes at most three attempts and waits
        /// TIME_BETWEEN_RETRIES_MS after each attempt it retries.
        /// </summary>
        protected const int NUM_UPLOAD_RETRIES = 3;
        protected const int UPLOAD_TIMEOUT_MS = 120000;
        protected const int TIME_BETWEEN_RETRIES_MS = 15000;

        /// <summary>
        /// Header name that UpdateTotpHeader rewrites before every request.
        /// </summary>
        protected const string HEADER_TOTP = "X-TOTP-Code";

        /// <summary>
        /// Headers set here travel with every request from this client, including the Authorization
        /// and code headers.
        /// </summary>
        protected HttpRequestHeaders DefaultRequestHeaders => _httpClient.DefaultRequestHeaders;

        /// <summary>
        /// Callbacks and raw values are stored before TrySplitPortFromHost runs, so that its parse
        /// error can be logged and a port in the host string overrides the port argument. For
        /// example, host "sim:8443" with port 80 ends as host "sim" and port 8443. The security
        /// options are then applied to a fresh handler, and an unknown connect value throws
        /// InvalidOperationException.
        /// </summary>
        public Base3GAPIClient(string host, string hostName, int port, string sec,
                               Action<string> infoLogCallBack = null, Action<string> errorLogCallBack = null)
        {
            _httpClient = new HttpClient();
            _infoLogCallBack = infoLogCallBack;
            _errorLogCallBack = errorLogCallBack;
            _name = hostName;
            _port = port;
            _host = host;
            _sec = sec;

            TrySplitPortFromHost(host);

            //_sec contains Security

            string protocol = "";
            string connect = "";
            // Without a comma both options stay empty, which leaves default certificate checks and
            // no Authorization header; only the first two comma-separated parts are read.
            if (_sec != null && _sec.Contains(","))
            {
                protocol = _sec.Split(',')[0];
                connect = _sec.Split(',')[1];
            }

            HttpClientHandler handler = new HttpClientHandler();

            //Enable TLS 1.0 and TLS 1.2
            handler.SslProtocols |= SslProtocols.Tls; // Enabling TLS
            handler.SslProtocols |= SslProtocols.Tls12; // Enabling TLS 1.2

            //Ignore SSL validation
            if (protocol == "ss")
            {
                handler.ServerCertificateCustomValidationCallback = (message, cer, chain, errors) =>
                {
                    return true;
                };
            }

            // The client built at the top is replaced here so that the handler's TLS and
            // validation settings apply to every request.
            _httpClient.Dispose();
            _httpClient = new HttpClient(handler);

            //Authentication Base
            if (connect == "ba")
            {
                // Basic credentials are a fixed user name with the host name as password,
                // Base64-encoded as "user:password".
                string token = Convert.ToBase64String(Encoding.ASCII.GetBytes("lsuc" + ":" + hostName));

                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", token);
            }
            else if (!string.IsNullOrEmpty(connect))
            {
                throw new InvalidOperationException("Unknown security");
            }
        }

        protected Uri GetUri(string uri)
        {
            uri = uri.Replace("{host}", _host + ":" + _port.ToString());
            if (_port > 80)
            {
                uri = uri.Replace("http://", "https://");
            }
            return new Uri(uri);
        }

        public string GetHost()
        {
            return _host;
        }

        public string GetHostName()
        {
            return _name;
        }

        public string GetSec()
        {
            return _sec;
        }

        public int GetPort()
        {
            return _port;
        }

        /// <summary>
        /// Uses overrideTimeoutSeconds when it is positive and the 2 second default otherwise, so 0
        /// and negative values both mean 2 seconds. On success it also refreshes
        /// serverLleapVersion; on failure it throws the result's first exception.
        /// </summary>
        public virtual async Task<ServiceStatusDto> GetStatus(int overrideTimeoutSeconds = 0)
        {
            var timeoutToUse = (overrideTimeoutSeconds > 0) ? overrideTimeoutSeconds : Default_Timeout_Seconds;

            var uri = GetUri(API_GetStatus);
            var result = await SendRequestAsync<ServiceStatusDto>(HttpMethod.Get, uri, GetCancellationToken(timeoutToUse));
            if (result.IsSuccessful)
            {
                try
                {
                    if (TryParseLleapVersion(result.Data, out var parsedLleapVersion))
                    {
                        serverLleapVersion = parsedLleapVersion;
                    }
                    else
                    {
                        // A version parse failure is only logged, and the status is still
                        // returned.
                        _errorLogCallBack?.Invoke("Error parsing lleap version from status. Returned modules: " + (result.Data.modules.Count() > 0 ? System.Text.Json.JsonSerializer.Serialize(result.Data.modules) : "No modules returned"));
                    }
                }
                catch
                {
                    // Exceptions raised while reading the data, such as from Count on a null
                    // module list in the log line above, are logged and then rethrown to the
                    // caller.
                    _errorLogCallBack?.Invoke("Exception reading result data from GetStatus");
                    throw;
                }
                return result.Data;
            }
            throw result.Exceptions.FirstOrDefault();
        }

        /// <summary>
        /// Fetches the last installation schedule with the 2 second timeout, and throws the
        /// result's first exception on failure.
        /// </summary>
        public virtual async Task<InstallationScheduleModel> GetStatusLastInstall()
        {
            var uri = GetUri(API_GetStatusLastInstall);

            var result = await SendRequestAsync<InstallationScheduleModel>(HttpMethod.Get, uri, GetCancellationToken(Default_Timeout_Seconds));

            if (result.IsSuccessful)
            {
                return result.Data;
            }
            throw result.Exceptions.FirstOrDefault();
        }

        /// <summary>
        /// Posts an empty JSON body with the 2 second timeout; the call returns no update
        /// information, only success or an exception.
        /// </summary>
        public virtual async Task PostCheckWinUpdates()
        {
            var uri = GetUri(API_PostCheckWinUpdates);

            var result = await SendAndForgetRequestAsync(HttpMethod.Post, uri, GetStringContent(string.Empty), GetCancellationToken(Default_Timeout_Seconds));

            if (result.IsSuccessful)
            {
                return;
            }
            throw result.Exceptions.FirstOrDefault();
        }

        /// <summary>
        /// Uses a 5 second timeout, longer than the default, and logs both before and after the
        /// call.
        /// </summary>
        public virtual async Task<bool> GetInternetConnectivity()
        {
            LogInfoCallback("Checking internet connectivity");

            var uri = GetUri(API_GetInternetConnectivity);
            var result = await SendRequestAsync<bool>(HttpMethod.Get, uri, GetCancellationToken(5));

            if (result.IsSuccessful)
            {
                LogInfoCallback("Internet connectivity: " + result?.ToString());
                return result.Data;
            }
            throw result.Exceptions.FirstOrDefault();
        }

        public virtual async Task PostRescanModules()
        {
            var uri = GetUri(API_PostRescanModules);

            var result = await SendAndForgetRequestAsync(HttpMethod.Post, uri, GetStringContent(string.Empty), GetCancellationToken(Default_Timeout_Seconds));

            if (result.IsSuccessful)
            {
                return;
            }
            throw result.Exceptions.FirstOrDefault();
        }

        /// <summary>
        /// Reads the server's JSON date into a DateTime, with a 5 second timeout.
        /// </summary>
        public virtual async Task<DateTime> GetServerTime()
        {
            var uri = GetUri(API_GetServerTime);
            var result = await SendRequestAsync<DateTime>(HttpMethod.Get, uri, GetCancellationToken(5));

            if (result.IsSuccessful)
            {
                return result.Data;
            }
            throw result.Exceptions.FirstOrDefault();
        }

        /// <summary>
        /// Uploads one file synchronously by blocking on the async send. It makes up to three
        /// attempts whose timeouts double: 15, 30, then 60 seconds. A success returns at once. An
        /// attempt that timed out with no data is retried, while any other failed reply ends the
        /// loop. Exceptions, such as a missing file, are logged and retried. Each retried attempt
        /// is followed by a 15 second sleep, including the last one. The final failure carries the
        /// last response data, if any.
        /// </summary>
        protected Result UploadSingleFile(bool isManifest, string idModule, string localFilePath, Action<int> progressCallback)
        {
            LogInfoCallback($"{nameof(UploadSingleFile)} - {idModule}, {nameof(isManifest)}=={isManifest} - {Path.GetFileName(localFilePath)}");

            var api = isManifest ? API_PutUploadManifest : API_PutUploadPayload;
            // Manifest and payload go to different endpoints and use different form field names.
            var uri = GetUri(api.Replace("{idpackage}", idModule));
            var webRequestName = isManifest ? "manifestFile" : "payloadFile";

            UploadResultDto result = null;
            var timeoutSeconds = 15;
            for (int uploadAttempts = 0; uploadAttempts < NUM_UPLOAD_RETRIES; uploadAttempts++)
            {
                try
                {
                    // The form and the file stream are created fresh on each attempt and disposed
                    // at its end.
                    using (var form = new MultipartFormDataContent())
                    {
                        using (var stream = File.OpenRead(localFilePath))
                        {
                            var payloadContent = new StreamContent(stream);

                            form.Add(payloadContent, webRequestName, Path.GetFileName(localFilePath));

                            var idmoduleContent = new StringContent(idModule, Default_Encoding, Default_Content_Type);
                            form.Add(idmoduleContent);

                            // A background task reports progress every 500 ms as the share of the
                            // file already read; for example, 5 MB read of 20 MB reports 25. It
                            // stops once it has reported 100.
                            _ = Task.Run(() =>
                            {
                                int progressPercent = 0;
                                long fileSize = stream.Length;
                                do
                                {
                                    progressPercent = (int)(((double)stream.Position / fileSize) * 100);
                                    progressCallback(progressPercent);
                                    Thread.Sleep(500);
                                }
                                while (progressPercent < 100);
                            });

                            LogInfoCallback("Upload starting");

                            // Each attempt gets a new token, so each one has its full doubled
                            // timeout.
                            var cancellationToken = GetCancellationToken(timeoutSeconds);
                            var sendResult = SendRequestAsync<UploadResultDto>(HttpMethod.Put, uri, form, cancellationToken).Result;
                            result = sendResult.Data;
                            if (sendResult.IsSuccessful)
                            {
                                LogInfoCallback("Upload success");
                                return Result.Success();
                            }
                            else if (cancellationToken.IsCancellationRequested && sendResult.Data == null)
                            {
                                // Timed out with no response data: logged, then retried after the
                                // wait.
                                LogInfoCallback("Upload fail: " + String.Join(",", sendResult.Exceptions));
                            }
                            else
                            {
                                // Any other failed reply stops retrying without the wait.
                                LogInfoCallback("Upload cancelled");
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogInfoCallback("Exception uploading : " + ex.ToString());
                }
                timeoutSeconds *= 2;
                Thread.Sleep(TIME_BETWEEN_RETRIES_MS);
            }

            return ObjectResult<UploadResultDto>.Failure(result, "Failed to upload file");
        }

        /// <summary>
        /// Deletes an uploaded package by id with the default 2 second timeout. Every failure,
        /// including a timeout thrown by the send, is logged through the error callback and then
        /// rethrown.
        /// </summary>
        public virtual async Task DeleteUploadDelete(string idpackage)
        {
            try
            {
                var api = API_DeleteUploadDelete;
                var uri = GetUri(api.Replace("{idpackage}", idpackage));

                var result = await SendAndForgetRequestAsync(HttpMethod.Delete, uri, GetStringContent(string.Empty), GetCancellationToken());
                if (!result.IsSuccessful)
                {
                    throw result.Exceptions.FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                LogErrorCallback(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Posts to the install start endpoint without module ids, using the default 2 second
        /// timeout.
        /// </summary>
        public virtual async Task PostInstallStartAsync()
        {
            var uri = GetUri(API_PostInstallStart);

            var result = await SendAndForgetRequestAsync(HttpMethod.Post, uri, GetStringContent(string.Empty), GetCancellationToken());

            if (result.IsSuccessful)
            {
                return;
            }
            throw result.Exceptions.FirstOrDefault();
        }

        /// <summary>
        /// The flag is lowercased, so the query is ?enable=true or ?enable=false.
        /// </summary>
        public virtual async Task PostEnableServiceModeUpdatesAsync(bool enable)
        {
            var uri = GetUri(API_PostEnableServiceModeUpdates + "?enable=" + enable.ToString().ToLowerInvariant());

            var result = await SendAndForgetRequestAsync(HttpMethod.Post, uri, GetStringContent(string.Empty), GetCancellationToken(Default_Timeout_Seconds));

            if (result.IsSuccessful)
            {
                return;
            }
            throw result.Exceptions.FirstOrDefault();
        }

        /// <summary>
        /// idmodules goes into the path exactly as the caller gives it, and is logged first.
        /// </summary>
        public virtual async Task PostInstallStartModuleAsync(string idmodules)
        {
            LogInfoCallback("PostInstallStartModuleAsync:HttpClient-" + idmodules);

            var api = API_PostInstallStartModules;
            var uri = GetUri(api.Replace("{idmodules}", idmodules));

            var result = await SendAndForgetRequestAsync(HttpMethod.Post, uri, GetStringContent(string.Empty), GetCancellationToken(Default_Timeout_Seconds));

            if (result.IsSuccessful)
            {
                return;
            }
            throw result.Exceptions.FirstOrDefault();
        }

        /// <summary>
        /// The flag is formatted by interpolation, which gives includeMaintenance=True or
        /// includeMaintenance=False with a capital letter.
        /// </summary>
        public virtual async Task PostInstallWindowsUpdatesAsync(bool includeMaintenance)
        {
            var uri = GetUri($"{API_PostInstallWindowsUpdate}?includeMaintenance={includeMaintenance}");

            var result = await SendAndForgetRequestAsync(HttpMethod.Post, uri, GetStringContent(string.Empty), GetCancellationToken(Default_Timeout_Seconds));

            if (result.IsSuccessful)
            {
                return;
            }
            throw result.Exceptions.FirstOrDefault();
        }

        /// <summary>
        /// Reuses the Windows update endpoint with activation only, sending the update and
        /// maintenance flags as false.
        /// </summary>
        public virtual async Task PostInstallWindowsActivationAsync()
        {
            var uri = GetUri($"{API_PostInstallWindowsUpdate}?includeWindowsActivation=true&includeWindowsUpdate=false&includeMaintenance=false");

            var result = await SendAndForgetRequestAsync(HttpMethod.Post, uri, GetStringContent(string.Empty), GetCancellationToken(Default_Timeout_Seconds));

            if (result.IsSuccessful)
            {
                return;
            }
            throw result.Exceptions.FirstOrDefault();
        }

        /// <summary>
        /// seconds is passed unchanged in the query, for example ?seconds=30.
        /// </summary>
        public virtual async Task PostPrepareAsync(int seconds)
        {
            var uri = GetUri($"{API_PostPrepare}?seconds={seconds}");

            var result = await SendAndForgetRequestAsync(HttpMethod.Post, uri, GetStringContent(string.Empty), GetCancellationToken(Default_Timeout_Seconds));

            if (result.IsSuccessful)
            {
                return;
            }
            throw result.Exceptions.FirstOrDefault();
        }

        /// <summary>
        /// Returns the baseboard version deserialized from the JSON reply, using the 2 second
        /// timeout.
        /// </summary>
        public virtual async Task<string> GetBaseboardVersion()
        {
            var uri = GetUri(API_GetBaseboardVersion);
            var result = await SendRequestAsync<string>(HttpMethod.Get, uri, GetCancellationToken(Default_Timeout_Seconds));

            if (result.IsSuccessful)
            {
                return result.Data;
            }
            throw result.Exceptions.FirstOrDefault();
        }

        /// <summary>
        /// Unlike most calls here, a failure returns null instead of throwing; the default 2 second
        /// timeout applies.
        /// </summary>
        public async Task<WindowsUpdateStatusDto> GetAutomaticWindowsUpdateStatusAsync()
        {
            var uri = GetUri(API_GetAutomaticWindowsUpdateStatus);
            var result = await SendRequestAsync<WindowsUpdateStatusDto>(HttpMethod.Get, uri, GetCancellationToken());

            if (result.IsSuccessful)
            {
                return result.Data;
            }
            return null;
        }

        public async Task<WindowsUpdateStatusDto> SetAutomaticWindowsUpdateAsync(AUOptions auOptions)
        {
            // The option is appended as a path segment using the enum's ToString, and the PUT
            // carries no body. A failure returns null.
            var uri = GetUri($"{API_SetAutomaticWindowsUpdate}/{auOptions}");
            var result = await SendRequestAsync<WindowsUpdateStatusDto>(HttpMethod.Put, uri, GetCancellationToken());

            if (result.IsSuccessful)
            {
                return result.Data;
            }
            return null;
        }

        /// <summary>
        /// Sends a request and ignores the reply body. Exceptions from SendAsync, including the
        /// TaskCanceledException raised when the timeout fires, are not caught and reach the caller
        /// directly. A 401 reply throws UnauthorizedAccessException. Other non-success codes become
        /// failure results, reported as a timeout if the token fired in the meantime.
        /// </summary>
        protected async Task<Result> SendAndForgetRequestAsync(HttpMethod httpMethod, Uri uri, HttpContent content, CancellationToken cancellationToken)
        {
            var message = new HttpRequestMessage(httpMethod, uri) { Content = content };
            UpdateTotpHeader();
            var response = await _httpClient.SendAsync(message, cancellationToken);
            ThrowUnauthorizedIf401Response(response, uri);

            if (!response.IsSuccessStatusCode)
            {
                if (cancellationToken.IsCancellationRequested)
                    return Result.Failure(new TimeoutException("Request timed out"));
                return Result.Failure("Unsuccessfull API call");
            }

            return Result.Success();
        }

        /// <summary>
        /// Sends a request without a body and deserializes the JSON reply into T even for error
        /// codes, so a failed result can still carry the server's error object. Everything inside
        /// the try, including the 401 check and JSON errors, becomes a failure result rather than
        /// an exception. A TaskCanceledException raised after this call's token fired is reported
        /// as a TimeoutException.
        /// </summary>
        protected async Task<ObjectResult<T>> SendRequestAsync<T>(HttpMethod httpMethod, Uri uri, CancellationToken cancellationToken)
        {
            var message = new HttpRequestMessage(httpMethod, uri);
            T obj;
            HttpResponseMessage response;
            try
            {
                UpdateTotpHeader();
                response = await _httpClient.SendAsync(message, cancellationToken);
                var contentString = await response.Content.ReadAsStringAsync();
                ThrowUnauthorizedIf401Response(response, uri, contentString);
                obj = JsonConvert.DeserializeObject<T>(contentString);
            }
            catch (Exception ex)
            {
                if (WasRequestTimeout(ex, cancellationToken))
                {
                    return ObjectResult<T>.Failure(new TimeoutException("Request timed out.", ex));
                }
                return ObjectResult<T>.Failure(ex);
            }

            if (!response.IsSuccessStatusCode)
            {
                return ObjectResult<T>.Failure(obj, "Unsuccessfull API call");
            }

            return ObjectResult<T>.Success(obj);
        }

        /// <summary>
        /// Works like the overload without a body but sends content. A 204 No Content reply
        /// succeeds with default(T), without reading the body or running the 401 check.
        /// </summary>
        protected async Task<ObjectResult<T>> SendRequestAsync<T>(HttpMethod httpMethod, Uri uri, HttpContent content, CancellationToken cancellationToken)
        {
            var message = new HttpRequestMessage(httpMethod, uri) { Content = content };
            HttpResponseMessage response;
            T obj;
            try
            {
                UpdateTotpHeader();
                response = await _httpClient.SendAsync(message, cancellationToken);
                if (response.StatusCode == HttpStatusCode.NoContent)
                {
                    return ObjectResult<T>.Success(default(T));
                }
                var contentString = await response.Content.ReadAsStringAsync();
                ThrowUnauthorizedIf401Response(response, uri, contentString);
                obj = JsonConvert.DeserializeObject<T>(contentString);
            }
            catch (Exception ex)
            {
                if (WasRequestTimeout(ex, cancellationToken))
                {
                    return ObjectResult<T>.Failure(new TimeoutException("Request timed out.", ex));
                }

                return ObjectResult<T>.Failure(ex);
            }

            if (!response.IsSuccessStatusCode)
            {
                return ObjectResult<T>.Failure(obj, "Unsuccessfull API call");
            }

            return ObjectResult<T>.Success(obj);
        }

        /// <summary>
        /// Separates this call's timeout from other cancellations: only a TaskCanceledException
        /// raised while the token is cancelled counts as a timeout.
        /// </summary>
        private static bool WasRequestTimeout(Exception ex, CancellationToken cancellationToken)
        {
            if (ex is TaskCanceledException && cancellationToken.IsCancellationRequested)
                return true;
            return false;
        }

        protected static HttpContent GetStringContent(string content)
        {
            return new StringContent(content, Default_Encoding, Default_Content_Type);
        }

        /// <summary>
        /// Each call creates a source whose timer starts immediately, so the token should be
        /// created just before the request it guards. With no argument the timeout is 2 seconds.
        /// </summary>
        protected static CancellationToken GetCancellationToken(int timeoutSeconds = Default_Timeout_Seconds)
        {
            var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
            return cancellationTokenSource.Token;
        }

        /// <summary>
        /// Any earlier value is removed first, because Add would otherwise append a second value to
        /// the header. The value sits on the client's default headers, so it goes with every
        /// request until it is replaced.
        /// </summary>
        protected void UpdateTotpHeader()
        {
            _httpClient.DefaultRequestHeaders.Remove(HEADER_TOTP);
            _httpClient.DefaultRequestHeaders.Add(HEADER_TOTP, TotpServiceStatic.GenerateTOTP());
        }

        protected void LogErrorCallback(string message)
        {
            _errorLogCallBack?.Invoke(message);
        }

        protected void LogInfoCallback(string message)
        {
            _infoLogCallBack?.Invoke(message);
        }

        /// <summary>
        /// Changes the target host. A trailing :port in the new value also replaces _port, while a
        /// host without a colon keeps the current port.
        /// </summary>
        protected void SetHost(string host)
        {
            _host = host;
            TrySplitPortFromHost(host);
        }

        /// <summary>
        /// Returns false instead of throwing when the status, its module list or the LLEAP module
        /// is missing, when the version is empty, or when Version.Parse rejects it. For example,
        /// "2.10.1" yields version 2.10.1.
        /// </summary>
        protected internal static bool TryParseLleapVersion(ServiceStatusDto dto, out Version resVersion)
        {
            try
            {
                var lleapVersionString = dto.GetLLEAPModuleVersion();
                var version = !string.IsNullOrEmpty(lleapVersionString) ? Version.Parse(lleapVersionString) : null;
                if (version != null)
                {
                    resVersion = version;
                    return true;
                }
            }
            catch
            { }

            resVersion = null;
            return false;
        }

        /// <summary>
        /// Splits at the last colon, so "sim:8443" sets host "sim" and port 8443. If the text after
        /// the colon is not a number, the error is logged and _host and _port keep their previous
        /// values.
        /// </summary>
        private void TrySplitPortFromHost(string host)
        {
            if (host.Contains(":"))
            {
                try
                {
                    string strPort = host.Substring(host.LastIndexOf(":") + 1);
                    _port = int.Parse(strPort);
                    _host = host.Substring(0, host.LastIndexOf(":"));
                }
                catch
                {
                    LogErrorCallback("Error parsing port from host: " + _host);
                }
            }
        }

        /// <summary>
        /// Disposes the HttpClient; the instance should not send requests afterwards.
        /// </summary>
        public void Dispose()
        {
            _httpClient?.Dispose();
        }

        /// <summary>
        /// Turns a 401 reply into UnauthorizedAccessException, quoting the reply body as the reason
        /// when one is given; other status codes and a null response pass through.
        /// </summary>
        protected internal static void ThrowUnauthorizedIf401Response(HttpResponseMessage response, Uri uri, string contentString = null)
        {
            if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new UnauthorizedAccessException($"Unauthorized access when calling {uri}. {(contentString != null ? $"Reason: {contentString}" : "Invalid credentials or missing/rejected TOTP")}");
            }
        }

        /// <summary>
        /// Counterpart for WebException-based code: only a WebException carrying an HttpWebResponse
        /// with status 401 becomes UnauthorizedAccessException. Anything else returns without
        /// throwing and leaves the caller to handle the original exception.
        /// </summary>
        protected internal static void ThrowUnauthorizedIf401Response(Exception ex)
        {
            if (ex is WebException webEx && webEx.Response is HttpWebResponse httpResponse)
            {
                if (httpResponse.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw new UnauthorizedAccessException("Unauthorized access - Invalid credentials or missing/rejected TOTP", webEx);
                }
            }
        }
    }
}
