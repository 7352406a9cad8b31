/*
 * A loading indicator control whose LoadingIcon dependency property selects one of two pairs of
 * fill brush and earth image. When the icon changes, the callback swaps both values and raises a
 * change notification for every property, so bindings re-read FillBrush and Earth.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Eft.Launcher.Gui.Wpf.ViewModels;

namespace Eft.Launcher.Gui.Wpf.Views
{
    /// <summary>
    /// Interaction logic for LoadingAnimation.xaml
    /// </summary>
    public partial class LoadingAnimation : INotifyPropertyChanged
    {
        private static readonly Brush s_ArenaFillBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#cccccc"));
        private static readonly Brush s_AmfFillBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F5DE72"));
        /// <summary>
        /// The brushes and images are static, so they are built once and shared by every instance.
        /// </summary>
        private static readonly ImageSource s_ArenaEarth = new BitmapImage(new System.Uri("Images/earthAnimation.png", System.UriKind.Relative));
        private static readonly ImageSource s_AmfEarth = new BitmapImage(new System.Uri("Images/earthAnimationAMS.png", System.UriKind.Relative));

        public event PropertyChangedEventHandler PropertyChanged;

        public static readonly DependencyProperty LoadingIconProperty =
            DependencyProperty.Register("LoadingIcon", typeof(LoadingIcon), typeof(LoadingAnimation),
                new UIPropertyMetadata(LoadingIcon.Arena, LoadingIconChanged));

        private static void LoadingIconChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var loadingAnimation = (LoadingAnimation)d;
            switch ((LoadingIcon)e.NewValue)
            {
                case LoadingIcon.Arena:
                    loadingAnimation.FillBrush = s_ArenaFillBrush;
                    loadingAnimation.Earth = s_ArenaEarth;
                    break;
                // Any value other than Arena gets the s_AmfFillBrush and s_AmfEarth pair.
                default:
                    loadingAnimation.FillBrush = s_AmfFillBrush;
                    loadingAnimation.Earth = s_AmfEarth;
                    break;
            }

            // A null property name tells WPF bindings that all properties changed; this is needed
            // because the private setters of FillBrush and Earth raise no notification themselves.
            loadingAnimation.OnPropertyChanged(null);
        }

        public LoadingIcon LoadingIcon
        {
            get => (LoadingIcon)this.GetValue(LoadingIconProperty);
            set => this.SetValue(LoadingIconProperty, value);
        }

        /// <summary>
        /// Starts with the Arena values because the dependency property defaults to Arena, and WPF
        /// does not run the change callback for a default value, so these fields must already match
        /// it.
        /// </summary>
        private Brush _fillBrush = s_ArenaFillBrush;

        public Brush FillBrush
        {
            get => _fillBrush;
            private set => _fillBrush = value;
        }

        private ImageSource _earth = s_ArenaEarth;
        public ImageSource Earth
        {
            get => _earth;
            private set => _earth = value;
        }

        public LoadingAnimation()
        {
            InitializeComponent();
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
