using System.Threading.Tasks;
using Eft.Launcher.Services.DialogService;

namespace Eft.Launcher.Gui.Wpf.Views
{
    /// <summary>
    /// What a view model asks of its window. Compiled into the Core, since the window delegate interfaces there
    /// extend it.
    /// </summary>
    public interface IWindowDelegate : IDialogWindow
    {
        Task LoadAsync(string url);

        void Close();
    }
}
