/*
 * Creates a separate update service for each branch it is given. The service provider supplies the
 * GameUpdateService's other constructor arguments, and the branch is passed in explicitly.
 */
using System;
using Eft.Launcher.Services.SettingsService;
using Eft.Launcher.Services.UpdateServices;
using Microsoft.Extensions.DependencyInjection;

namespace PriteRix.Services.UpdateServices
{
    /// <summary>
    /// One update service per branch.
    /// </summary>
    internal class GameUpdateServiceFactory : IGameUpdateServiceFactory
    {
        private readonly IServiceProvider _serviceProvider;

        public GameUpdateServiceFactory(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public IGameUpdateService CreateGameUpdateService(Branch branch)
        {
            // Builds a new instance on every call; no service is cached per branch.
            return ActivatorUtilities.CreateInstance<GameUpdateService>(_serviceProvider, branch);
        }
    }
}
