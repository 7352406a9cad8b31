/*
 * Hosts one browser page per window and links it to a view model. Subclass constructors call
 * Initialize, which installs handlers, creates the view model, registers it for script and waits
 * for the browser to become ready. Then OnBrowserInitialized gives the view model this window as
 * its delegate. Page calls, page loads and closing are marshalled to the window's dispatcher.
 * Closing notifies the view model, and Closed disposes the browser.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CefSharp;
using CefSharp.Wpf;
using Eft.Launcher.Gui.Wpf.CefEngine;
using Eft.Launcher.Gui.Wpf.ViewModels;
using Eft.Launcher.Services.DialogService;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using DialogServiceResult = Eft.Launcher.Services.DialogService.DialogResult;

namespace Eft.Launcher.Gui.Wpf.Views
{
    /// <summary>
    /// A window that shows one page in a browser. It creates its view model (XxxWindow -> XxxWindowViewModel),
    /// binds it for page script as <see cref="ViewModelObjectName"/>, and initialises it once the browser is ready.
    /// </summary>
    public abstract class BrowserWindowBase : Window, IWindowDelegate
    {
        public const string ViewModelObjectName = "viewModel";

        private ChromiumWebBrowser? _browser;
        private LoadingAnimation? _loadingAnimation;
        /// <summary>
        /// Set once Closed has fired; IWindowDelegate.Close checks it so that a window that is
        /// already closed is not closed again.
        /// </summary>
        private bool _closed;

        protected BrowserWindowBase(IServiceProvider serviceProvider)
        {
            ServiceProvider = serviceProvider;
            Logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger(GetType());
            Closing += (s, e) => ViewModel?.NotifyClosing();
            Closed += (s, e) =>
            {
                _closed = true;
                _browser?.Dispose();
            };
        }

        protected IServiceProvider ServiceProvider { get; }

        protected ILogger Logger { get; }

        internal WindowViewModelBase? ViewModel { get; private set; }

        /// <summary>
        /// Must run before RegisterScriptObject, ExecuteJavaScript, CallPage or LoadAsync, because
        /// those dereference the browser and the loading animation without a null check.
        /// </summary>
        protected void Initialize(ChromiumWebBrowser browser, LoadingAnimation loadingAnimation)
        {
            _browser = browser;
            _loadingAnimation = loadingAnimation;

            browser.MenuHandler = ServiceProvider.GetRequiredService<ContextMenuHandler>();
            browser.LifeSpanHandler = ServiceProvider.GetRequiredService<LifeSpanHandler>();
            browser.PermissionHandler = ServiceProvider.GetRequiredService<PermissionHandler>();
            browser.RequestHandler = new BrowserRequestHandler();

            // Subclasses that override CreateViewModel read their own fields here, so they must
            // set those fields before calling Initialize.
            ViewModel = CreateViewModel();
            if (ViewModel != null)
            {
                browser.JavascriptObjectRepository.Register(ViewModelObjectName, ViewModel, isAsync: true);
            }

            browser.IsBrowserInitializedChanged += async (s, e) =>
            {
                // The event also fires when the browser stops being initialized; only the change
                // to true starts the window.
                if (!(bool)e.NewValue)
                    return;
                try
                {
                    browser.AttachWindowHook();
                    await OnBrowserInitialized();
                }
                catch (Exception exception)
                {
                    // A failure while attaching or while initializing the view model is logged and
                    // shown, not rethrown, since an async event handler has no caller to receive
                    // it.
                    Logger.LogError(exception, "Window initialization failed");
                    await ServiceProvider.GetRequiredService<IDialogService>().ShowException(exception);
                }
            };
        }

        /// <summary>
        /// The view model named after the window, built from the service provider; null when there is none.
        /// </summary>
        protected virtual WindowViewModelBase? CreateViewModel()
        {
            // For example, MainWindow looks up Eft.Launcher.Gui.Wpf.ViewModels.MainWindowViewModel
            // in the view models' assembly; its constructor parameters are resolved from the
            // service provider.
            Type? type = typeof(WindowViewModelBase).Assembly.GetType(typeof(WindowViewModelBase).Namespace + "." + GetType().Name + "ViewModel");
            return type == null ? null : (WindowViewModelBase)ActivatorUtilities.CreateInstance(ServiceProvider, type);
        }

        protected virtual Task OnBrowserInitialized()
        {
            return ViewModel?.InitializeAsync(this) ?? Task.CompletedTask;
        }

        protected void RegisterScriptObject(string name, object obj)
        {
            _browser!.JavascriptObjectRepository.Register(name, obj, isAsync: true);
        }

        /// <summary>
        /// Calls a function of the page with the arguments as JSON, written with the container's serializer settings.
        /// </summary>
        protected void CallPage(string function, params object?[] args)
        {
            // Each argument is serialized on its own and the results are joined with commas, so
            // CallPage("setPing", "eu", 40) runs setPing("eu",40);. The function name is used as
            // the log description.
            ExecuteJavaScript(function + "(" + string.Join(",", args.Select(a => JsonConvert.SerializeObject(a, ServiceProvider.GetRequiredService<JsonSerializerSettings>()))) + ");", function, LogLevel.Trace);
        }

        protected void ExecuteJavaScript(string script, string description, LogLevel level)
        {
            Logger.Log(level, ".NET -> JS: {Description}", description);
            // Runs on the window's dispatcher and is not awaited; a failure only logs a warning,
            // so the caller is not told whether the script ran.
            Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    _browser!.ExecuteScriptAsync(script);
                }
                catch (Exception exception)
                {
                    Logger.LogWarning(exception, "JS not run: {Description}", description);
                }
            });
        }

        public Task LoadAsync(string url)
        {
            // The async lambda yields a task inside the dispatcher operation; Unwrap makes the
            // returned task complete only when the page load has finished.
            return Dispatcher.InvokeAsync(async () =>
            {
                Logger.LogDebug("Load {Url}", url);
                var response = await _browser!.LoadUrlAsync(url);
                if (response != null && !response.Success)
                {
                    Logger.LogWarning("Page {Url} loaded with status {Status}", url, response.HttpStatusCode);
                }
                // The loading animation is hidden even when the page reported a failing status.
                _loadingAnimation!.Visibility = Visibility.Collapsed;
            }).Task.Unwrap();
        }

        void IWindowDelegate.Close()
        {
            Dispatcher.InvokeAsync(() =>
            {
                // Setting DialogResult has closed a dialog already.
                if (!_closed)
                    Close();
            });
        }

        public virtual async Task<DialogResult> ShowDialogAsync()
        {
            var result = DialogServiceResult.Cancelled;
            // ShowDialog blocks inside this dispatcher call until the window closes, so the
            // awaited operation completes with the result already set. Only true counts as
            // Positive; false and null both give Cancelled here, unlike in DialogWindow.
            await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                var showDialogResult = ShowDialog();
                result = showDialogResult == true ? DialogServiceResult.Positive : DialogServiceResult.Cancelled;
            }));
            return result;
        }
    }
}
