using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Eft.Launcher.Gui.Wpf.ViewModels.Base;
using Eft.Launcher.Gui.Wpf.Views;
using Eft.Launcher.Services.AccessService;
using Eft.Launcher.Services.DialogService;
using Eft.Launcher.Services.SettingsService;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Forms = System.Windows.Forms;

namespace Eft.Launcher.Gui.Wpf.ViewModels
{
    /// <summary>
    /// Base of every window's view model. The window creates it, binds it for page script and calls
    /// <see cref="InitializeAsync"/> once its browser is ready.
    /// </summary>
    public abstract class WindowViewModelBase
    {
        // One queue per view model: a dialog's operations must not wait for the main window's operation that opened
        // the dialog.
        private readonly SingleOperationQueue _operationQueue = new SingleOperationQueue();

        private IWindowDelegate? _windowDelegate;

        protected WindowViewModelBase(IServiceProvider serviceProvider)
        {
            ServiceProvider = serviceProvider;
            Logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger(GetType());
        }

        protected IServiceProvider ServiceProvider { get; }

        protected ILogger Logger { get; }

        internal virtual Task InitializeAsync(IWindowDelegate windowDelegate)
        {
            _windowDelegate = windowDelegate;
            return Task.CompletedTask;
        }

        internal void NotifyClosing()
        {
            OnClosing();
        }

        protected virtual void OnClosing()
        {
        }

        /// <summary>
        /// Closes the window; safe from any thread (the window marshals to its dispatcher).
        /// </summary>
        protected void Close()
        {
            _windowDelegate?.Close();
        }

        protected void LogJsDotNetCall(params object[] args)
        {
            // An async caller runs in its state machine's MoveNext; its type is named "<Method>d__N".
            var caller = new StackFrame(1).GetMethod();
            string method = caller?.Name == "MoveNext" && caller.DeclaringType != null
                ? caller.DeclaringType.Name.Split('<', '>')[1]
                : caller?.Name ?? "?";
            Logger.LogDebug("JS -> .NET {ViewModel}.{Method}({Arguments})", GetType().Name, method, JsonConvert.SerializeObject(args));
        }

        /// <summary>
        /// Shows a folder picker on the UI thread; null when the user cancels.
        /// </summary>
        protected Task<string?> ShowSelectGameFolderDialog(string initialPath)
        {
            return Application.Current.Dispatcher.InvokeAsync(() =>
            {
                using (var dialog = new Forms.FolderBrowserDialog { SelectedPath = initialPath, ShowNewFolderButton = true })
                {
                    return dialog.ShowDialog() == Forms.DialogResult.OK ? dialog.SelectedPath : null;
                }
            }).Task;
        }

        /// <summary>
        /// A folder can take a game when it is a rooted path outside the temporary folder and the nearest existing
        /// folder on its path gives full access.
        /// </summary>
        protected async Task<bool> CanInstallToDirectory(string path, bool showDialogs)
        {
            var settingsService = ServiceProvider.GetRequiredService<ISettingsService>();
            var accessService = ServiceProvider.GetRequiredService<IAccessService>();

            string fullPath = Extensions.NormalizePath(path);
            bool isInside(string? dir) => !string.IsNullOrEmpty(dir)
                && (fullPath + Path.DirectorySeparatorChar).StartsWith(Extensions.NormalizePath(dir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

            string? existing = fullPath;
            while (existing != null && !Directory.Exists(existing))
            {
                existing = Path.GetDirectoryName(existing);
            }

            bool allowed = Path.IsPathRooted(path)
                && !isInside(settingsService.LauncherTempDir)
                && existing != null
                && accessService.CheckPermissions(existing);

            if (!allowed)
            {
                Logger.LogWarning("Can't install to {Directory}", path);
                if (showDialogs)
                {
                    await ServiceProvider.GetRequiredService<IDialogService>().ShowDialog(DialogWindowMessage.NoAccessToTheFolder, Extensions.WithoutLongPathPrefix(path));
                }
            }
            return allowed;
        }

        protected Task ExecuteSingleQueueOperation(Func<QueueOperationToken, Task> operation, string operationName)
        {
            Logger.LogDebug("Queue operation: {OperationName}", operationName);
            return _operationQueue.Execute(operation);
        }
    }
}
