namespace Eft.Launcher.Network.Http
{
	/// <summary>
	/// Paths of the launcher backend.
	/// </summary>
	public static class HttpPaths
	{
		public const string AuthenticationLoginPath = "/launcher/login";
		public const string AuthenticationRegisterPath = "/launcher/register";
		public const string DeprecatedHardwareSetupEvents = "/launcher/hardwareSetupEvents";
		public const string LauncherAnalytics = "/launcher/analytics";
		public const string LauncherPackageInfoPath = "/launcher/package";
		public const string LauncherDistribInfo = "/launcher/distrib";
		public const string LauncherConfiguration = "/launcher/configuration";

		public static string GetGamePackageInfoPathForGame(string game) => $"/launcher/games/{game}/package";

		public static string GetGamePackageDeltaInfoPathForGame(string game) => $"/launcher/games/{game}/updates";
	}
}
