using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Eft.Launcher.Base.Services.AuthService;
using Eft.Launcher.Gui.Wpf.Views;
using Eft.Launcher.Services.AuthService;
using Eft.Launcher.Services.DialogService;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Eft.Launcher.Gui.Wpf.ViewModels
{
    /// <summary>
    /// The sign-in page calls <see cref="Login"/> (or <see cref="LoginExternal"/> with the store account under
    /// -egs/-steam); a device the auth center does not know gets the activation-code form, whose code
    /// <see cref="ActivateHardware"/> sends. On success the main window replaces this one as the application's main
    /// window.
    /// </summary>
    public class LoginWindowViewModel : WindowViewModelBase
    {
        private const int LoginButtonLockSeconds = 3;
        private readonly IAuthService _authService;
        private readonly IDialogService _dialogService;

        /// <summary>
        /// The store's sign-in under -egs/-steam; null otherwise.
        /// </summary>
        private readonly IExternalAuthService? _externalAuthService;

        private ILoginWindowDelegate? _windowDelegate;

        /// <summary>
        /// The sign-in the activation code continues was the store's.
        /// </summary>
        private bool _externalSignIn;

        public LoginWindowViewModel(IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
            _authService = serviceProvider.GetRequiredService<IAuthService>();
            _dialogService = serviceProvider.GetRequiredService<IDialogService>();
            _externalAuthService = serviceProvider.GetRequiredService<IExternalAuthServiceProvider>().Get();
        }

        internal override async Task InitializeAsync(IWindowDelegate windowDelegate)
        {
            _windowDelegate = (ILoginWindowDelegate)windowDelegate;
            await base.InitializeAsync(windowDelegate);
            await _windowDelegate.LoadAsync(LocalPages.Login.ToString());
            if (_externalAuthService != null)
            {
                _windowDelegate.DisplayEpicGamesForm();
                // At start the store account signs in at once; after a sign-out from the main window the user asks.
                if (!_windowDelegate.FromMainWindowPage)
                    LoginExternal();
            }
        }

        public void Login(string loginOrEmail, string password)
        {
            LogJsDotNetCall(loginOrEmail);
            SignIn(false, () => _authService.LogIn(loginOrEmail, password, CancellationToken.None));
        }

        public void LoginExternal()
        {
            LogJsDotNetCall();
            SignIn(true, () => _externalAuthService!.LoginAsync());
        }

        public void ActivateHardware(string code)
        {
            LogJsDotNetCall();
            bool external = _externalSignIn;
            SignIn(external, () => external ? _externalAuthService!.ActivateHardware(code) : _authService.ActivateHardware(code));
        }

        public void BindPhone(string phone)
        {
            LogJsDotNetCall();
            Run(async () =>
            {
                JToken data = await _authService.BindPhoneAsync(phone);
                _windowDelegate!.DisplayPhoneVerificationForm(data?.Value<string>("codeExpire"));
            }, "Phone binding failed");
        }

        public void VerifyPhone(string verificationCode)
        {
            LogJsDotNetCall();
            Run(async () =>
            {
                await _authService.VerifyPhoneAsync(verificationCode);
                if (_authService.Token != null)
                    await Application.Current.Dispatcher.BeginInvoke(new Action(OpenMainWindow));
            }, "Phone verification failed");
        }

        private void SignIn(bool external, Func<Task> signIn)
        {
            _externalSignIn = external;
            Run(async () =>
            {
                try
                {
                    await signIn();
                }
                catch (AuthServiceException exception) when (exception.JalmetraExceptionCode == JalmetraExceptionCode.HardwareActivationRequired)
                {
                    Logger.LogInformation("The device needs the activation code");
                    _windowDelegate!.DisplayActivationCodeForm();
                    return;
                }
                await Application.Current.Dispatcher.BeginInvoke(new Action(OpenMainWindow));
            }, "Login failed");
        }

        private void Run(Func<Task> action, string failure)
        {
            ThreadPool.QueueUserWorkItem(async _ =>
            {
                try
                {
                    await action();
                }
                catch (Exception exception)
                {
                    Logger.LogError(exception, failure);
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
