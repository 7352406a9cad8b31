namespace Eft.Launcher.Base.Services.SettingsMigration
{
}
