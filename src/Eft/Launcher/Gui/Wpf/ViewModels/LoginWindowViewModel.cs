using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Eft.Launcher.Gui.Wpf.Views;
using Eft.Launcher.Services.AuthService;
using Eft.Launcher.Services.DialogService;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Eft.Launcher.Gui.Wpf.ViewModels
{
    /// <summary>
    /// The sign-in page calls <see cref="Login"/>; on success the main window replaces this one as the
    /// application's main window.
    /// </summary>
    public class LoginWindowViewModel : WindowViewModelBase
    {
        private const int LoginButtonLockSeconds = 3;
        private readonly IAuthService _authService;
        private readonly IDialogService _dialogService;
        private ILoginWindowDelegate? _windowDelegate;

        public LoginWindowViewModel(IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
            _authService = serviceProvider.GetRequiredService<IAuthService>();
            _dialogService = serviceProvider.GetRequiredService<IDialogService>();
        }

        internal override async Task InitializeAsync(IWindowDelegate windowDelegate)
        {
            _windowDelegate = (ILoginWindowDelegate)windowDelegate;
            await base.InitializeAsync(windowDelegate);
            await _windowDelegate.LoadAsync(LocalPages.Login.ToString());
        }

        public void Login(string loginOrEmail, string password)
        {
            LogJsDotNetCall(loginOrEmail);
            ThreadPool.QueueUserWorkItem(async w =>
            {
                try
                {
                    await _authService.LogIn(loginOrEmail, password, CancellationToken.None);
                    await Application.Current.Dispatcher.BeginInvoke(new Action(OpenMainWindow));
                }
                catch (Exception exception)
                {
                    Logger.LogError(exception, "Login failed");
                    _windowDelegate!.LockLoginButton(LoginButtonLockSeconds);
                    await _dialogService.ShowException(exception);
                }
            });
        }

        private void OpenMainWindow()
        {
            // Shown and made the main window before this one closes, so the application always has one open.
            var mainWindow = new MainWindow(ServiceProvider);
            mainWindow.Show();
            Application.Current.MainWindow = mainWindow;
            _windowDelegate!.Close();
        }
    }
}
