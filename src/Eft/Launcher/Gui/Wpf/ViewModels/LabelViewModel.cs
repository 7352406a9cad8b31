/*
 * Publishes the selected branch's backend host as link text and its full backend URI as the
 * navigation target. Both values are recomputed once at construction and again on every
 * OnBranchChanged from the settings service. Visibility stays Hidden because its readonly field is
 * only set by its initializer.
 */
using System.ComponentModel;
using System.Windows;
using Eft.Launcher.Services.SettingsService;

namespace Eft.Launcher.Gui.Wpf.ViewModels
{
    public class LabelViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public Visibility Visibility => _visibility;

        public string Text
        {
            get => _text;
            private set => _text = value;
        }

        public string NavigateUri
        {
            get => _linkUri;
            private set => _linkUri = value;
        }

        private readonly Visibility _visibility = Visibility.Hidden;
        private string _text, _linkUri;

        private readonly ISettingsService _settingsService;

        public LabelViewModel(ISettingsService settingsService)
        {
            _settingsService = settingsService;
            _settingsService.OnBranchChanged += (sender, e) => LabelPropertyChanged();
            LabelPropertyChanged();
        }

        private void LabelPropertyChanged()
        {
            // With no selected branch, Text and NavigateUri keep their previous values and no
            // change is raised.
            if (_settingsService.TryGetSelectedBranch(out var selectedBranch))
            {
                Text = selectedBranch.GameBackendUri?.Host;
                NavigateUri = selectedBranch.GameBackendUri?.ToString();

                // A null property name tells bindings that every property may have changed.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
            }
        }
    }
}
