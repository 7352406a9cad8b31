using System.Net.Http;
using System.Threading.Tasks;
using Eft.Launcher.Network.Http;
using Eft.Launcher.Services.DialogService;

namespace Eft.Launcher.Gui.Wpf.Services
{
    /// <summary>
    /// Lets the user pass a challenge page in the captcha window; true when it was passed.
    /// </summary>
    public class DialogCaptchaHandler : ICaptchaHandler
    {
        private readonly IDialogService _dialogService;

        public DialogCaptchaHandler(IDialogService dialogService)
        {
            _dialogService = dialogService;
        }

        public async Task<bool> Handle(HttpResponseMessage responseWithCaptcha, HttpClientHandler clientHandler)
        {
            return await _dialogService.ShowCaptchaWindow(responseWithCaptcha, clientHandler) == DialogResult.Positive;
        }
    }
}
