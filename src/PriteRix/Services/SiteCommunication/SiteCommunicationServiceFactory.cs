/*
 * Creates one SiteCommunicationService per requested branch, using the application's service
 * provider.
 */
using System;
using Eft.Launcher.Base.Services.SiteCommunicationService;
using Eft.Launcher.Services.SettingsService;
using Eft.Launcher.Services.SiteCommunicationService;
using Microsoft.Extensions.DependencyInjection;

namespace PriteRix.Services.SiteCommunication
{
    /// <summary>
    /// One site client per branch, on the branch's site address.
    /// </summary>
    public class SiteCommunicationServiceFactory : ISiteCommunicationServiceFactory
    {
        private readonly IServiceProvider _serviceProvider;

        public SiteCommunicationServiceFactory(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public ISiteCommunicationService CreateSiteCommunicationService(Branch branch)
        {
            // A new instance is made on every call. The branch comes from this argument, and all
            // other constructor parameters are resolved from the provider.
            return ActivatorUtilities.CreateInstance<SiteCommunicationService>(_serviceProvider, branch);
        }
    }
}
