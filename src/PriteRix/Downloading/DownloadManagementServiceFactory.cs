/*
 * Builds one download manager per branch, with the branch's game update service acting as its
 * error handler.
 */
using System;
using Eft.Launcher.Services.SettingsService;
using Microsoft.Extensions.DependencyInjection;

namespace PriteRix.Downloading
{
    /// <summary>
    /// One DownloadManager per branch; the branch's update service decides on retries.
    /// </summary>
    internal class DownloadManagementServiceFactory : IDownloadManagementServiceFactory
    {
        private readonly IServiceProvider _serviceProvider;

        public DownloadManagementServiceFactory(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public IDownloadManagementService CreateDownloadManagementService(Branch branch)
        {
            // ActivatorUtilities takes the branch and handler from these arguments and resolves
            // the other constructor parameters from the provider. The cast throws
            // InvalidCastException if the branch's update service does not implement
            // IDownloadManagementHandler.
            return ActivatorUtilities.CreateInstance<DownloadManager>(_serviceProvider, branch,
                (IDownloadManagementHandler) branch.GameUpdateService);
        }
    }
}
