/*
 * Install-folder window that holds the chosen path and the package info for its view model, and
 * pushes the path and the space figures into the page.
 */
using System;
using Eft.Launcher.Services.BackendService;

namespace Eft.Launcher.Gui.Wpf.Views
{
    /// <summary>
    /// The install-folder dialog; the view model reads and writes the folder from any thread.
    /// </summary>
    public partial class InstallationWindow : BrowserWindowBase, IInstallationWindowDelegate
    {
        /// <summary>
        /// Volatile because the view model may read and write it from threads other than the UI
        /// thread.
        /// </summary>
        private volatile string _installationPath = "";

        public InstallationWindow(IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
            InitializeComponent();
            Initialize(Browser, LoadingAnimation);
        }

        public GamePackageInfo DistribResponseData { get; set; }

        public string InstallationPath
        {
            get => _installationPath;
            set
            {
                _installationPath = value;
                // Every set also updates the page, which shows the path without its long-path
                // prefix, while the field keeps the value as given.
                CallPage("setInstallationPath", Extensions.WithoutLongPathPrefix(value));
            }
        }

        bool? IInstallationWindowDelegate.DialogResult
        {
            get => DialogResult;
            set => DialogResult = value;
        }

        public void UpdateInstallationInfo(long requiredFreeSpace, long availableSpace)
        {
            CallPage("updateInstallationInfo", requiredFreeSpace, availableSpace);
        }
    }
}
