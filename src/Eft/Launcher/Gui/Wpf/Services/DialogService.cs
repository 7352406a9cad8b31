/*
 * Opens the launcher's modal windows (generic dialogs, license agreement, code activation,
 * feedback, captcha and errors) on the WPF UI thread, each owned by the application's main window
 * or another open window. Most methods build the window through the dispatcher, then await the
 * window's own asynchronous show method, so callers on any thread get a task that completes with
 * the dialog's result. Only one code activation window is open at a time, and callers share its
 * pending task. Errors are rendered through ExceptionAdapter, and each error display task is
 * published through WhenAnExceptionIsDisplayed.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PriteRix.Utils;
using Eft.Launcher.Gui.Wpf.Views;
using Eft.Launcher.Services.DialogService;
using Microsoft.Extensions.DependencyInjection;

namespace Eft.Launcher.Gui.Wpf.Services
{
    public class DialogService : IDialogService
    {
        private readonly IServiceProvider serviceProvider;
        private readonly ExceptionAdapter exceptionAdapter;
        /// <summary>
        /// Holds the pending code activation task while that window is open; the UI thread resets
        /// it to null when the window closes.
        /// </summary>
        private Task<bool?>? codeActivationWindowTask;

        public event Action<Task>? WhenAnExceptionIsDisplayed;

        /// <summary>
        /// True only while ShowLicenseAgreementWindow is running; the finally block clears it even
        /// when creating or showing the window throws.
        /// </summary>
        public bool IsLicenseAgreementWindowShowed { get; private set; }

        public DialogService(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
            exceptionAdapter = serviceProvider.GetRequiredService<ExceptionAdapter>();
        }

        public async Task<IDialogWindow> CreateDialog(DialogWindowMessage message, Exception? exc, params string[] args)
        {
            DialogWindow? dialogWindow = null;
            // Awaiting the dispatcher operation makes sure the window has been created on the UI
            // thread before it is returned.
            await Application.Current.Dispatcher.BeginInvoke(new Action(() => dialogWindow = new DialogWindow(serviceProvider, message, exc, args)
            {
                Owner = Application.Current.MainWindow
            }));
            return dialogWindow!;
        }

        public Task<IDialogWindow> CreateDialog(DialogWindowMessage message, params string[] args)
        {
            return CreateDialog(message, null, args);
        }

        public async Task<DialogResult> ShowDialog(DialogWindowMessage message, Exception? exc, params string[] args)
        {
            // The first await waits for the window to be created; the second waits for the user to
            // close it.
            return await (await CreateDialog(message, exc, args)).ShowDialogAsync();
        }

        public Task<DialogResult> ShowDialog(DialogWindowMessage message, params string[] args)
        {
            return ShowDialog(message, null, args);
        }

        public async Task<DialogResult> ShowLicenseAgreementWindow(string? document = null)
        {
            try
            {
                IsLicenseAgreementWindowShowed = true;
                LicenseAgreementWindow? licenseAgreementWindow = null;
                await Application.Current.Dispatcher.BeginInvoke(new Action(() => licenseAgreementWindow = new LicenseAgreementWindow(serviceProvider, document)
                {
                    Owner = Application.Current.MainWindow
                }));
                return await ((IDialogWindow)licenseAgreementWindow!).ShowDialogAsync();
            }
            finally
            {
                IsLicenseAgreementWindowShowed = false;
            }
        }

        public Task<bool?> ShowCodeActivationWindow()
        {
            // CompareExchange with null for both values only reads the field atomically and never
            // changes it. An open window's task is returned to every caller, so a second window is
            // not created.
            Task<bool?>? current = Interlocked.CompareExchange(ref codeActivationWindowTask, null, null);
            if (current != null)
            {
                return current;
            }

            // InvokeAsync queues the blocking ShowDialog on the UI thread, and its Task completes
            // with the window's result: true, false or null.
            codeActivationWindowTask = Application.Current.Dispatcher.InvokeAsync(() =>
            {
                bool? dialogResult = new CodeActivationWindow(serviceProvider)
                {
                    Owner = Application.Current.MainWindow
                }.ShowDialog();
                // Clearing the field before returning lets the next call open a new window.
                codeActivationWindowTask = null;
                return dialogResult;
            }).Task;
            return codeActivationWindowTask;
        }

        public async Task<DialogResult> ShowFeedbackWindow(string feedbackFormData)
        {
            FeedbackWindow? feedbackWindow = null;
            await Application.Current.Dispatcher.BeginInvoke(new Action(() => feedbackWindow = new FeedbackWindow(serviceProvider, feedbackFormData)
            {
                Owner = Application.Current.MainWindow
            }));
            return await ((IDialogWindow)feedbackWindow!).ShowDialogAsync();
        }

        public async Task<DialogResult> ShowCaptchaWindow(HttpResponseMessage responseWithCaptcha, HttpClientHandler clientHandler)
        {
            CaptchaWindow? captchaWindow = null;
            await Application.Current.Dispatcher.BeginInvoke(new Action(() => captchaWindow = new CaptchaWindow(serviceProvider, responseWithCaptcha, clientHandler)
            {
                Owner = Application.Current.MainWindow
            }));
            return await ((IDialogWindow)captchaWindow!).ShowDialogAsync();
        }

        public Task ShowException(Exception? exc)
        {
            Application current = Application.Current;
            // Without a WPF Application, nothing is shown and WhenAnExceptionIsDisplayed is not
            // raised.
            if (current == null)
            {
                return Task.CompletedTask;
            }

            Task task = current.Dispatcher.InvokeAsync(delegate
            {
                MainWindow? mainWindow = current.MainWindow as MainWindow;
                // Uses the last owned window that is neither a DialogWindow nor an ErrorWindow.
                // For example, with owned windows [A, DialogWindow, B, ErrorWindow], the owner is
                // B. When no such window exists, or MainWindow is not of type MainWindow, it falls
                // back to the main window.
                Window? owner = mainWindow?.OwnedWindows
                    .Cast<Window>()
                    .Where(w => !(w is DialogWindow) && !(w is ErrorWindow))
                    .LastOrDefault();
                if (owner == null)
                {
                    owner = current.MainWindow;
                }

                new ErrorWindow(serviceProvider, exceptionAdapter.SerializeForUi(exc))
                {
                    ShowInTaskbar = false,
                    ShowActivated = true,
                    Owner = owner
                }.ShowDialog();
            }).Task;
            // Subscribers get the task that completes when the error window closes. The event is
            // raised right after the work is queued, before the window appears.
            WhenAnExceptionIsDisplayed?.Invoke(task);
            return task;
        }
    }
}
