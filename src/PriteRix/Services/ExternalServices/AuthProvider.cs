using Eft.Launcher.Base.Services.AuthService;
using Eft.Launcher.Services.AuthService;

namespace PriteRix.Services.ExternalServices
{
	public static class AuthProvider
	{
		/// <summary>
		/// The sign-in provider the launcher was started for (-egs or -steam), as the backend names it.
		/// </summary>
		public static string GetAuthProviderName()
		{
			var authServiceType = EgsArgs.IsEnabled ? AuthServiceType.EpicGameStore
				: SteamArgs.IsEnabled ? AuthServiceType.Steam
				: AuthServiceType.Unknown;
			return authServiceType.ToBackendProviderString();
		}
	}
}
