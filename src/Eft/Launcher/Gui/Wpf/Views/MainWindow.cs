/*
 * Main window. Besides the view model bound by the base class, it binds the view model's command
 * handler for the page and gives the backend label its own view model. It also renders the
 * settings' games into the page.
 */
using System;
using System.Linq;
using System.Windows;
using Eft.Launcher.Gui.Wpf.ViewModels;
using Eft.Launcher.Services.SettingsService;
using Microsoft.Extensions.DependencyInjection;

namespace Eft.Launcher.Gui.Wpf.Views
{
    /// <summary>
    /// The main page: games, branches and their update state. Page commands go to the view model's
    /// <see cref="MainWindowViewModel.CefAjaxCommandHandler"/>, bound as <see cref="CommandsObjectName"/>.
    /// </summary>
    public partial class MainWindow : BrowserWindowBase, IMainWindowDelegate
    {
        public const string CommandsObjectName = "commands";

        public MainWindow(IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
            InitializeComponent();
            Initialize(Browser, LoadingAnimation);
            // Runs after Initialize, which has created the view model and set the browser; the
            // cast requires the name lookup to have produced a MainWindowViewModel.
            RegisterScriptObject(CommandsObjectName, ((MainWindowViewModel)ViewModel!).CefAjaxCommandHandler);
            BackendLabel.DataContext = new LabelViewModel(serviceProvider.GetRequiredService<ISettingsService>());
        }

        public void DrawMainButtonCountdown(int seconds, bool flag)
        {
            CallPage("drawMainButtonCountdown", seconds, flag);
        }

        public void RedrawGames(bool flag)
        {
            var settingsService = ServiceProvider.GetRequiredService<ISettingsService>();
            // Each game becomes a plain object for the page. Branch, state and progress are null
            // when no branch is selected, and state is sent as the enum name in text.
            var games = settingsService.Games.Select(game => new
            {
                name = game.Name,
                selected = game == settingsService.SelectedGame,
                branch = game.SelectedBranch?.Name,
                state = game.SelectedBranch?.GameUpdateState.ToString(),
                progress = game.SelectedBranch?.Progress
            }).ToArray();
            CallPage("redrawGames", games, flag);
        }

        public void RestoreWindow()
        {
            Dispatcher.InvokeAsync(() =>
            {
                // The window is unminimized before Activate so that it comes back to the front.
                if (WindowState == WindowState.Minimized)
                    WindowState = WindowState.Normal;
                Activate();
            });
        }
    }
}
