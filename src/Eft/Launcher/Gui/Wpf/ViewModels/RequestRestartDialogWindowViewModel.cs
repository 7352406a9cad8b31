/*
 * Backs a restart-request dialog. The constructor resolves the settings service, and
 * InitializeAsync stores the window delegate and then loads the page whose address comes from the
 * settings. Ok sets the dialog result to true and closes the window. InitializeAsync must run
 * before Ok, because Ok uses the delegate it stores.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

using Eft.Launcher.Gui.Wpf.Views;
using Eft.Launcher.Services.SettingsService;

using Microsoft.Extensions.DependencyInjection;

namespace Eft.Launcher.Gui.Wpf.ViewModels
{
    public class RequestRestartDialogWindowViewModel : WindowViewModelBase
    {
        private readonly ISettingsService _settingsService;
        private IRequestRestartDialogWindowDelegate _windowDelegate;

        public RequestRestartDialogWindowViewModel(IServiceProvider serviceProvider) : base(serviceProvider)
        {
            _settingsService = serviceProvider.GetRequiredService<ISettingsService>();
        }

        internal override async Task InitializeAsync(IWindowDelegate windowDelegate)
        {
            // The cast throws InvalidCastException if the delegate does not implement
            // IRequestRestartDialogWindowDelegate.
            _windowDelegate = (IRequestRestartDialogWindowDelegate)windowDelegate;
            await base.InitializeAsync(windowDelegate);

            await _windowDelegate.LoadAsync(_settingsService.RequestRestartPageUri.ToString());
        }

        public void Ok()
        {
            LogJsDotNetCall();
            
            // Invoke runs the assignment on the UI thread and waits for it, so the result is set
            // before Close runs.
            Application.Current.Dispatcher.Invoke(() => _windowDelegate.DialogResult = true);
            _windowDelegate.Close();
        }
    }
}
