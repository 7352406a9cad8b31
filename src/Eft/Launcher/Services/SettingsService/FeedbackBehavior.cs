/*
 * Whether feedback is not asked for, optional or required; the values are 0 to 2.
 */
namespace Eft.Launcher.Services.SettingsService
{
    public enum FeedbackBehavior
    {
        None,
        Optional,
        Required
    }
}
