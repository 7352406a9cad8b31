/*
 * The window loads the local error page. The page reads the exception text exactly as it was
 * passed in, already serialized, and closes the window through the base class when the user
 * confirms.
 */
using System;
using System.Threading.Tasks;
using Eft.Launcher.Gui.Wpf.Views;

namespace Eft.Launcher.Gui.Wpf.ViewModels
{
    /// <summary>
    /// The error page reads the exception with <see cref="GetException"/> and closes with <see cref="Ok"/>.
    /// </summary>
    public class ErrorWindowViewModel : WindowViewModelBase
    {
        private readonly string _serializedException;

        public ErrorWindowViewModel(IServiceProvider serviceProvider, string serializedException)
            : base(serviceProvider)
        {
            _serializedException = serializedException;
        }

        internal override async Task InitializeAsync(IWindowDelegate windowDelegate)
        {
            // No typed delegate is kept, since the page is loaded here once and closing goes
            // through the base class.
            await base.InitializeAsync(windowDelegate);
            await windowDelegate.LoadAsync(LocalPages.Error.ToString());
        }

        public string GetException()
        {
            LogJsDotNetCall();
            return _serializedException;
        }

        public void Ok()
        {
            LogJsDotNetCall();
            Close();
        }
    }
}
