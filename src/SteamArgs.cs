using System;
using System.Linq;

/// <summary>
/// The twin of EgsArgs for the Steam client: on when the launcher is started with the -steam argument.
/// </summary>
public static class SteamArgs
{
	public static bool IsEnabled { get; } = Environment.GetCommandLineArgs()
		.Any(arg => arg.TrimStart('-') == "steam");
}
