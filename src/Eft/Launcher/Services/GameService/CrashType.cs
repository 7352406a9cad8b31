namespace Eft.Launcher.Services.GameService
{
  public enum CrashType
  {
    /// <summary>
    /// NotCrash is zero, the default for an unset CrashType.
    /// </summary>
    NotCrash,
    GameCrash,
    LauncherCrash,
    GameCrashWithDump,
    /// <summary>
    /// The names the bug report service uses: a report the user sends is not a crash.
    /// </summary>
    BugReport = NotCrash,
    Crash = GameCrash,
    CrashWithDump = GameCrashWithDump
  }
}
