/*
 * Backs the language-selection window. InitializeAsync stores the window delegate and loads the
 * page whose address comes from the settings. When Ok receives a language, it saves that language
 * in the settings. It then queues a switch on the UI thread that opens a login window, makes it
 * the application's main window and closes this one. InitializeAsync must run before Ok, because
 * the switch uses the stored delegate.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

using Eft.Launcher.Gui.Wpf.Views;
using Eft.Launcher.Services.SettingsService;

using Microsoft.Extensions.DependencyInjection;

namespace Eft.Launcher.Gui.Wpf.ViewModels
{
    /// <summary>
    /// View model for <see cref="SelectLanguageWindow"/>.
    /// </summary>
    public class SelectLanguageWindowViewModel : WindowViewModelBase
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ISettingsService _settingsService;
        private ISelectLanguageWindowDelegate _windowDelegate;

        public SelectLanguageWindowViewModel(IServiceProvider serviceProvider) : base(serviceProvider)
        {
            _serviceProvider = serviceProvider;
            _settingsService = serviceProvider.GetRequiredService<ISettingsService>();
        }

        internal override async Task InitializeAsync(IWindowDelegate windowDelegate)
        {
            // The cast throws InvalidCastException if the delegate does not implement
            // ISelectLanguageWindowDelegate.
            _windowDelegate = (ISelectLanguageWindowDelegate)windowDelegate;
            await base.InitializeAsync(windowDelegate);

            await _windowDelegate.LoadAsync(_settingsService.SelectLanguagePageUri.ToString());
        }

        public void Ok(string language)
        {
            LogJsDotNetCall(language);

            // Stored, so the next start opens the login window directly.
            _settingsService.Language = language;

            // BeginInvoke queues OpenLogin and returns without waiting, so the window switch
            // happens after Ok has returned.
            Application.Current.Dispatcher.BeginInvoke(new Action(OpenLogin));
        }

        private void OpenLogin()
        {
            var loginWindow = new LoginWindow(_serviceProvider, false);
            loginWindow.Show();
            Application.Current.MainWindow = loginWindow;
            _windowDelegate.Close();
        }
    }
}
