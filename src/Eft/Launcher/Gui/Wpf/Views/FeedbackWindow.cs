/*
 * A browser-hosted modal window that receives feedback form data as text and pushes it into the
 * loaded page as a 'crashReportData' event once the browser is ready. It reports how the dialog
 * closed, and its delegate property lets a view model close it.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Eft.Launcher.Gui.Wpf.ViewModels;
using Eft.Launcher.Services.DialogService;
using Microsoft.Extensions.Logging;
using DialogServiceResult = Eft.Launcher.Services.DialogService.DialogResult;

namespace Eft.Launcher.Gui.Wpf.Views
{
    /// <summary>
    /// Interaction logic for FeedbackWindow.xaml
    /// </summary>
    public partial class FeedbackWindow : BrowserWindowBase, IFeedbackWindowDelegate
    {
        private readonly string _feedbackFormData;

        /// <summary>
        /// InitializeComponent must run first so that the named Browser and LoadingAnimation
        /// controls exist before Initialize receives them.
        /// </summary>
        internal FeedbackWindow(IServiceProvider serviceProvider, string feedbackFormData) :
            base(serviceProvider)
        {
            _feedbackFormData = feedbackFormData;
            InitializeComponent();
            Initialize(Browser, LoadingAnimation);
        }


        protected override async Task OnBrowserInitialized()
        {
            // The base initialization is awaited first so the script runs only after it completes;
            // the data must be valid JSON text, or JSON.parse fails inside the page.
            await base.OnBrowserInitialized();
            // The JSON text is spliced in as a quoted string literal for JSON.parse.
            ExecuteJavaScript("window.dispatchEvent(new CustomEvent('crashReportData', { detail: JSON.parse(" + Newtonsoft.Json.JsonConvert.ToString(_feedbackFormData) + ") }));",
                "Dispatch feedback form data", LogLevel.Debug);
        }

        async Task<DialogResult> IDialogWindow.ShowDialogAsync()
        {
            var result = DialogServiceResult.Cancelled;

            // ShowDialog blocks until the window closes, so the awaited dispatcher operation
            // finishes only then; a null outcome maps to the enum's default value.
            await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                var showDialogResult = ShowDialog();
                result = showDialogResult == false ? DialogServiceResult.Cancelled :
                    showDialogResult == true ? DialogServiceResult.Ok : default(DialogServiceResult);
            }));

            return result;
        }

        #region IFeedbackWindowDelegate

        bool? IFeedbackWindowDelegate.DialogResult
        {
            get => DialogResult;
            set => DialogResult = value;
        }

        #endregion
    }
}
