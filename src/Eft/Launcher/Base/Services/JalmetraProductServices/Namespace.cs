namespace Eft.Launcher.Base.Services.JalmetraProductServices
{
}
