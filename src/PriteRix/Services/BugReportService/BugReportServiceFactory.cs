using System;
using Eft.Launcher.Services.BugReportService;
using Eft.Launcher.Services.SettingsService;
using Microsoft.Extensions.DependencyInjection;
using BugReportServiceImplementation = Eft.Launcher.Base.Services.BugReportService.BugReportService;

namespace PriteRix.Services.BugReportService
{
    /// <summary>
    /// One bug report service per branch, sending through the branch's site service and watching the branch's game.
    /// It is awake from its creation (it reports a crashed game) until it is disposed.
    /// </summary>
    public class BugReportServiceFactory : IBugReportServiceFactory
    {
        private readonly IServiceProvider _serviceProvider;

        public BugReportServiceFactory(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public IBugReportService CreateBugReportService(Branch branch)
        {
            var bugReportService = ActivatorUtilities.CreateInstance<BugReportServiceImplementation>(_serviceProvider,
                branch, branch.SiteCommunicationService, branch.GameService);
            bugReportService.OnAwake();
            return bugReportService;
        }
    }
}
