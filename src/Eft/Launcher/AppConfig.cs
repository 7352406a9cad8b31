using System.Reflection;

namespace Eft.Launcher
{
	/// <summary>
	/// Names the game's own folders are made of (its crash reports go to %TEMP%\AppPublisher\GameShortName\Crashes):
	/// the company and product the program was built with.
	/// </summary>
	public class AppConfig
	{
		public string AppPublisher { get; set; } = EntryAssembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? string.Empty;

		public string GameShortName { get; set; } = EntryAssembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? string.Empty;

		private static Assembly EntryAssembly => Assembly.GetEntryAssembly() ?? typeof(AppConfig).Assembly;
	}
}
