/*
 * Registers ClientLogService as the implementation of IClientLogService in a dependency injection
 * service collection.
 */
using Eft.Launcher.Services.ClientLogs;
using Microsoft.Extensions.DependencyInjection;

namespace Eft.Launcher.Base.Services.ClientLogs
{
    public static class ClientLogServiceExtensions
    {
        /// <summary>
        /// Passes on whatever AddService returns, so registrations can be chained.
        /// </summary>
        public static IServiceCollection AddClientLogService(this IServiceCollection services) => services.AddService<IClientLogService, ClientLogService>();
    }
}
