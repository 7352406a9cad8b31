/*
 * Language-selection window with no behavior beyond the base class; its view model is found by
 * name.
 */
using System;

namespace Eft.Launcher.Gui.Wpf.Views
{
    public partial class SelectLanguageWindow : BrowserWindowBase, ISelectLanguageWindowDelegate
    {
        public SelectLanguageWindow(IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
            InitializeComponent();
            Initialize(Browser, LoadingAnimation);
        }
    }
}
