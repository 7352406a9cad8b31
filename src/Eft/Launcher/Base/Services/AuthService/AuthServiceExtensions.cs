/*
 * Registers the launcher's authentication services with dependency injection, each as one shared
 * singleton instance.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Eft.Launcher.Base.Services.AuthService
{
    public static class AuthServiceExtensions
    {
        public static IServiceCollection AddAuthService(this IServiceCollection services)
        {
            services.AddSingleton<Eft.Launcher.Services.AuthService.IAuthService, AuthServiceImplementation>()
                    .AddSingleton<Eft.Launcher.Services.AuthService.IExternalAuthService, ExternalAuthServiceSecondary>()
                    .AddSingleton<Eft.Launcher.Services.AuthService.IExternalAuthService, ExternalAuthServicePrimary>()
                    .AddSingleton<IExternalAuthServiceProvider, ExternalAuthServiceLocator>();

            return services;
        }
    }
}
