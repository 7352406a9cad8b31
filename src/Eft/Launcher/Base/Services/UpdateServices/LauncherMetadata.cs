using System.Reflection;
using Eft.Launcher.Services.UpdateServices;

namespace Eft.Launcher.Base.Services.UpdateServices
{
	/// <summary>
	/// The running launcher's own version: the file version of the program that started it.
	/// </summary>
	public class LauncherMetadata : ILauncherMetadata
	{
		public JalmetraVersion LauncherVersion { get; } =
			JalmetraVersion.FromFile((Assembly.GetEntryAssembly() ?? typeof(LauncherMetadata).Assembly).Location);
	}
}
