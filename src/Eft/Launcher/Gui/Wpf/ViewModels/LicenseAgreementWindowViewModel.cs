/*
 * Shows the license agreement page and reports acceptance. InitializeAsync loads the configured
 * page with the delegate's Document appended as the idata query value. Ok marks the dialog
 * accepted and closes it.
 */
using Eft.Launcher.Gui.Wpf.Views;
using Eft.Launcher.Services.SettingsService;
using System;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Eft.Launcher.Gui.Wpf.ViewModels
{
    public class LicenseAgreementWindowViewModel : WindowViewModelBase
    {
        private readonly ISettingsService _settingsService;
        private ILicenseAgreementWindowDelegate _windowDelegate;

        public LicenseAgreementWindowViewModel(IServiceProvider serviceProvider) : base(serviceProvider)
        {
            _settingsService = serviceProvider.GetRequiredService<ISettingsService>();
        }

        /// <summary>
        /// Unlike the installation window, this method has no catch, so failures propagate to the
        /// caller.
        /// </summary>
        internal override async Task InitializeAsync(IWindowDelegate windowDelegate)
        {
            _windowDelegate = (ILicenseAgreementWindowDelegate) windowDelegate;

            await base.InitializeAsync(windowDelegate);

            var licenseAgreementPageUri = _settingsService.LicenseAgreementPageUri.ToString().TrimEnd('/');

            // A trailing slash is trimmed, and the separator depends on any existing query. For
            // example, ".../terms/" becomes ".../terms?idata=…", while "page?a=1" becomes
            // "page?a=1&idata=…". A null Document sends an empty idata value.
            await _windowDelegate.LoadAsync($@"{licenseAgreementPageUri}{(licenseAgreementPageUri.Contains(@"?") ? @"&" : @"?")}idata={Uri.EscapeDataString(_windowDelegate.Document ?? "")}");
        }

        public void Ok()
        {
            LogJsDotNetCall();

            try
            {
                Application.Current.Dispatcher.Invoke(() => _windowDelegate.DialogResult = true);
                _windowDelegate.Close();
            }
            catch (Exception exception)
            {
                // Errors here are only logged, not shown, and the window may remain open.
                Logger.LogError(exception, $@"LicenseAgreementWindowController.Ok");
            }
        }
    }
}
