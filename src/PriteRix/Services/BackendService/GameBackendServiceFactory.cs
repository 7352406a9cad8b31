/*
 * Builds a game backend client on demand: each call creates a new BackendClient whose dependencies
 * are resolved from the held service provider, with the given branch passed in as an extra
 * constructor argument.
 */
using System;
using Eft.Launcher.Services.BackendService;
using Eft.Launcher.Services.SettingsService;
using Microsoft.Extensions.DependencyInjection;

namespace PriteRix.Services.BackendService
{
    /// <summary>
    /// One game backend client per branch, on the branch's game backend address.
    /// </summary>
    public class GameBackendServiceFactory : IGameBackendServiceFactory
    {
        private readonly IServiceProvider _serviceProvider;

        public GameBackendServiceFactory(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public IGameBackendService CreateGameBackendService(Branch branch)
        {
            // A new instance is made on every call, so two calls for one branch give two separate
            // clients.
            return ActivatorUtilities.CreateInstance<BackendClient>(_serviceProvider, branch);
        }
    }
}
