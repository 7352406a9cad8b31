namespace Eft.Launcher.Services.GameService
{
    /// <summary>
    /// How the game process ended.
    /// </summary>
    public class ProcessLifecycleInformation
    {
        public int ExitCode { get; set; }
    }
}
