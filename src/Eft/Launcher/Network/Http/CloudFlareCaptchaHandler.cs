namespace Eft.Launcher.Network.Http
{
	public static class CloudFlareCaptchaHandler
	{
		/// <summary>
		/// Request property: the LogLevel the logging handler uses for a refused (403) answer instead of an error.
		/// </summary>
		public const string SuppressCaptcha = nameof(SuppressCaptcha);
	}
}
