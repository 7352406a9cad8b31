using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CefSharp;
using CefSharp.Wpf;
using Eft.Launcher.Gui.Wpf.Views;
using Eft.Launcher.Services.DialogService;
using Eft.Launcher.Services.SettingsService;
using Eft.Launcher.Services.UpdateServices;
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

        protected override async void OnStartup(StartupEventArgs e)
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

            // The launcher's own update windows close before the first window opens.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            if (await UpdateLauncherAsync(_serviceProvider))
            {
                Shutdown();
                return;
            }
            ShutdownMode = ShutdownMode.OnLastWindowClose;

            var settingsService = _serviceProvider.GetRequiredService<ISettingsService>();
            Window firstWindow = string.IsNullOrEmpty(settingsService.Language)
                ? new SelectLanguageWindow(_serviceProvider)
                : new LoginWindow(_serviceProvider, false);
            MainWindow = firstWindow;
            firstWindow.Show();
        }

        /// <summary>
        /// The launcher's own update: a newer distrib is downloaded under the progress window, then the restart dialog
        /// asks; its Ok starts the distrib (true: the program ends). A failed check or download is logged and the
        /// program goes on.
        /// </summary>
        private static async Task<bool> UpdateLauncherAsync(IServiceProvider serviceProvider)
        {
            var updateService = serviceProvider.GetRequiredService<ILauncherUpdateService>();
            try
            {
                var distrib = await updateService.CheckForUpdate();
                if (distrib == null)
                    return false;

                var progressWindow = new ProgressWindow(serviceProvider);
                progressWindow.Show();
                string distribFile;
                try
                {
                    // The page may still be loading at the first reports, so the message goes with each of them.
                    distribFile = await updateService.DownloadUpdate(distrib, (done, total) =>
                    {
                        progressWindow.SetMessage(ProgressWindowMessage.DownloadingLauncher);
                        progressWindow.SetProgress(total == 0 ? 0 : (int)(done * 100 / total));
                    });
                }
                finally
                {
                    progressWindow.Close();
                }

                if (await new RequestRestartDialogWindow(serviceProvider).ShowDialogAsync() != DialogResult.Positive)
                    return false;
                updateService.StartUpdate(distribFile);
                return true;
            }
            catch (Exception exception)
            {
                serviceProvider.GetRequiredService<ILogger<App>>().LogError(exception, "The launcher update failed");
                return false;
            }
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
