/*
 * Wraps a launcher site API behind a POST-only JSON client and offers calls for bug reports,
 * system info, the license-agreement check and feedback form data. The HTTP client is not built in
 * the constructor: it is created by SwitchToBaseAddress, which runs only when the branch raises
 * OnUpdated, so RequestAsync throws until the first update. Each public call goes through
 * RequestAsync, which unwraps the API envelope and returns its data or throws. Callbacks on the
 * builder count requests in flight and raise OnNetworkStateChanged when the service goes from idle
 * to busy and back.
 */
using Eft.Launcher.Base.Network.Http;
using Eft.Launcher.Network.Http;
using Eft.Launcher.Services.GameService;
using Eft.Launcher.Services.InformationCollectionService;
using Eft.Launcher.Services.SettingsService;
using Eft.Launcher.Services.SiteCommunicationService;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Eft.Launcher.Base.Services.SiteCommunicationService
{
    public class SiteCommunicationService : ISiteCommunicationService
    {
        /// <summary>
        /// Backing delegate for OnNetworkStateChanged; it is invoked only by the request counter
        /// callbacks, on transitions between zero and one pending request.
        /// </summary>
        private event Action<SiteNetworkState> _onNetworkStateChanged;

        private readonly Branch _branch;
        private readonly ILogger _logger;
        private readonly ISettingsService _settingsService;
        private readonly IInformationCollectionService _informationCollectionService;
        private readonly JsonSerializer _jsonSerializer;
        private readonly IHttpClientBuilder _httpClientBuilder;
        /// <summary>
        /// Null until the branch first raises OnUpdated, then replaced on each later update.
        /// </summary>
        private HttpClient _httpClient;
        /// <summary>
        /// Number of requests sent but not yet answered, changed only through Interlocked so
        /// concurrent requests keep an exact count.
        /// </summary>
        private int _busyRequestsCounter;

        /// <summary>
        /// Explicit accessors forward subscriptions to the private field, so only this class can
        /// raise the event.
        /// </summary>
        public event Action<SiteNetworkState> OnNetworkStateChanged
        {
            add
            {
                this._onNetworkStateChanged += value;
            }
            remove
            {
                this._onNetworkStateChanged -= value;
            }
        }

        public SiteCommunicationService(Branch branch, IHttpClientBuilder httpClientBuilder, ILogger<SiteCommunicationService> logger, ISettingsService settingsService, IInformationCollectionService informationCollectionService, JsonSerializer jsonSerializer)
        {
            _branch = branch;
            _logger = logger;
            _settingsService = settingsService;
            _informationCollectionService = informationCollectionService;
            _jsonSerializer = jsonSerializer;
            // The builder is configured once here and kept; SwitchToBaseAddress later adds only
            // the base address and calls Build, so every client it produces shares this pipeline,
            // including the busy counter callbacks bound to this instance.
            _httpClientBuilder = httpClientBuilder.AddExceptionHandling(true).AddRequestMetadata(true, true, true).AddAuthentication().AddLogging<SiteCommunicationService>().AddApiResponses(StringEncryptor.GetStringFromHash(45910L), StringEncryptor.GetStringFromHash(45915L), StringEncryptor.GetStringFromHash(45919L), true).AddJsonResponses().AddCallback(new Func<HttpRequestMessage, Task>(this.IncreaseRequestsCounter), new Func<HttpResponseMessage, Task>(this.DecreaseRequestsCounter));
            // One service per branch: each update of the branch rebuilds the HTTP client so requests
            // follow the branch's site address.
            this._branch.OnUpdated += this.OnBranchUpdated;
        }

        private void OnBranchUpdated(Branch branch)
        {
            this.SwitchToBaseAddress(branch.SiteUri);
        }

        public void Dispose()
        {
            // Unsubscribing stops the branch from keeping this instance alive and from rebuilding
            // a client after disposal.
            this._branch.OnUpdated -= this.OnBranchUpdated;
            this._httpClient?.Dispose();
        }

        public async Task<BugReportSendingResult> SendBugReport(string bugReportArchive, string message, int categoryId, long selectedTimeStamp, CrashType crashType, JalmetraVersion gameVersion, int exitCode, string suspectName, Action<int> onProgress)
        {
            // Progress is reported only once, as 0, before the upload starts; no further values
            // are sent from this method.
            if (onProgress != null)
            {
                onProgress(0);
            }
            if (message == null)
            {
                // A missing message is replaced with the enum name of the crash type, so the form
                // always carries text.
                message = crashType.ToString();
            }
            using (MultipartFormDataContent multipartContent = new MultipartFormDataContent())
            {
                // The archive stream must stay open until the awaited request finishes, which is
                // why the request is sent inside this using.
                using (FileStream file = File.OpenRead(bugReportArchive))
                {
                    Dictionary<string, string> formFields = new Dictionary<string, string>
                    {
                        {
                            StringEncryptor.GetStringFromHash(45892L),
                            message
                        },
                        {
                            StringEncryptor.GetStringFromHash(45900L),
                            categoryId.ToString()
                        },
                        {
                            StringEncryptor.GetStringFromHash(45237L),
                            selectedTimeStamp.ToString()
                        }
                    };
                    // The crash type goes out as its integer value, while the null-message
                    // fallback above uses its name.
                    formFields.Add(StringEncryptor.GetStringFromHash(45218L), ((int)crashType).ToString());
                    formFields.Add(StringEncryptor.GetStringFromHash(45224L), this._settingsService.Language);
                    formFields.Add(StringEncryptor.GetStringFromHash(45201L), gameVersion.ToString());
                    formFields.Add(StringEncryptor.GetStringFromHash(45214L), exitCode.ToString());
                    formFields.Add(StringEncryptor.GetStringFromHash(45192L), suspectName);
                    // The send time is taken as the current UTC time converted to a Unix
                    // timestamp, separate from the caller's selected timestamp.
                    formFields.Add(StringEncryptor.GetStringFromHash(45301L), Extensions.ToUnixTimeStamp(DateTime.UtcNow).ToString());
                    foreach (KeyValuePair<string, string> field in formFields)
                    {
                        // Null values, for example a null suspectName, become empty strings, so
                        // every key is still posted.
                        StringContent fieldContent = new StringContent(field.Value ?? string.Empty);
                        multipartContent.Add(fieldContent, field.Key);
                    }
                    StreamContent fileContent = new StreamContent(file);
                    multipartContent.Add(fileContent, StringEncryptor.GetStringFromHash(45311L), Path.GetFileName(bugReportArchive));
                    JToken data = await this.RequestAsync(StringEncryptor.GetStringFromHash(45283L), multipartContent, default(CancellationToken));
                    // The result is read from two fields of the returned data; a field that is
                    // absent gives the default value for its type.
                    return new BugReportSendingResult(data.Value<int>(StringEncryptor.GetStringFromHash(45276L)), data.Value<string>(StringEncryptor.GetStringFromHash(45261L)));
                }
            }
        }

        public async Task SendSystemInfo()
        {
            SystemInfo systemInfo = this._informationCollectionService.GetSystemInfo();
            if (systemInfo != null)
            {
                string result;
                // Info is sent only when its checksum differs from the one stored after the last
                // accepted upload, so unchanged hardware is not sent again.
                if (systemInfo.Checksum != this._settingsService.SystemInfoChecksum)
                {
                    this._logger.LogDebug(StringEncryptor.GetStringFromHash(45062L), Array.Empty<object>());
                    string systemInfoKey = StringEncryptor.GetStringFromHash(45180L);
                    JToken systemInfoJson = JToken.FromObject(systemInfo, this._jsonSerializer);
                    result = (await this.RequestAsync(StringEncryptor.GetStringFromHash(45159L), new JsonContent(new JObject
                    {
                        {
                            systemInfoKey,
                            systemInfoJson
                        }
                    }), default(CancellationToken))).Value<string>(StringEncryptor.GetStringFromHash(45261L));
                    // The checksum is saved only when the returned status matches the expected
                    // value; any other status is logged and the next call retries the upload.
                    if (result == StringEncryptor.GetStringFromHash(45122L))
                    {
                        this._settingsService.SystemInfoChecksum = systemInfo.Checksum;
                        this._settingsService.Save();
                        this._logger.LogDebug(StringEncryptor.GetStringFromHash(45127L), Array.Empty<object>());
                    }
                    else
                    {
                        this._logger.LogWarning(StringEncryptor.GetStringFromHash(45476L), new object[] { result });
                    }
                }
                else
                {
                    this._logger.LogTrace(StringEncryptor.GetStringFromHash(45544L), Array.Empty<object>());
                }
            }
            else
            {
                this._logger.LogWarning(StringEncryptor.GetStringFromHash(45108L), Array.Empty<object>());
            }
        }

        public async Task<bool> CheckIfLicenseAgreementIsRequired()
        {
            this._logger.LogDebug(StringEncryptor.GetStringFromHash(45513L), Array.Empty<object>());
            bool flag = (await this.RequestAsync(StringEncryptor.GetStringFromHash(45334L), null, default(CancellationToken))).Value<bool>(StringEncryptor.GetStringFromHash(45261L));
            // A true server value is logged at Debug and a false one at Information, each with its
            // own text.
            LogLevel logLevel = (flag ? LogLevel.Debug : LogLevel.Information);
            string text3;
            if (!flag)
            {
                text3 = StringEncryptor.GetStringFromHash(45381L);
            }
            else
            {
                text3 = StringEncryptor.GetStringFromHash(45390L);
            }
            this._logger.Log(logLevel, null, StringEncryptor.GetStringFromHash(45424L), new object[] { text3 });
            // The method returns the negation of the boolean read from the response data.
            return !flag;
        }

        public async Task<string> GetFeedbackFormData()
        {
            // The data token is serialized to compact JSON text with no converters, so callers
            // receive a string, not a token.
            return (await this.RequestAsync(StringEncryptor.GetStringFromHash(46779L), null, default(CancellationToken))).ToString(Formatting.None, new JsonConverter[0]);
        }

        /// <summary>
        /// Every call is a POST to a path relative to the client's base address; the content may be
        /// null for requests with no body.
        /// </summary>
        public async Task<JToken> RequestAsync(string requestUri, HttpContent content = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, requestUri))
            {
                // Disposing the request also disposes its content, so content handed to this
                // method is consumed by the call.
                request.Content = content;
                if (this._httpClient == null)
                {
                    // Thrown when no branch update has built a client yet.
                    throw new NetworkException(request, this.GetType().Name + StringEncryptor.GetStringFromHash(46742L), false, null);
                }
                using (HttpResponseMessage response = await this._httpClient.SendAsync(request, cancellationToken))
                {
                    // The pipeline is expected to turn responses into ApiContent; any other
                    // content type is treated as an invalid response.
                    if (!(response.Content is ApiContent apiContent))
                    {
                        throw new WrongResponseHttpNetworkException(response, null);
                    }
                    if (apiContent.Code != SiteResponseCode.OK)
                    {
                        // A non-OK code becomes an exception carrying the code, message and data,
                        // so callers only ever see data from successful calls.
                        throw new ApiNetworkException(response, apiContent.Code, apiContent.Message, apiContent.Data, "", null);
                    }
                    return apiContent.Data;
                }
            }
        }

        private void SwitchToBaseAddress(Uri baseAddress)
        {
            // Each call builds a new client from the same configured builder, and that client is
            // used for all later requests.
            this._httpClient = this._httpClientBuilder.WithBaseAddress(baseAddress).Build();
        }

        private Task IncreaseRequestsCounter(HttpRequestMessage request)
        {
            int busyRequests = Interlocked.Increment(ref this._busyRequestsCounter);
            // Only the transition from 0 to 1 raises Busy. With two overlapping requests the
            // counter goes 1, 2, 1, 0, so Busy fires once and Idle fires once, after the second
            // reply.
            if (busyRequests == 1)
            {
                // The handler is copied to a local first, so an unsubscribe between the null check
                // and the call cannot cause a null invocation.
                Action<SiteNetworkState> onNetworkStateChanged = this._onNetworkStateChanged;
                if (onNetworkStateChanged != null)
                {
                    onNetworkStateChanged(SiteNetworkState.Busy);
                }
            }
            return Task.CompletedTask;
        }

        private Task DecreaseRequestsCounter(HttpResponseMessage response)
        {
            int busyRequests = Interlocked.Decrement(ref this._busyRequestsCounter);
            // Only a return to zero raises Idle, matching the single Busy raised when the count
            // left zero.
            if (busyRequests == 0)
            {
                Action<SiteNetworkState> onNetworkStateChanged = this._onNetworkStateChanged;
                if (onNetworkStateChanged != null)
                {
                    onNetworkStateChanged(SiteNetworkState.Idle);
                }
            }
            return Task.CompletedTask;
        }
    }
}
