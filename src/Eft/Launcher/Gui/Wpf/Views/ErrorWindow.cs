/*
 * Window that shows a serialized exception string. It passes the string to its view model, which
 * the base class creates through this override during Initialize; the field is set first so that
 * the override can read it.
 */
using System;
using Eft.Launcher.Gui.Wpf.ViewModels;

namespace Eft.Launcher.Gui.Wpf.Views
{
    /// <summary>
    /// Shows an exception serialized for the page.
    /// </summary>
    public partial class ErrorWindow : BrowserWindowBase
    {
        private readonly string _serializedException;

        public ErrorWindow(IServiceProvider serviceProvider, string serializedException)
            : base(serviceProvider)
        {
            _serializedException = serializedException;
            InitializeComponent();
            Initialize(Browser, LoadingAnimation);
        }

        protected override WindowViewModelBase CreateViewModel()
        {
            return new ErrorWindowViewModel(ServiceProvider, _serializedException);
        }
    }
}
