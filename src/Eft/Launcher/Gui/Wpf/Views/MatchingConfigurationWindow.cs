/*
 * Window for the matching configuration. Its view model fills it with datacenters and ping values;
 * it holds the resulting configuration string and exposes DialogResult.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Eft.Launcher.Services.BackendService;

namespace Eft.Launcher.Gui.Wpf.Views
{
    public partial class MatchingConfigurationWindow : BrowserWindowBase, IMatchingConfigurationWindowDelegate
    {
        public MatchingConfigurationWindow(IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
            InitializeComponent();
            Initialize(Browser, LoadingAnimation);
        }

        /// <summary>
        /// Builds the window on the UI thread, owned by the main window.
        /// </summary>
        public static Task<MatchingConfigurationWindow> Create(IServiceProvider serviceProvider)
        {
            // Constructed on the application's dispatcher because a WPF window must be created on
            // a UI thread; setting Owner keeps it attached to the main window.
            return Application.Current.Dispatcher.InvokeAsync(() => new MatchingConfigurationWindow(serviceProvider)
            {
                Owner = Application.Current.MainWindow
            }).Task;
        }

        public string MatchingConfiguration { get; set; } = "";

        bool? IMatchingConfigurationWindowDelegate.DialogResult
        {
            get => DialogResult;
            set => DialogResult = value;
        }

        public void RenderForm(DatacenterDto[] datacenters)
        {
            // The cast keeps the array as a single argument; without it, params would spread the
            // elements into separate arguments.
            CallPage("renderForm", (object)datacenters);
        }

        public void SetPing(string datacenter, int ping)
        {
            CallPage("setPing", datacenter, ping);
        }
    }
}
