/*
 * Opens a progress window: after the base initialization it loads the progress bar page, whose
 * address comes from settings, into the window delegate.
 */
using System;
using System.Threading.Tasks;
using Eft.Launcher.Gui.Wpf.Views;
using Eft.Launcher.Services.SettingsService;
using Microsoft.Extensions.DependencyInjection;

namespace Eft.Launcher.Gui.Wpf.ViewModels
{
    public class ProgressWindowViewModel : WindowViewModelBase
    {
        private readonly        ISettingsService            _settingsService;
        private                 IProgressWindowDelegate?    _windowDelegate;

        public ProgressWindowViewModel(IServiceProvider serviceProvider) : base(serviceProvider)
        {
            _settingsService = serviceProvider.GetRequiredService<ISettingsService>();
        }

        internal override async Task InitializeAsync(IWindowDelegate windowDelegate)
        {
            // The cast throws if the delegate is not a progress window delegate; nothing here
            // catches it, so the exception reaches the caller.
            _windowDelegate = (IProgressWindowDelegate) (windowDelegate);

            await base.InitializeAsync(windowDelegate);

            await _windowDelegate.LoadAsync(_settingsService.ProgressBarPageUri.ToString());
        }
    }
}
