using System;

namespace Eft.Launcher.Network.Http
{
	/// <summary>
	/// A challenge from the front server that could not be passed; Sitekey is the challenge's site key.
	/// </summary>
	public class CloudflareCaptchaException : Exception
	{
		public string Sitekey { get; }

		public CloudflareCaptchaException(string message, string sitekey) : base(message)
		{
			Sitekey = sitekey;
		}
	}
}
