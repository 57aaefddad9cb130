// Stand-in for Telerik UI for WPF (not served by any registry): the Office 2016 theme palette, the colours, font
// sizes and focus thickness that the theme's controls take (Palette is the one shared instance).
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace Telerik.Windows.Controls
{
    public class Office2016Palette : INotifyPropertyChanged
    {
        public static Office2016Palette Palette { get; } = new Office2016Palette();

        private Color _accentColor = (Color)ColorConverter.ConvertFromString("#FF2B579A");
        private Color _accentFocusedColor = (Color)ColorConverter.ConvertFromString("#FF5A8AD0");
        private Color _accentMouseOverColor = (Color)ColorConverter.ConvertFromString("#FF3E6DB6");
        private Color _accentPressedColor = (Color)ColorConverter.ConvertFromString("#FF19478A");
        private Color _alternativeColor = (Color)ColorConverter.ConvertFromString("#FFF1F1F1");
        private Color _basicColor = (Color)ColorConverter.ConvertFromString("#FFABABAB");
        private Color _complementaryColor = (Color)ColorConverter.ConvertFromString("#FFE1E1E1");
        private Color _iconColor = (Color)ColorConverter.ConvertFromString("#FF444444");
        private Color _mainColor = Colors.White;
        private Color _markerColor = (Color)ColorConverter.ConvertFromString("#FF444444");
        private Color _markerInvertedColor = Colors.White;
        private Color _mouseOverColor = (Color)ColorConverter.ConvertFromString("#FFC5C5C5");
        private Color _pressedColor = (Color)ColorConverter.ConvertFromString("#FFAEAEAE");
        private Color _primaryColor = (Color)ColorConverter.ConvertFromString("#FFE6E6E6");
        private Color _selectedColor = (Color)ColorConverter.ConvertFromString("#FFDEDEDE");
        private Color _validationColor = (Color)ColorConverter.ConvertFromString("#FFE81123");
        private double _fontSize = 12d;
        private double _fontSizeS = 11d;
        private double _fontSizeL = 14d;
        private Thickness _focusThickness = new Thickness(1);

        public event PropertyChangedEventHandler PropertyChanged;

        public Color AccentColor { get => _accentColor; set => Set(ref _accentColor, value); }
        public Color AccentFocusedColor { get => _accentFocusedColor; set => Set(ref _accentFocusedColor, value); }
        public Color AccentMouseOverColor { get => _accentMouseOverColor; set => Set(ref _accentMouseOverColor, value); }
        public Color AccentPressedColor { get => _accentPressedColor; set => Set(ref _accentPressedColor, value); }
        public Color AlternativeColor { get => _alternativeColor; set => Set(ref _alternativeColor, value); }
        public Color BasicColor { get => _basicColor; set => Set(ref _basicColor, value); }
        public Color ComplementaryColor { get => _complementaryColor; set => Set(ref _complementaryColor, value); }
        public Color IconColor { get => _iconColor; set => Set(ref _iconColor, value); }
        public Color MainColor { get => _mainColor; set => Set(ref _mainColor, value); }
        public Color MarkerColor { get => _markerColor; set => Set(ref _markerColor, value); }
        public Color MarkerInvertedColor { get => _markerInvertedColor; set => Set(ref _markerInvertedColor, value); }
        public Color MouseOverColor { get => _mouseOverColor; set => Set(ref _mouseOverColor, value); }
        public Color PressedColor { get => _pressedColor; set => Set(ref _pressedColor, value); }
        public Color PrimaryColor { get => _primaryColor; set => Set(ref _primaryColor, value); }
        public Color SelectedColor { get => _selectedColor; set => Set(ref _selectedColor, value); }
        public Color ValidationColor { get => _validationColor; set => Set(ref _validationColor, value); }
        public double FontSize { get => _fontSize; set => Set(ref _fontSize, value); }
        public double FontSizeS { get => _fontSizeS; set => Set(ref _fontSizeS, value); }
        public double FontSizeL { get => _fontSizeL; set => Set(ref _fontSizeL, value); }
        public Thickness FocusThickness { get => _focusThickness; set => Set(ref _focusThickness, value); }

        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
