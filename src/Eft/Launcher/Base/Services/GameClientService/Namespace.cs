namespace Eft.Launcher.Base.Services.GameClientService
{
}
