/*
 * A browser-hosted modal window that holds a license document and converts WPF's nullable dialog
 * outcome into the dialog service's result.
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
    /// Interaction logic for LicenseAgreementWindow.xaml
    /// </summary>
    public partial class LicenseAgreementWindow : BrowserWindowBase, ILicenseAgreementWindowDelegate
    {
        public string Document { get; }

        public LicenseAgreementWindow(IServiceProvider serviceProvider, string document) : base(serviceProvider)
        {
            Document = document;
            InitializeComponent();
            Initialize(Browser, LoadingAnimation);
        }

        /// <summary>
        /// Runs the modal loop on the application dispatcher, where true maps to Ok, false to
        /// Cancelled and null to the enum's default value; the captured result is read only after
        /// the awaited operation finishes.
        /// </summary>
        public async Task<DialogResult> ShowDialogAsync()
        {
            var result = DialogServiceResult.Cancelled;

            await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                var showDialogResult = ShowDialog();
                result = showDialogResult == false ? DialogServiceResult.Cancelled :
                    showDialogResult == true ? DialogServiceResult.Ok : default(DialogServiceResult);
            }));

            return result;
        }


        #region ILicenseAgreementWindowDelegate

        /// <summary>
        /// Lets a view model close the window, because assigning Window.DialogResult on a window
        /// shown with ShowDialog ends the modal loop.
        /// </summary>
        bool? ILicenseAgreementWindowDelegate.DialogResult
        {
            get => DialogResult;
            set => DialogResult = value;
        }

        #endregion
    }
}
