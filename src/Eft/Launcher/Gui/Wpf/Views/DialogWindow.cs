/*
 * Dialog window that passes its message, its optional exception and its string arguments to its
 * view model, and turns the window's three-valued DialogResult into the dialog service's result.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Eft.Launcher.Gui.Wpf.ViewModels;
using Eft.Launcher.Services.DialogService;
using DialogServiceResult = Eft.Launcher.Services.DialogService.DialogResult;

namespace Eft.Launcher.Gui.Wpf.Views
{
    /// <summary>
    /// A message with positive and negative answers; closing the window cancels.
    /// </summary>
    public partial class DialogWindow : BrowserWindowBase, IDialogWindowDelegate
    {
        private readonly DialogWindowMessage _message;
        private readonly Exception? _exception;
        private readonly string[] _args;

        public DialogWindow(IServiceProvider serviceProvider, DialogWindowMessage message, Exception? exception, string[] args)
            : base(serviceProvider)
        {
            _message = message;
            _exception = exception;
            _args = args;
            InitializeComponent();
            Initialize(Browser, LoadingAnimation);
        }

        /// <summary>
        /// The fields are assigned before Initialize, which calls this override.
        /// </summary>
        protected override WindowViewModelBase CreateViewModel()
        {
            return new DialogWindowViewModel(ServiceProvider, _message, _exception, _args);
        }

        /// <summary>
        /// Replaces the base mapping so that false can be told apart: true gives Positive, false
        /// gives Negative, and null, as when the window closes without a result, gives Cancelled.
        /// The await completes only after ShowDialog returns on the application's dispatcher.
        /// </summary>
        public override async Task<DialogResult> ShowDialogAsync()
        {
            var result = DialogServiceResult.Cancelled;
            await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                var showDialogResult = ShowDialog();
                result = showDialogResult == true ? DialogServiceResult.Positive :
                    showDialogResult == false ? DialogServiceResult.Negative : DialogServiceResult.Cancelled;
            }));
            return result;
        }

        bool? IDialogWindowDelegate.DialogResult
        {
            get => DialogResult;
            set => DialogResult = value;
        }
    }
}
