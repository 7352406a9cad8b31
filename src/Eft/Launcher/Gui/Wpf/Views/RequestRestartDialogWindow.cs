/*
 * Restart-request dialog whose view model is found by name; it only exposes the window's
 * DialogResult through the delegate interface.
 */
using System;

namespace Eft.Launcher.Gui.Wpf.Views
{
    public partial class RequestRestartDialogWindow : BrowserWindowBase, IRequestRestartDialogWindowDelegate
    {
        public RequestRestartDialogWindow(IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
            InitializeComponent();
            Initialize(Browser, LoadingAnimation);
        }

        bool? IRequestRestartDialogWindowDelegate.DialogResult
        {
            get => DialogResult;
            set => DialogResult = value;
        }
    }
}
