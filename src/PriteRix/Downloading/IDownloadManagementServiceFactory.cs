/*
 * Creates a download service bound to a single branch.
 */
using Eft.Launcher.Services.SettingsService;

namespace PriteRix.Downloading
{
    public interface IDownloadManagementServiceFactory
    {
        IDownloadManagementService CreateDownloadManagementService(Branch branch);
    }
}
