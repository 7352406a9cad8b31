/*
 * Registers these services as singletons on the given collection and returns the collection so
 * calls can chain.
 */
using System.Net;
using Eft.Launcher.Gui.Wpf.Services;
using Eft.Launcher.Network.Http;
using Eft.Launcher.Services.DialogService;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using PriteRix.Utils;

namespace Eft.Launcher.Gui.Wpf
{
    /// <summary>
    /// The services only the WPF program has: dialogs, the captcha window, the browser handlers and the scheme
    /// handler factories.
    /// </summary>
    internal static class GuiServiceCollectionExtensions
    {
        public static IServiceCollection AddGuiServices(this IServiceCollection services)
        {
            // Each registration is a singleton, so every resolve from one provider gets the same
            // instance.
            services.AddSingleton<IDialogService, DialogService>();
            services.AddSingleton<ExceptionAdapter>();
            services.AddSingleton<ICaptchaHandler, DialogCaptchaHandler>();
            services.AddSingleton<ContextMenuHandler>();
            services.AddSingleton<LifeSpanHandler>();
            services.AddSingleton<PermissionHandler>();
            services.AddSingleton<AppDirectorySchemeHandlerFactory>();
            services.AddSingleton<FileSchemeHandlerFactory>();
            services.AddSingleton<HttpSchemeHandlerFactory>();
            // TryAdd keeps a cookie container that was registered earlier and adds this one only
            // if none was. The captcha window reads it as the browser's cookies and compares them
            // with the HTTP client's own.
            services.TryAddSingleton<CookieContainer>();
            return services;
        }
    }
}
