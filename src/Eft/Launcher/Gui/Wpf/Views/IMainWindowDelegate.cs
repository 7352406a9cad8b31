/*
 * What the main window's view model asks of its page and window.
 */
namespace Eft.Launcher.Gui.Wpf.Views
{
    public interface IMainWindowDelegate : IWindowDelegate
    {
        void DrawMainButtonCountdown(int seconds, bool flag);

        void RedrawGames(bool flag);

        void RestoreWindow();
    }
}
