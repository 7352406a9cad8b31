/*
 * Creates a bug report service for one branch; the shown factory returns it already awakened.
 */
using Eft.Launcher.Services.BugReportService;
using Eft.Launcher.Services.SettingsService;

namespace PriteRix.Services.BugReportService
{
    public interface IBugReportServiceFactory
    {
        IBugReportService CreateBugReportService(Branch branch);
    }
}
