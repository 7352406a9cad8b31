namespace Eft.Launcher.Services.UpdateServices
{
    /// <summary>
    /// The launcher's own update; no caller uses a member of it yet.
    /// </summary>
    public interface ILauncherUpdateService
    {
    }
}
