/*
 * Language window delegate that adds nothing to the base window delegate.
 */
namespace Eft.Launcher.Gui.Wpf.Views
{
    public interface ISelectLanguageWindowDelegate : IWindowDelegate
    {
    }
}
