namespace Eft.Launcher.Services.SettingsService
{
    /// <summary>
    /// The used names first; the others follow the declared GameUpdateServiceState.
    /// </summary>
    public enum GameUpdateState
    {
        NoAction,
        Updating,
        DownloadError,
        InstallingUpdate,
        CheckingForUpdate,
        ConsistencyChecking,
        Repairing,
        UpdateError
    }
}
