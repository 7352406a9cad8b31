/*
 * Contract for the game site: sending a bug report archive with its message, category, crash data,
 * game version and exit code, and sending system info. It also asks whether a license agreement is
 * needed, fetches feedback form data and makes JSON requests, and it raises an event when its
 * network state changes.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Eft.Launcher.Services.GameService;
using Newtonsoft.Json.Linq;

namespace Eft.Launcher.Services.SiteCommunicationService
{
    public interface ISiteCommunicationService : IDisposable
    {
        event Action<SiteNetworkState> OnNetworkStateChanged;

        Task<BugReportSendingResult> SendBugReport(string bugReportArchive, string message, int categoryId, long selectedTimeStamp, CrashType crashType, JalmetraVersion gameVersion, int exitCode, string suspectName, Action<int> onProgress);

        Task SendSystemInfo();

        Task<bool> CheckIfLicenseAgreementIsRequired();

        Task<string> GetFeedbackFormData();

        Task<JToken> RequestAsync(string requestUri, HttpContent content = null, CancellationToken cancellationToken = default(CancellationToken));
    }
}
