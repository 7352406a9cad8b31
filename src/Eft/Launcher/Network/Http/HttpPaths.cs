/*
 * Holds the relative paths of the launcher backend and of the auth center as string constants,
 * each starting with a slash, plus two methods that build a per-game path from a game's name. They
 * carry no host, so they only work against a client or address that supplies one.
 */
namespace Eft.Launcher.Network.Http
{
	/// <summary>
	/// Paths of the launcher backend.
	/// </summary>
	public static class HttpPaths
	{
		public const string AuthenticationLoginPath = "/launcher/login";
		public const string AuthenticationRegisterPath = "/launcher/register";
		/// <summary>
		/// The value is a path like the others, whatever the name says.
		/// </summary>
		public const string DeprecatedHardwareSetupEvents = "/launcher/hardwareSetupEvents";
		public const string LauncherAnalytics = "/launcher/analytics";
		public const string LauncherPackageInfoPath = "/launcher/package";
		public const string LauncherDistribInfo = "/launcher/distrib";
		public const string LauncherConfiguration = "/launcher/configuration";
		public const string UserProfile = "/launcher/profile";

		// The auth center's paths (ISettingsService.AuthCenterUris).
		public const string AuthenticationExternalLoginPath = "/launcher/login/external";
		public const string AuthenticationRefreshPath = "/launcher/token/refresh";
		public const string AuthenticationLogoutPath = "/launcher/logout";
		public const string HardwareActivationPath = "/launcher/hardware/activate";
		public const string PhoneBindingPath = "/launcher/phone/bind";
		public const string PhoneVerificationPath = "/launcher/phone/verify";
		public const string AccountLinkPath = "/launcher/account/link";
		public const string AccountOauthLinkPath = "/launcher/account/link/oauth";
		public const string PurchasesSynchronizationPath = "/launcher/purchases/sync";

		/// <summary>
		/// The name is put in as given, without escaping, e.g. "abc" gives
		/// "/launcher/games/abc/package".
		/// </summary>
		public static string GetGamePackageInfoPathForGame(string game) => $"/launcher/games/{game}/package";

		/// <summary>
		/// Same pattern as the package path, e.g. "abc" gives "/launcher/games/abc/updates".
		/// </summary>
		public static string GetGamePackageDeltaInfoPathForGame(string game) => $"/launcher/games/{game}/updates";
	}
}
