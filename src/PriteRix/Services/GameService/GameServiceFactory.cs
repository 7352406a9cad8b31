/*
 * Creates a new game service for each branch it is asked for.
 */
using System;
using Eft.Launcher.Services.GameService;
using Eft.Launcher.Services.SettingsService;
using Microsoft.Extensions.DependencyInjection;

namespace PriteRix.Services.GameService
{
    /// <summary>
    /// One game service per branch.
    /// </summary>
    internal class GameServiceFactory : IGameServiceFactory
    {
        private readonly IServiceProvider _serviceProvider;

        public GameServiceFactory(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public IGameService CreateGameService(Branch branch)
        {
            // The branch is passed explicitly; the web socket factory and logger are resolved from
            // the provider.
            return ActivatorUtilities.CreateInstance<GameService>(_serviceProvider, branch);
        }
    }
}
