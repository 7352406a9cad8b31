/*
 * The page calls Activate with a code, and the request runs on a pool thread so the call returns
 * at once. The window delegate gets the backend's answer, while a failure is logged and shown as
 * an exception dialog. Ok ends the window with a true result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Eft.Launcher.Gui.Wpf.Views;
using Eft.Launcher.Services.DialogService;
using Eft.Launcher.Services.SettingsService;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Eft.Launcher.Gui.Wpf.ViewModels
{
    /// <summary>
    /// Activates a code on the selected branch's game backend; the page shows the answer and closes with
    /// <see cref="Ok"/>.
    /// </summary>
    public class CodeActivationWindowViewModel : WindowViewModelBase
    {
        private readonly ISettingsService _settingsService;
        private readonly IDialogService _dialogService;
        private ICodeActivationWindowDelegate? _windowDelegate;

        public CodeActivationWindowViewModel(IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
            _settingsService = serviceProvider.GetRequiredService<ISettingsService>();
            _dialogService = serviceProvider.GetRequiredService<IDialogService>();
        }

        internal override async Task InitializeAsync(IWindowDelegate windowDelegate)
        {
            _windowDelegate = (ICodeActivationWindowDelegate)windowDelegate;
            await base.InitializeAsync(windowDelegate);
            await _windowDelegate.LoadAsync(LocalPages.CodeActivation.ToString());
        }

        public void Activate(string code)
        {
            LogJsDotNetCall(code);
            // The backend call is taken from the branch selected at call time, not from the one
            // selected when the window opened.
            ThreadPool.QueueUserWorkItem(async _ =>
            {
                try
                {
                    var data = await _settingsService.SelectedBranch.GameBackendService.ActivateCode(code);
                    // Success is called from the pool thread with the backend's data unchanged.
                    _windowDelegate!.Success(data);
                }
                catch (Exception exception)
                {
                    // The window stays open after a failure, so the user can try another code.
                    Logger.LogError(exception, "Code activation failed");
                    await _dialogService.ShowException(exception);
                }
            });
        }

        public void Ok()
        {
            LogJsDotNetCall();
            // DialogResult is set on the UI thread before the window closes, so the caller reads
            // true.
            Application.Current.Dispatcher.Invoke(() => _windowDelegate!.DialogResult = true);
            _windowDelegate!.Close();
        }
    }
}
