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
    GameCrashWithDump
  }
}
