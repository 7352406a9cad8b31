namespace Eft.Launcher.Services.UpdateServices
{
    public class Progress
    {
    }
}
