using System.Net.Http;
using System.Threading.Tasks;

namespace Eft.Launcher.Network.Http
{
	/// <summary>
	/// The captcha handler of a run without windows: a challenge needs the captcha window to be passed, so it is not.
	/// The WPF program registers its window-backed handler in place of this one.
	/// </summary>
	public class UnsolvableCaptchaHandler : ICaptchaHandler
	{
		public Task<bool> Handle(HttpResponseMessage responseWithCaptcha, HttpClientHandler clientHandler)
		{
			return Task.FromResult(false);
		}
	}
}
