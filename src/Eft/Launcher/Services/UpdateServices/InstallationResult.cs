/*
 * Outcomes that IGameUpdateService's installation and update completion events report.
 */
namespace Eft.Launcher.Services.UpdateServices
{
    public enum InstallationResult
    {
        Success,
        NothingChanged,
        ConsistencyError,
        HasSkippedFiles
    }
}
