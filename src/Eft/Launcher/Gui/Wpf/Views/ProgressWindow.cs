/*
 * Progress window that passes its view model's message and progress value into the page.
 */
using System;

namespace Eft.Launcher.Gui.Wpf.Views
{
    public partial class ProgressWindow : BrowserWindowBase, IProgressWindowDelegate
    {
        public ProgressWindow(IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
            InitializeComponent();
            Initialize(Browser, LoadingAnimation);
        }

        public void SetMessage(ProgressWindowMessage message)
        {
            // The page receives the enum member's name as a string.
            CallPage("setMessage", message.ToString());
        }

        public void SetProgress(int progress)
        {
            CallPage("setProgress", progress);
        }
    }
}
