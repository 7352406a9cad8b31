/*
 * Exposes the launcher's version as a JalmetraVersion.
 */
namespace Eft.Launcher.Services.UpdateServices
{
	public interface ILauncherMetadata
	{
		JalmetraVersion LauncherVersion { get; }
	}
}
