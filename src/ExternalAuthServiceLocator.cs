/*
 * Picks one external sign-in service from the injected set by checking the Epic flag before the
 * Steam flag, so Epic wins when both are enabled.
 */
using System.Collections.Generic;
using System.Linq;
using Eft.Launcher.Base.Services.AuthService;
using Eft.Launcher.Services.AuthService;

internal sealed class ExternalAuthServiceLocator : IExternalAuthServiceProvider
{
	private Dictionary<AuthServiceType, IExternalAuthService> _externalAuthServices;

	public ExternalAuthServiceLocator(IEnumerable<IExternalAuthService> externalAuthServices)
	{
		// ToDictionary throws if two services report the same type.
		_externalAuthServices = externalAuthServices.ToDictionary(x => x.AuthServiceType);
	}
	
	public IExternalAuthService Get()
	{
		if (EgsArgs.IsEnabled)
			return _externalAuthServices[AuthServiceType.EpicGameStore];

		if (SteamArgs.IsEnabled)
			return _externalAuthServices[AuthServiceType.Steam];

		// Neither flag set means no external service.
		return null;
	}
}
