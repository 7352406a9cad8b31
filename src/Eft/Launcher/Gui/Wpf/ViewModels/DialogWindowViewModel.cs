/*
 * The window loads the local dialog page. The page fetches the message as JSON and answers once,
 * and that answer becomes the window's dialog result before the window closes.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Eft.Launcher.Gui.Wpf.Views;
using Eft.Launcher.Services.DialogService;
using Newtonsoft.Json;

namespace Eft.Launcher.Gui.Wpf.ViewModels
{
    /// <summary>
    /// The message dialog: the page reads the message with <see cref="GetMessage"/> and answers with
    /// <see cref="Positive"/> or <see cref="Negative"/>.
    /// </summary>
    public class DialogWindowViewModel : WindowViewModelBase
    {
        private readonly DialogWindowMessage _message;
        private readonly Exception? _exception;
        private readonly string[] _args;
        private IDialogWindowDelegate? _windowDelegate;

        public DialogWindowViewModel(IServiceProvider serviceProvider, DialogWindowMessage message, Exception? exception, string[] args)
            : base(serviceProvider)
        {
            _message = message;
            _exception = exception;
            _args = args;
        }

        internal override async Task InitializeAsync(IWindowDelegate windowDelegate)
        {
            _windowDelegate = (IDialogWindowDelegate)windowDelegate;
            await base.InitializeAsync(windowDelegate);
            await _windowDelegate.LoadAsync(LocalPages.Dialog.ToString());
        }

        public string GetMessage()
        {
            LogJsDotNetCall();
            // Example: message M with args ["x"] and no exception gives
            // {"message":"M","args":["x"],"error":null}; with an exception, error holds only its
            // Message text.
            return JsonConvert.SerializeObject(new { message = _message.ToString(), args = _args, error = _exception?.Message });
        }

        public void Positive()
        {
            LogJsDotNetCall();
            Answer(true);
        }

        public void Negative()
        {
            LogJsDotNetCall();
            Answer(false);
        }

        private void Answer(bool answer)
        {
            // DialogResult is set through the dispatcher, then the window closes. Positive gives
            // true and Negative gives false.
            Application.Current.Dispatcher.Invoke(() => _windowDelegate!.DialogResult = answer);
            _windowDelegate!.Close();
        }
    }
}
