using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using CefSharp;
using CefSharp.Wpf;
using Eft.Launcher.Gui.Wpf.Views;
using Eft.Launcher.Services.DialogService;
using Eft.Launcher.Services.SettingsService;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Eft.Launcher.Gui.Wpf
{
    /// <summary>
    /// The program's start: builds the container through the Core's composition root plus the GUI services,
    /// initialises the browser engine with the scheme handler factories and opens the first window.
    /// </summary>
    public class App : Application
    {
        /// <summary>
        /// The settings file shipped beside the program.
        /// </summary>
        public const string SettingsFileName = "settings.json";

        /// <summary>
        /// Scheme of local files: host = drive letter (see <see cref="FileSchemeHandlerFactory"/>).
        /// </summary>
        public const string LocalFileScheme = "local";

        private ServiceProvider? _serviceProvider;

        [STAThread]
        public static void Main(string[] args)
        {
            var app = new App();
            app.Run();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Windows replace each other (language -> sign-in -> main); the program ends with the last one.
            ShutdownMode = ShutdownMode.OnLastWindowClose;

            var services = new ServiceCollection();
            services.AddLauncherServices(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SettingsFileName));
            services.AddGuiServices();
            _serviceProvider = services.BuildLauncherServiceProvider();
            DispatcherUnhandledException += OnDispatcherUnhandledException;

            InitializeCef(_serviceProvider);

            var settingsService = _serviceProvider.GetRequiredService<ISettingsService>();
            Window firstWindow = string.IsNullOrEmpty(settingsService.Language)
                ? new SelectLanguageWindow(_serviceProvider)
                : new LoginWindow(_serviceProvider, false);
            MainWindow = firstWindow;
            firstWindow.Show();
        }

        private static void InitializeCef(IServiceProvider serviceProvider)
        {
            var settings = new CefSettings();
            settings.RegisterScheme(new CefCustomScheme
            {
                SchemeName = LocalPages.Scheme,
                SchemeHandlerFactory = serviceProvider.GetRequiredService<AppDirectorySchemeHandlerFactory>()
            });
            settings.RegisterScheme(new CefCustomScheme
            {
                SchemeName = LocalFileScheme,
                SchemeHandlerFactory = serviceProvider.GetRequiredService<FileSchemeHandlerFactory>()
            });
            foreach (var scheme in new[] { Uri.UriSchemeHttp, Uri.UriSchemeHttps })
            {
                settings.RegisterScheme(new CefCustomScheme
                {
                    SchemeName = scheme,
                    SchemeHandlerFactory = serviceProvider.GetRequiredService<HttpSchemeHandlerFactory>()
                });
            }
            Cef.Initialize(settings);
        }

        private async void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            e.Handled = true;
            _serviceProvider!.GetRequiredService<ILogger<App>>().LogError(e.Exception, "Unhandled exception");
            await _serviceProvider!.GetRequiredService<IDialogService>().ShowException(e.Exception);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _serviceProvider?.StopLauncherServices();
            Cef.Shutdown();
            _serviceProvider?.Dispose();
            base.OnExit(e);
        }
    }
}
