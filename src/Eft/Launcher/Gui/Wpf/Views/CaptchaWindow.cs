/*
 * Window for a captcha challenge. It hands the refused response and the client's handler to its
 * own view model, which the base class then binds to the page, and it exposes the window's
 * DialogResult through the delegate interface.
 */
using System;
using System.Net.Http;
using Eft.Launcher.Gui.Wpf.ViewModels;

namespace Eft.Launcher.Gui.Wpf.Views
{
    /// <summary>
    /// Shows the challenge page of a refused request until the client's cookies pass it.
    /// </summary>
    public partial class CaptchaWindow : BrowserWindowBase, ICaptchaWindowDelegate
    {
        private readonly HttpResponseMessage _responseWithCaptcha;
        private readonly HttpClientHandler _clientHandler;

        public CaptchaWindow(IServiceProvider serviceProvider, HttpResponseMessage responseWithCaptcha, HttpClientHandler clientHandler)
            : base(serviceProvider)
        {
            _responseWithCaptcha = responseWithCaptcha;
            _clientHandler = clientHandler;
            InitializeComponent();
            Initialize(Browser, LoadingAnimation);
        }

        /// <summary>
        /// Overridden because the view model needs the response and the handler, which the base
        /// class's name-based creation does not pass; the fields are set before Initialize calls
        /// this.
        /// </summary>
        protected override WindowViewModelBase CreateViewModel()
        {
            return new CaptchaWindowViewModel(ServiceProvider, _responseWithCaptcha, _clientHandler);
        }

        bool? ICaptchaWindowDelegate.DialogResult
        {
            get => DialogResult;
            set => DialogResult = value;
        }
    }
}
