/*
 * Contract for collecting and sending bug reports. It exposes the report data as JSON, and it
 * prepares a report from chosen files with optional server availability and system info. It sends
 * a report with crash details, and it has events for the start, progress and completion of a send.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Eft.Launcher.Services.GameService;
using Eft.Launcher.Services.InformationCollectionService;
using Eft.Launcher.Services.SiteCommunicationService;
using Newtonsoft.Json.Linq;

namespace Eft.Launcher.Services.BugReportService
{
    public interface IBugReportService : IDisposable
    {
        event EventHandler OnBugReportSendingStarted;

        event EventHandler<BugReportSendingArgs> OnBugReportSendingCompleted;

        event EventHandler<BugReportSendingProgressArgs> OnBugReportSendingProgress;

        JObject GetBugReportData();

        /// <summary>
        /// Only crashType is required; a caller that gives nothing else sends -1 for categoryId and
        /// selectedTimeStamp, null for the strings and files, false and 0.
        /// </summary>
        Task<BugReportSendingResult> SendBugReport(CrashType crashType, string message = null, int categoryId = -1, long selectedTimeStamp = -1L, IEnumerable<string> selectedFiles = null, string categoryNameEn = null, bool collectServersAvailabilityInfo = false, int exitCode = 0, string suspectName = null);

        Task<string> PrepareBugReport(IEnumerable<string> selectedFilesystemEntries, IEnumerable<ServerAvailabilityInfo> serversAvailabilityInfo = null, SystemInfo systemInfo = null);
    }
}
