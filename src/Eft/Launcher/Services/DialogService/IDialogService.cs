/*
 * Contract for the launcher's dialogs: showing exceptions, message dialogs chosen by
 * DialogWindowMessage with string arguments, and the license, code activation, feedback and
 * captcha windows. CreateDialog returns a window to show later, while ShowDialog shows one at
 * once.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Eft.Launcher.Services.DialogService
{
    public interface IDialogService
    {
        event Action<Task>? WhenAnExceptionIsDisplayed;

        bool IsLicenseAgreementWindowShowed { get; }

        Task ShowException(Exception? exc);

        Task<DialogResult> ShowDialog(DialogWindowMessage message, params string[] args);

        Task<DialogResult> ShowDialog(DialogWindowMessage message, Exception? exc, params string[] args);

        Task<IDialogWindow> CreateDialog(DialogWindowMessage message, Exception? exc, params string[] args);

        Task<IDialogWindow> CreateDialog(DialogWindowMessage message, params string[] args);

        Task<DialogResult> ShowLicenseAgreementWindow(string? document = null);

        Task<bool?> ShowCodeActivationWindow();

        Task<DialogResult> ShowFeedbackWindow(string feedbackFormData);

        /// <summary>
        /// Takes the response that carried the challenge and the client handler, the same pair
        /// ICaptchaHandler.Handle receives.
        /// </summary>
        Task<DialogResult> ShowCaptchaWindow(HttpResponseMessage responseWithCaptcha, HttpClientHandler clientHandler);
    }
}
