namespace Eft.Launcher.Base.Services.LauncherUpdateService
{
}
