/*
 * A dialog that has been created and is shown, and awaited, on demand.
 */
using System.Threading.Tasks;

namespace Eft.Launcher.Services.DialogService
{
    public interface IDialogWindow
    {
        Task<DialogResult> ShowDialogAsync();
    }
}
