/*
 * Attaches the launcher version, as a string, to every log event under Version, and leaves any
 * Version already set untouched.
 */
using System;
using Eft.Launcher.Services.UpdateServices;
using Serilog.Core;
using Serilog.Events;

internal class LauncherVersionEnricher : ILogEventEnricher
{
	public LauncherVersionEnricher(ILauncherMetadata launcherMetadata)
	{
		this._launcherMetadata = launcherMetadata;
	}

	public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
	{
		logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("Version", this._launcherMetadata.LauncherVersion.ToString(), false));
	}

	/// <summary>
	/// Read on each Enrich call for LauncherVersion.
	/// </summary>
	private readonly ILauncherMetadata _launcherMetadata;
}
