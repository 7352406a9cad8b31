using Eft.Launcher.Services.UpdateServices;

namespace Eft.Launcher.Base.Services.UpdateServices
{
	/// <summary>
	/// Registered by AddUpdateServices; it has no members because no caller uses one.
	/// </summary>
	public class LauncherUpdateService : ILauncherUpdateService
	{
	}
}
