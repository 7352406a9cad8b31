namespace Eft.Launcher.Base.Services.UpdateService
{
}
