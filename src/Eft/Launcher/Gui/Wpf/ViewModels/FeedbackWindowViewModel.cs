using System;
using System.Threading.Tasks;
using System.Windows;
using Eft.Launcher.Gui.Wpf.Views;

namespace Eft.Launcher.Gui.Wpf.ViewModels
{
    /// <summary>
    /// The feedback page; the window hands it the form data once loaded, <see cref="Ok"/> closes with a positive
    /// result.
    /// </summary>
    public class FeedbackWindowViewModel : WindowViewModelBase
    {
        private IFeedbackWindowDelegate? _windowDelegate;

        public FeedbackWindowViewModel(IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
        }

        internal override async Task InitializeAsync(IWindowDelegate windowDelegate)
        {
            _windowDelegate = (IFeedbackWindowDelegate)windowDelegate;
            await base.InitializeAsync(windowDelegate);
            await _windowDelegate.LoadAsync(LocalPages.Feedback.ToString());
        }

        public void Ok()
        {
            LogJsDotNetCall();
            Application.Current.Dispatcher.Invoke(() => _windowDelegate!.DialogResult = true);
            _windowDelegate!.Close();
        }
    }
}
