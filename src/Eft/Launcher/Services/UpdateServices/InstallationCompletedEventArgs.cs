/*
 * Event data for a finished installation, holding the installed version and its result.
 * UpdateCompletedEventArgs adds the version the update started from, so handlers that take the
 * base type also receive updates.
 */
using System;

namespace Eft.Launcher.Services.UpdateServices
{
  public class InstallationCompletedEventArgs : EventArgs
  {
    public JalmetraVersion Version { get; }
    public InstallationResult InstallationResult { get; }

    public InstallationCompletedEventArgs(JalmetraVersion version, InstallationResult installationResult)
    {
      Version = version;
      InstallationResult = installationResult;
    }
  }

  public class UpdateCompletedEventArgs : InstallationCompletedEventArgs
  {
    public JalmetraVersion FromVersion { get; }

    /// <summary>
    /// The source version comes first, then the target version.
    /// </summary>
    public UpdateCompletedEventArgs(JalmetraVersion fromVersion, JalmetraVersion version, InstallationResult installationResult) : base(version, installationResult)
    {
      FromVersion = fromVersion;
    }
  }
}
