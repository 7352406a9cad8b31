/*
 * Code-activation window whose view model is found by name; it exposes DialogResult to the view
 * model and forwards success data to the page's success function.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Eft.Launcher.Gui.Wpf.Views
{
    public partial class CodeActivationWindow : BrowserWindowBase, ICodeActivationWindowDelegate
    {
        public CodeActivationWindow(IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
            InitializeComponent();
            Initialize(Browser, LoadingAnimation);
        }

        bool? ICodeActivationWindowDelegate.DialogResult
        {
            get => DialogResult;
            set => DialogResult = value;
        }

        public void Success(JToken data)
        {
            CallPage("success", data);
        }
    }
}
