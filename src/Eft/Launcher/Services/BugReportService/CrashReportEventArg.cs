/*
 * Immutable data for a crash report: game version, exit code and crash type, all set once in the
 * constructor. Unlike the other event-argument classes here, it does not derive from EventArgs.
 */
using System;
using Eft.Launcher.Services.GameService;

namespace Eft.Launcher.Services.BugReportService
{
  public class CrashReportEventArg
  {
    private readonly Version _gameVersion;
    private readonly int _exitCode;
    private readonly CrashType _crashType;

    public Version GameVersion => _gameVersion;

    public int ExitCode => _exitCode;

    public CrashType CrashType => _crashType;

    public CrashReportEventArg(Version gameVersion, int exitCode, CrashType crashType)
    {
      _gameVersion = gameVersion;
      _exitCode = exitCode;
      _crashType = crashType;
    }
  }
}
